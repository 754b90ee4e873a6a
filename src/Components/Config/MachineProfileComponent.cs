/*
 * Turns width, length, thickness and origin into a MaterialDef, and the file count into a
 * MachineProfile, then outputs the two as separate generic items. Every input has a default, so
 * the node produces both objects even with nothing connected.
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
    /// Defines material dimensions and Biesse machine profile.
    /// Outputs MachineProfile + MaterialDef.
    /// </summary>
    public class MachineProfileComponent : GH_Component
    {
        public MachineProfileComponent()
            : base("Biesse Machine Profile", "MachProf",
                   "Define material dimensions and Biesse machine settings",
                   "TalvidorRobot", "02 Config") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Width", "W", "Material width LX (mm)", GH_ParamAccess.item, 500.0);
            pManager.AddNumberParameter("Length", "L", "Material length LY (mm)", GH_ParamAccess.item, 500.0);
            pManager.AddNumberParameter("Thickness", "T", "Panel thickness PLPZ (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddIntegerParameter("Origin", "O", "Origin number PUOS (1 or 5)", GH_ParamAccess.item, 5);
            pManager.AddIntegerParameter("NumFiles", "NF", "Number of files NFIL", GH_ParamAccess.item, 2);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Profile", "Prof", "Machine profile", GH_ParamAccess.item);
            pManager.AddGenericParameter("Material", "Mat", "Material definition", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }
            // These defaults match those in RegisterInputParams, and GetData keeps them when an
            // input yields no data.
            double width = 500, length = 500, thickness = 24;
            int origin = 5, numFiles = 2;

            DA.GetData(0, ref width);
            DA.GetData(1, ref length);
            DA.GetData(2, ref thickness);
            DA.GetData(3, ref origin);
            DA.GetData(4, ref numFiles);

            // Thickness goes only into the material. The profile receives just NumFiles and
            // otherwise keeps the defaults its constructor gives it.
            var material = new MaterialDef(width, length, thickness, origin);
            var profile = new MachineProfile { NumFiles = numFiles };

            // Both outputs are generic, so the objects are set as they are. Grasshopper wraps
            // plain objects placed on a generic output itself.
            DA.SetData(0, profile);
            DA.SetData(1, material);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.BiesseMachineProfile.png");
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// This GUID ties saved definitions to this node and must stay fixed.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("7e2f1753-510b-4f73-9f1f-c0455e2d9684");
    }
}
