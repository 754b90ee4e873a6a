/*
 * Turns a tool location point and a tool name into a plane at that point. It outputs the plane
 * both on its own and as a Move-type ToolPathPlaneModel tagged with the tool name.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using cyrolor.Params;
using cyrolor.ToolPathGenerator;

namespace cyrolor.Components.Config
{
    public class SetToolPlaneComponent : GH_Component
    {
        public SetToolPlaneComponent()
          : base("Set Tool Plane", "STP", "Set Tool Plane", "TalvidorRobot", "02 Config")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("ToolPlanePoint", "TPP", "The Tool Location", GH_ParamAccess.item);
            pManager.AddTextParameter("ToolName", "TN", "Tool Name", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Tool Change Plane List", "TCPL", "Tool Change Plane List", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ToolPathPlane(), "Tool Path Plane", "TPP", "Tool Path Plane Model List", GH_ParamAccess.list);
        }



        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }
            Point3d toolPlanePoint = Point3d.Unset;

            string toolName = "";


            // Both inputs are required. If either is missing, the method returns and both outputs
            // stay empty.
            if (!DA.GetData(0, ref toolPlanePoint)) return;
            if (!DA.GetData(1, ref toolName)) return;

            // The plane's X axis points along world +Y and its Y axis along world −X, so its
            // normal stays world +Z. For example, the point (10, 20, 0) gives origin (10, 20, 0),
            // X axis (0, 1, 0) and Y axis (−1, 0, 0).
            Plane toolPlane = new Plane(toolPlanePoint, toolPlanePoint + new Vector3d(0, 1, 0), toolPlanePoint + new Vector3d(-1, 0, 0));

            ToolPathPlaneModel toolPathPlane = new ToolPathPlaneModel(toolPlane, ToolPathType.Move, toolName);

            // Both outputs use list access, so each receives a list holding this single item.
            DA.SetData(0, toolPlane);
            DA.SetData(1, new Types.GH_ToolPathPlane(toolPathPlane));
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("91670f8f-0415-4fe8-b4e6-239e92923512");
    }
}
