/*
 * Collects panel, jig, cutting and output settings from the inputs, falls back to built-in
 * defaults for anything unconnected, optionally loads an ATTREZZAGGIO template from disk, and
 * emits one NestConfig wrapped for the Param_NestConfig output. SolveInstance reads inputs by
 * index, so the order set in RegisterInputParams must match the GetData calls one for one.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using cyrolor.DataModels;
using cyrolor.Params;
using cyrolor.Types;

namespace cyrolor.Components.Config
{
    /// <summary>
    /// One-stop machine & output configuration for the nesting ISO pipeline.
    /// Most inputs have sensible defaults and can be left unconnected; advanced ones live on params[6+].
    /// </summary>
    public class MachineConfigComponent : GH_Component
    {
        /// <summary>
        /// Component name, nickname and the "TalvidorRobot" / "02 Config" tab are what users and saved
        /// definitions see, so renaming moves the node in the ribbon.
        /// </summary>
        public MachineConfigComponent()
            : base("Machine Config", "MCfg",
                   "Machine and output settings for nesting ISO generation. Most inputs have sensible defaults and can be left unconnected.",
                   "TalvidorRobot", "02 Config") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Core (0..5)
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddNumberParameter("JigThickness", "Jig", "Jig / spoilboard thickness PCSG (mm). LZ = Thickness + JigThickness", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Overcut", "OC", "Through-cut overcut depth (mm) — extends route cuts this far into the spoilboard for clean break-through. 0 disables jig overcut.", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Overrun", "OR", "Saw overrun distance (mm)", GH_ParamAccess.item, 150.0);
            // The origin is passed through as given; nothing in this component restricts it to 1
            // or 5.
            pManager.AddIntegerParameter("Origin", "O", "Biesse origin PUOS (1 or 5)", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("ParallelTol", "PT", "Parallel tolerance (°) for top/bottom pair classification. Below=Saw, Above=5Axis", GH_ParamAccess.item, 1.0);

            // Advanced (6+)
            pManager.AddGenericParameter("Profile", "Prof", "Machine profile (optional, defaults built in)", GH_ParamAccess.item);
            pManager.AddTextParameter("Attrezzaggio", "Attr", "Path to ATTREZZAGGIO template file", GH_ParamAccess.item);
            pManager.AddTextParameter("Directory", "Dir", "Output directory path", GH_ParamAccess.item);
            pManager.AddTextParameter("Prefix", "Pre", "Filename prefix", GH_ParamAccess.item, "sheet");

            // Only the profile, the template path and the directory may be left without data.
            // Without Optional, Grasshopper would not run SolveInstance while any of them is
            // empty. Inputs registered with a default value already carry data when unconnected.
            pManager[6].Optional = true;
            pManager[7].Optional = true;
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_NestConfig(), "Config", "Cfg", "Machine and output configuration", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // An unlicensed run reports the reason and sets no output, so downstream components
            // receive no config.
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }

            // These locals repeat the input defaults. GetData leaves a local untouched when its
            // input has no data, so each value below falls back to what is set here.
            double thickness = 24.0, jigThickness = 0.0, overcut = 2.0, overrun = 150.0, parallelTol = 1.0;
            int origin = 5;
            MachineProfile profile = null;
            string attrezzaggioPath = null;
            string directory = null;
            string prefix = "sheet";

            DA.GetData(0, ref thickness);
            DA.GetData(1, ref jigThickness);
            DA.GetData(2, ref overcut);
            DA.GetData(3, ref overrun);
            DA.GetData(4, ref origin);
            DA.GetData(5, ref parallelTol);
            DA.GetData(6, ref profile);
            DA.GetData(7, ref attrezzaggioPath);
            DA.GetData(8, ref directory);
            DA.GetData(9, ref prefix);

            string attrezzaggioTemplate = null;
            // A null or empty path silently means no template. A path to a missing file raises a
            // warning but still outputs a config whose template is null.
            if (!string.IsNullOrEmpty(attrezzaggioPath))
            {
                // The whole file is read as text on every solve, so edits to the template are
                // picked up on the next recompute.
                if (System.IO.File.Exists(attrezzaggioPath))
                    attrezzaggioTemplate = System.IO.File.ReadAllText(attrezzaggioPath);
                else
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Attrezzaggio file not found: {attrezzaggioPath}");
            }

            var config = new NestConfig
            {
                Thickness = thickness,
                JigThickness = jigThickness,
                OvercutMm = overcut,
                Overrun = overrun,
                Origin = origin,
                ParallelTolerance = parallelTol,
                Profile = profile ?? new MachineProfile(),
                AttrezzaggioTemplate = attrezzaggioTemplate,
                Directory = directory,
                Prefix = prefix
            };

            DA.SetData(0, new GH_NestConfig(config));
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.BiesseMachineConfig.png");
                // If the resource is absent, the node simply shows no icon instead of failing.
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// Grasshopper identifies saved components by this GUID, so changing it breaks existing
        /// definitions that contain this node.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("a1b2c3d4-e5f6-7890-abcd-200000000001");
    }
}
