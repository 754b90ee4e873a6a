/*
 * Builds one simultaneous 5-axis operation from two rail curves and an endmill definition.
 * SolveInstance samples both rails at matching parameters and places the tool at the midpoint of
 * each pair, lowered by a per-pass offset. It points the tool axis along the vector from rail A to
 * rail B and converts that direction to C and B angles. Each pass gets two approach points above
 * its first sample and has its angles unwrapped. The passes go into a FiveAxisOp whose initial
 * angles come from the first point of the first pass, and the operation is then shifted in XY so
 * the sheet corner becomes the origin.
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
    public class Fab5AxisComponent : GH_Component
    {
        public Fab5AxisComponent()
            : base("5-Axis", "5Ax",
                "Create simultaneous 5-axis operations from curve pairs",
                "TalvidorRobot", "03 Path") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("RailA", "A", "Guide curve A (top/left edge)", GH_ParamAccess.item);
            pManager.AddCurveParameter("RailB", "B", "Guide curve B (bottom/right edge)", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ToolDefinition(), "Tool", "T", "Endmill tool definition", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Divisions", "Div", "Number of divisions along curves", GH_ParamAccess.item, 100);
            pManager.AddIntegerParameter("NumPasses", "NP", "Number of passes", GH_ParamAccess.item, 3);
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddRectangleParameter("Sheet", "Sh", "Sheet rectangle placed at the BOARD BOTTOM face. Provides board origin (Corner(0)) for XY translation.", GH_ParamAccess.item);
            // Only the sheet (index 6) may be left unconnected; the other inputs either have
            // defaults or are required.
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FabOperation(), "Op", "Op", "5-axis operation", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }
            Curve railA = null, railB = null;
            ToolDefinition tool = null;
            int divisions = 100, numPasses = 3;
            double thickness = 24.0;
            Rectangle3d sheet = Rectangle3d.Unset;
            // A missing rail or tool ends the solve here with no output set.
            if (!DA.GetData(0, ref railA)) return;
            if (!DA.GetData(1, ref railB)) return;
            if (!DA.GetData(2, ref tool)) return;
            DA.GetData(3, ref divisions);
            DA.GetData(4, ref numPasses);
            DA.GetData(5, ref thickness);
            DA.GetData(6, ref sheet);   // optional Rectangle3d; rect at BOARD BOTTOM face
            // A zero value would make param = i / divisions evaluate 0 / 0 (NaN) on the first
            // sample, so it is rejected before any sampling.
            if (divisions < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Divisions must be at least 1");
                return;
            }

            // Without a valid sheet the origin is the world origin, so the later translation moves
            // nothing.
            Point3d boardOrigin = sheet.IsValid ? sheet.Corner(0) : Point3d.Origin;

            // Both rails are reparameterized to [0, 1] so one param value picks the same fraction
            // of each rail's domain. That is a parameter fraction, which need not match an
            // arc-length fraction on either curve.
            railA.Domain = new Interval(0, 1);
            railB.Domain = new Interval(0, 1);

            // Zero or negative tool defaults fall back to these fixed rates.
            double feedRate = tool.Defaults.FeedRate > 0 ? tool.Defaults.FeedRate : 6.0;
            double plungeRate = tool.Defaults.PlungeRate > 0 ? tool.Defaults.PlungeRate : 5.0;

            var fiveAxisPasses = new List<FiveAxisPass>();
            // Every pass samples the same points and sinks by an equal share of the thickness, as
            // the batch writer's 5-axis cuts do: the last pass reaches the full thickness.
            for (int pass = 0; pass < numPasses; pass++)
            {
                var p = new FiveAxisPass();
                // With numPasses = 3 and thickness = 24, the offsets are 8, 16 and 24. If
                // numPasses is zero or negative, this loop never runs.
                double passOffset = (double)(pass + 1) / numPasses * thickness;
                // Where the rails touch, the tool keeps the last direction they gave, straight
                // down before any.
                Vector3d axis = -Vector3d.ZAxis;

                // Samples run from 0 to divisions inclusive, giving divisions + 1 points. With
                // divisions = 100, param steps 0.00, 0.01 ... 1.00.
                for (int i = 0; i <= divisions; i++)
                {
                    double param = (double)i / divisions;
                    Point3d ptA = railA.PointAt(param);
                    Point3d ptB = railB.PointAt(param);
                    // Only Z is lowered by the pass offset; X and Y stay at the exact midpoint of
                    // the two rail points.
                    Point3d mid = new Point3d((ptA.X + ptB.X) / 2, (ptA.Y + ptB.Y) / 2, (ptA.Z + ptB.Z) / 2 - passOffset);

                    // Unitize returns false for a zero-length vector, which happens where the
                    // rails meet; in that case axis is not updated.
                    Vector3d tangent = ptB - ptA;
                    if (tangent.Unitize()) axis = tangent;
                    var (c, b) = CoordinateTransform.DirectionToCB(axis);

                    // Only sample 0 carries the plunge rate and sample 3 the feed rate; all other
                    // samples carry null. When divisions is below 3, no sample is given the feed
                    // rate.
                    double? speed = null;
                    if (i == 0) speed = plungeRate;
                    else if (i == 3) speed = feedRate;

                    p.Points.Add(new ToolpathPoint(mid, c, b, speed));
                }

                // The approach points sit 10 and 5 units above the first sample, straight up in Z,
                // with its C and B angles. The higher point carries the plunge rate.
                if (p.Points.Count > 0)
                {
                    var first = p.Points[0];
                    p.ApproachStart = new ToolpathPoint(
                        new Point3d(first.Position.X, first.Position.Y, first.Position.Z + 10),
                        first.CAngle, first.BAngle, plungeRate);
                    p.ApproachMid = new ToolpathPoint(
                        new Point3d(first.Position.X, first.Position.Y, first.Position.Z + 5),
                        first.CAngle, first.BAngle, null);
                }

                // Unwrapping runs on the whole point list once every sample exists, because it
                // works on the sequence of angles.
                CoordinateTransform.UnwrapToolpathAngles(p.Points);
                fiveAxisPasses.Add(p);
            }

            // If there are no passes, for example when numPasses is 0, both initial angles stay 0.
            double initC = 0, initB = 0;
            if (fiveAxisPasses.Count > 0 && fiveAxisPasses[0].Points.Count > 0)
            {
                initC = fiveAxisPasses[0].Points[0].CAngle;
                initB = fiveAxisPasses[0].Points[0].BAngle;
            }

            // The tool is cloned so this operation holds its own ToolDefinition instance.
            // StartPosition is rail A's start point after the reparameterization above.
            var op = new FiveAxisOp
            {
                OperationId = "fiveaxis_0",
                Tool = (ToolDefinition)tool.Clone(),
                Passes = fiveAxisPasses,
                InitialC = initC,
                InitialB = initB,
                StartPosition = railA.PointAtStart
            };

            // Only X and Y are shifted, by minus the board origin; Z is passed as 0.
            FabOperationTranslator.Translate(op, new Vector3d(-boardOrigin.X, -boardOrigin.Y, 0));

            DA.SetData(0, new GH_FabOperation(op));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                // If the embedded resource is not found, the icon is null.
                var stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-fab5axis.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }
        /// <summary>
        /// Grasshopper uses this fixed GUID to identify the component in saved definitions, so it
        /// must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d3d7ccf5-6323-488e-93cf-e9df487f0619");
    }
}
