/*
 * Emits a single StopOp whose only setting is its operation ID, supplied by the user or defaulting
 * to "stop_user". It takes no geometry and keeps no state.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using cyrolor.License;
using cyrolor.DataModels;
using cyrolor.Types;

namespace cyrolor.Components.Path
{
    /// <summary>
    /// Drop-in StopOp for fab-op flows. Inserts an M211/M212 pause-resume marker between
    /// generated ops so the Biesse machine can be stopped mid-sequence for tool change,
    /// clamp inspection, or workpiece flip.
    /// </summary>
    public class StopComponent : GH_Component
    {
        public StopComponent()
            : base("Stop", "Stop",
                  "Insert M211/M212 pause-resume marker between FabOperations",
                  "TalvidorRobot", "03 Path")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Id", "Id", "Optional StopOp identifier (default: stop_user)", GH_ParamAccess.item, "stop_user");
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_FabOperation(), "Op", "Op", "Stop operation marker", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            string id = "stop_user";
            DA.GetData(0, ref id);
            // Both an unconnected input and an empty or whitespace ID fall back to "stop_user", so
            // the op never carries a blank ID.
            if (string.IsNullOrWhiteSpace(id)) id = "stop_user";

            // No other StopOp property is set here, so the output depends on the ID alone.
            var op = new StopOp { OperationId = id };
            DA.SetData(0, new GH_FabOperation(op));
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// The component has no icon and always returns null.
        /// </summary>
        protected override Bitmap Icon => null!;
        public override Guid ComponentGuid => new Guid("2d226019-c722-4bfa-9234-9fbc8f1bebf6");
    }
}
