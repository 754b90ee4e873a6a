/*
 * Turns a list of points into drill operations, one per point. All of them share the same tool,
 * depth, direction angles, start height and peck cycle. The direction normal is converted to C and
 * B angles once. Each operation is shifted in XY so the sheet corner becomes the origin. The
 * output list keeps the input order, with ids drill_0, drill_1 and so on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.License;
using cyrolor.Params;
using cyrolor.ToolDataModels;
using cyrolor.Types;
using cyrolor.Utilities;

namespace cyrolor.Components.Path
{
    public class FabDrillComponent : GH_Component
    {
        public FabDrillComponent()
            : base("Drill", "Drill",
                "Create drill operations from points",
                "TalvidorRobot", "03 Path") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "Pts", "Hole positions", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ToolDefinition(), "Tool", "T", "Drill tool definition", GH_ParamAccess.item);
            pManager.AddNumberParameter("Depth", "D", "Hole depth (mm). 0=panel thickness", GH_ParamAccess.item, 0.0);
            pManager.AddVectorParameter("Normal", "N", "Drill direction normal", GH_ParamAccess.item, new Vector3d(0, 0, -1));
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness for start Z calculation", GH_ParamAccess.item, 24.0);
            pManager.AddRectangleParameter("Sheet", "Sh", "Sheet rectangle placed at the BOARD BOTTOM face. Provides board origin (Corner(0)) for XY translation.", GH_ParamAccess.item);
            // Only the sheet (index 5) is optional.
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FabOperation(), "Ops", "Ops", "Drill operations", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }
            var points = new List<Point3d>();
            ToolDefinition tool = null;
            double depth = 0.0;
            Vector3d normal = new Vector3d(0, 0, -1);
            double thickness = 24.0;
            Rectangle3d sheet = Rectangle3d.Unset;
            // An empty or missing point list, or a missing tool, ends the solve with no output
            // set.
            if (!DA.GetDataList(0, points)) return;
            if (!DA.GetData(1, ref tool)) return;
            DA.GetData(2, ref depth);
            DA.GetData(3, ref normal);
            DA.GetData(4, ref thickness);
            DA.GetData(5, ref sheet);   // optional Rectangle3d; rect at BOARD BOTTOM face

            Point3d boardOrigin = sheet.IsValid ? sheet.Corner(0) : Point3d.Origin;

            // A zero or negative depth becomes the thickness plus 2. For example, a thickness of
            // 24 gives a depth of 26.
            if (depth <= 0) depth = thickness + 2.0;

            // All holes share the same normal, so the angles are computed once, outside the loop.
            var (cAngle, bAngle) = CoordinateTransform.NormalToCB(normal);

            // The peck step-down comes from the tool defaults, or 6.5 when that value is zero or
            // negative.
            double stepDown = tool.Defaults.StepDown > 0 ? tool.Defaults.StepDown : 6.5;
            // The start Z depends only on thickness. For example, a thickness of 24 gives -(12 +
            // 3.08) = -15.08.
            double startZ = -(thickness / 2.0 + 3.08);

            var ops = new List<GH_FabOperation>();
            for (int i = 0; i < points.Count; i++)
            {
                var op = new DrillOp
                {
                    OperationId = string.Format("drill_{0}", i),
                    Tool = (ToolDefinition)tool.Clone(),
                    Position = points[i],
                    Depth = depth,
                    CAngle = cAngle,
                    BAngle = bAngle,
                    StartZ = startZ,
                    PeckCycle = new PeckCycle(stepDown, RetractMode.FullRetract)
                };
                // Each operation is shifted by minus the board origin in X and Y only.
                FabOperationTranslator.Translate(op, new Vector3d(-boardOrigin.X, -boardOrigin.Y, 0));
                ops.Add(new GH_FabOperation(op));
            }

            DA.SetDataList(0, ops);
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-fabdrill.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }
        /// <summary>
        /// Grasshopper uses this fixed GUID to identify the component in saved definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("aa6c612f-8ba2-4765-8d19-f5fe0d8fadff");
    }
}
