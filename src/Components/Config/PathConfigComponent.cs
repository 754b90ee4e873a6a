/*
 * Builds a PathConfig from a plane interval and a home-position offset and emits it through a
 * Param_Config output. Both inputs default to the DefaultPathConfig values, so an unconnected node
 * still yields a complete config.
 */
using Grasshopper.Kernel;
using System;
using cyrolor.AllConfig;
using cyrolor.Params;

namespace cyrolor.Components.Config
{
    public class PathConfigComponent : GH_Component
    {
        public PathConfigComponent()
          : base("KUKA Config", "PC", "Set KUKA path config", "TalvidorRobot", "02 Config")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("PlaneInterval", "PI", "Plane Interval", GH_ParamAccess.item, DefaultPathConfig.PlaneInterval);
            pManager.AddNumberParameter("HomePositionOffset", "HO", "Home Position Offset from Face", GH_ParamAccess.item, DefaultPathConfig.HomePositionOffset);
            // Both inputs are marked optional so the node runs with nothing wired; their
            // registered defaults then supply the values.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Config(), "Path Config", "PC", "Path Configs", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }
            // These locals are overwritten whenever the inputs carry data, which their registered
            // defaults provide. They only matter if GetData finds nothing.
            double planeInterval = 5.0;
            double homePositionOffset = 0.0;

            DA.GetData(0, ref planeInterval);
            DA.GetData(1, ref homePositionOffset);

            // A new PathConfig is created on each solve, so downstream nodes do not share one
            // instance across recomputes.
            PathConfig config = new PathConfig();
            config.PlaneInterval = planeInterval;
            config.HomePositionOffset = homePositionOffset;


            DA.SetData(0, config);
        }



        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-pathconfig.png");
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// This fixed GUID ties saved definitions to this node.
        /// </summary>
        public override Guid ComponentGuid => new Guid("ceadb491-00d0-47f3-8a82-35c08d3b56d7");
    }


}
