/*
 * Creates one saw operation per input line. Each line's direction sets the C angle and the start
 * point, and its length plus the overrun at both ends sets the travel distance. The cut plane
 * normal sets the B angle, which every cut shares. All operations use two passes and the same
 * fixed start Z. Each is shifted in XY so the sheet corner becomes the origin.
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
    public class FabSawComponent : GH_Component
    {
        public FabSawComponent()
            : base("Saw", "Saw",
                "Create saw cutting operations from lines",
                "TalvidorRobot", "03 Path") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("Lines", "L", "Cut lines", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ToolDefinition(), "Tool", "T", "Saw tool definition", GH_ParamAccess.item);
            pManager.AddNumberParameter("Overrun", "OR", "Overrun distance (mm)", GH_ParamAccess.item, 150.0);
            pManager.AddVectorParameter("Normal", "N", "Cut plane normal (for angled cuts)", GH_ParamAccess.item, new Vector3d(0, 0, -1));
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddRectangleParameter("Sheet", "Sh", "Sheet rectangle placed at the BOARD BOTTOM face. Provides board origin (Corner(0)) for XY translation.", GH_ParamAccess.item);
            // Only the sheet (index 5) is optional.
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FabOperation(), "Ops", "Ops", "Saw operations", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }
            var lines = new List<Line>();
            ToolDefinition tool = null;
            double overrun = 150.0;
            Vector3d normal = new Vector3d(0, 0, -1);
            double thickness = 24.0;
            Rectangle3d sheet = Rectangle3d.Unset;
            if (!DA.GetDataList(0, lines)) return;
            if (!DA.GetData(1, ref tool)) return;
            DA.GetData(2, ref overrun);
            DA.GetData(3, ref normal);
            DA.GetData(4, ref thickness);
            DA.GetData(5, ref sheet);   // optional Rectangle3d; rect at BOARD BOTTOM face

            Point3d boardOrigin = sheet.IsValid ? sheet.Corner(0) : Point3d.Origin;

            // The depth per pass is the tool's step-down, or 14.5 when that value is zero or
            // negative.
            double depthPerPass = tool.Defaults.StepDown > 0 ? tool.Defaults.StepDown : 14.5;
            // Computed once, so every line shares this B angle; the C angle from this call is then
            // replaced per line by lineAngle.
            var (cAngle, bAngle) = CoordinateTransform.NormalToCB(normal);
            // if the normal is nearly vertical (normal.Z close to -1), force B=90.
            if (Math.Abs(normal.Z + 1.0) < 1e-6) bAngle = 90.0;

            var ops = new List<GH_FabOperation>();
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // A zero-length line cannot be unitized and leaves dir at zero, so its start point
                // is line.From itself.
                var dir = line.Direction;
                dir.Unitize();

                // The line direction is mapped to degrees. For example, dir (1, 0) gives atan2(0,
                // 1) = 0, plus 180 = 180, and dir (0, 1) gives atan2(-1, 0) = -90, plus 180 = 90.
                double lineAngle = Math.Atan2(-dir.Y, dir.X) * 180.0 / Math.PI + 180.0;
                // The sum can reach exactly 360 when atan2 returns 180; wrapping keeps the angle
                // in [0, 360).
                if (lineAngle >= 360) lineAngle -= 360;
                // The saw travels the line plus the overrun at both ends. For example, a 1000 mm
                // line with a 150 mm overrun gives 1300.
                double travelDist = line.Length + 2.0 * overrun;


                // Overrun anchoring: Q extends backward along dir by `overrun` from the line’s
                // start endpoint, so the saw engages outside the part before feeding through it.
                double startX = line.From.X - dir.X * overrun;
                double startY = line.From.Y - dir.Y * overrun;
                // This fixed Z applies to every cut, regardless of thickness.
                double startZ = -209.0;

                // Each cut gets its own cloned tool and a fixed count of two passes. QAX and QAY
                // repeat the start point, and DDX repeats the travel distance.
                var op = new SawOp
                {
                    OperationId = string.Format("saw_{0}", i),
                    Tool = (ToolDefinition)tool.Clone(),
                    CutLine = line,
                    CutDirection = dir,
                    Overrun = overrun,
                    TravelDistance = travelDist,
                    NumPasses = 2,
                    CAngle = lineAngle,
                    BAngle = bAngle,
                    DepthPerPass = depthPerPass,
                    QX = startX, QY = startY, QZ = startZ,
                    QAX = startX, QAY = startY,
                    DDX = travelDist
                };
                // Only X and Y are shifted, by minus the board origin.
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
                    "cyrolor.Resources.icon-fabsaw.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }
        /// <summary>
        /// Grasshopper uses this fixed GUID to identify the component in saved definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("aa68275d-de41-4091-b5de-a00987cb438c");
    }
}
