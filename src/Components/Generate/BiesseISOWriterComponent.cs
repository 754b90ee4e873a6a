/*
 * Turns a list of fabrication operations, a material and a nest config into Biesse ISO text, and
 * can save that text as a file. SolveInstance reads the inputs in the order they were registered
 * and wraps the operations in a FabOperationList built with the material. It can also load an
 * ATTREZZAGGIO template as text, then passes all three to BiesseISOWriter.Generate. On success the
 * text goes to the ISO output, and Status reports whether it was written to disk or why not. Any
 * exception ends up as an error message and in Status.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.DataModels;
using cyrolor.Types;
using cyrolor.Writers;
using cyrolor.Params;

namespace cyrolor.Components.Generate
{
    using Path = System.IO.Path;

    public class BiesseISOWriterComponent : GH_Component
    {
        public BiesseISOWriterComponent()
            : base("Generate BiesseISO Code", "BISO",
                "Generate Biesse CNC ISO files from fabrication operations",
                "TalvidorRobot", "04 Generate") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Operations, Material and Config are required: SolveInstance returns without setting
            // any output when one of them is missing.
            pManager.AddParameter(new Param_FabOperation(),
                "Operations", "Ops",
                "Fabrication operations", GH_ParamAccess.list);
            pManager.AddGenericParameter("Material", "Mat",
                "Material definition",
                GH_ParamAccess.item);
            pManager.AddParameter(new Param_NestConfig(),
                "Config", "Cfg",
                "Machine config from MachineConfig (provides Profile, JigThickness, etc.)",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Directory", "Dir",
                "Output directory path", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N",
                "File name without extension",
                GH_ParamAccess.item, "iso");
            pManager.AddBooleanParameter("Write", "W",
                "Trigger write",
                GH_ParamAccess.item, false);
            pManager.AddTextParameter("Attrezzaggio", "Attr",
                "Path to ATTREZZAGGIO template file (optional)",
                GH_ParamAccess.item);

            // Indices 3 and 6 are Directory and Attrezzaggio; Name and Write are not optional, but
            // their registered defaults apply when nothing is connected.
            pManager[3].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("ISO", "ISO",
                "Generated ISO text", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "S",
                "Status message", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            var rawOps = new List<FabOperation>();
            MaterialDef material = null;
            NestConfig config = null;
            string directory = null;
            string filename = "iso";
            bool write = false;
            string attrezzaggioPath = null;

            // A missing required input ends the solve here. The four later reads are unchecked, so
            // an unset input keeps the local default assigned above.
            if (!DA.GetDataList(0, rawOps)) return;
            if (!DA.GetData(1, ref material)) return;
            if (!DA.GetData(2, ref config)) return;
            DA.GetData(3, ref directory);
            DA.GetData(4, ref filename);
            DA.GetData(5, ref write);
            DA.GetData(6, ref attrezzaggioPath);

            // A blank Name from upstream falls back to "iso", so the saved file becomes "iso.iso".
            if (string.IsNullOrWhiteSpace(filename))
                filename = "iso";

            // Operations are copied into a FabOperationList constructed with the material, which
            // is the form BiesseISOWriter accepts.
            var ops = new FabOperationList(material);
            foreach (var op in rawOps) ops.Add(op);

            try
            {
                string attrezzaggioContent = null;
                // A blank path, or one that does not point to an existing file, is ignored without
                // a message, and the writer receives null template content.
                if (!string.IsNullOrEmpty(attrezzaggioPath) && File.Exists(attrezzaggioPath))
                    attrezzaggioContent = File.ReadAllText(attrezzaggioPath);

                var writer = new BiesseISOWriter(ops, config, attrezzaggioContent);
                string iso = writer.Generate();
                // ISO is set before any disk work, so a failure while writing still leaves the
                // generated text on the output.
                DA.SetData(0, iso);

                // Three outcomes: written to disk, write requested without a directory (warning),
                // or preview only with the text length in Status.
                if (write && !string.IsNullOrEmpty(directory))
                {
                    // A missing directory is created, including any missing parent folders, before
                    // writing.
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    // Directory "C:\out" with Name "panel" gives "C:\out\panel.iso"; an existing
                    // file at that path is overwritten.
                    string path = Path.Combine(directory, filename + ".iso");
                    File.WriteAllText(path, iso);
                    DA.SetData(1, string.Format("Written to {0} ({1} bytes)", path, iso.Length));
                }
                else if (write)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Directory not specified");
                    DA.SetData(1, "ISO generated but no directory specified.");
                }
                else
                {
                    DA.SetData(1, string.Format("ISO generated ({0} bytes). Set Write=true to save.", iso.Length));
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(1, "Error: " + ex.Message);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The icon comes from an embedded resource; when the resource is absent the
                // component shows no icon instead of failing.
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-biesseiso.png");
                return stream != null ? new System.Drawing.Bitmap(stream) : null;
            }
        }
        /// <summary>
        /// Saved definitions identify the component by this GUID, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("eabce1a7-22c2-4f9c-a659-3aa762c2f163");
    }
}
