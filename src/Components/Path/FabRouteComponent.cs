/*
 * Builds a single routing operation along one curve. Pass depths come from the input list or, when
 * that list is empty, from DepthFromCurveZ. That method works from the curve's height relative to
 * the board top, the thickness, jig thickness, tool step-down and overcut, and its warnings become
 * component warnings. The curve is fitted to arc segments, lead-in and lead-out offsets are taken
 * from its end tangents, and the compensation code is mapped to an enum. The finished operation is
 * shifted in XY so the sheet corner becomes the origin.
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
    public class FabRouteComponent : GH_Component
    {
        public FabRouteComponent()
            : base("Route", "Route",
                "Create curve routing operations",
                "TalvidorRobot", "03 Path") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "Machining curve. Curve Z position determines cut depth (curve at boardTop → through-cut fallback; curve at boardTop-2 → 2mm engrave; curve at boardTop-thickness → exactly through).", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ToolDefinition(), "Tool", "T", "Endmill tool definition", GH_ParamAccess.item);
            pManager.AddNumberParameter("Depths", "D", "Depth passes (remaining thickness). Empty=auto from curve Z", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Compensation", "Comp", "Tool compensation: 0=None, 1=Left, 2=Right", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddNumberParameter("JigThickness", "JT", "Jig / spoilboard thickness (mm). Used for safety check: cut depth is clamped to thickness + JigThickness.", GH_ParamAccess.item, 0.0);
            pManager.AddRectangleParameter("Sheet", "Sh", "Sheet rectangle placed at the BOARD BOTTOM face. Provides board origin (Corner(0)) for XY translation and Z reference (Corner(0).Z + thickness = board top).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Overcut", "OC", "Through-cut overcut depth (mm). Applied when the curve sits at the board top. Default 2.0 mm.", GH_ParamAccess.item, 2.0);
            // Depths, jig thickness, sheet and overcut may be left unconnected; curve, tool,
            // compensation and thickness are always read.
            pManager[2].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FabOperation(), "Op", "Op", "Route operation", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }
            Curve curve = null;
            ToolDefinition tool = null;
            var depths = new List<double>();
            int compensation = 1;
            double thickness = 24.0;
            double jigThickness = 0.0;
            Rectangle3d sheet = Rectangle3d.Unset;
            double overcutDepth = 2.0;
            if (!DA.GetData(0, ref curve)) return;
            if (!DA.GetData(1, ref tool)) return;
            DA.GetDataList(2, depths);
            DA.GetData(3, ref compensation);
            DA.GetData(4, ref thickness);
            DA.GetData(5, ref jigThickness);
            DA.GetData(6, ref sheet);   // optional Rectangle3d; rect at BOARD BOTTOM face → Z_top = sheet.Corner(0).Z + thickness
            DA.GetData(7, ref overcutDepth);   // optional; default 2.0 mm

            Point3d boardOrigin = sheet.IsValid ? sheet.Corner(0) : Point3d.Origin;
            // With a valid sheet, the board top is the sheet's Z plus the thickness. For example,
            // a sheet at Z = 10 with a thickness of 24 gives 34. Without a sheet the board top is
            // taken as 0.
            double boardTopZ = sheet.IsValid ? boardOrigin.Z + thickness : 0;

            // Depths supplied on the input are used exactly as given. Only an empty list triggers
            // the automatic computation.
            if (depths.Count == 0)
            {
                double stepDown = tool.Defaults.StepDown > 0 ? tool.Defaults.StepDown : 6.5;
                // The step-down falls back to 6.5 when the tool default is zero or negative.
                depths = DepthFromCurveZ.Compute(curve, thickness, jigThickness, stepDown, boardTopZ, overcutDepth, msg => AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg));
            }
            // The curve is approximated by arc segments with a tolerance of 0.01.
            var arcSegments = ArcFitting.FitCurve(curve, 0.01);

            // If a tangent has zero length, Unitize fails and leaves it at zero, so the matching
            // approach or retract offset becomes zero.
            var startTan = curve.TangentAtStart;
            startTan.Unitize();
            var endTan = curve.TangentAtEnd;
            endTan.Unitize();

            // The lead distance is half the tool diameter plus 1; a 12 mm tool gives 7. The
            // approach is offset backward along the start tangent and the retract forward along
            // the end tangent, both in XY only.
            double approachDist = tool.Physical.Diameter / 2.0 + 1.0;
            var approach = new ApproachMove(-startTan.X * approachDist, -startTan.Y * approachDist);
            var retract = new RetractMove(endTan.X * approachDist, endTan.Y * approachDist);

            // The start Z depends only on thickness. For example, a thickness of 24 gives -(12 +
            // 3.23) = -15.23.
            double startZ = -(thickness / 2.0 + 3.23);

            // Any code other than 1 or 2, including 0 and out-of-range values, leaves compensation
            // at None.
            ToolCompensation comp = ToolCompensation.None;
            switch (compensation)
            {
                case 1: comp = ToolCompensation.Left; break;
                case 2: comp = ToolCompensation.Right; break;
            }

            // The operation keeps the input curve as its source curve alongside the fitted arc
            // segments.
            var op = new RouteOp
            {
                OperationId = "route_0",
                Tool = (ToolDefinition)tool.Clone(),
                SourceCurve = curve,
                ArcSegments = arcSegments,
                DepthPasses = depths,
                ToolCompensation = comp,
                Approach = approach,
                Retract = retract,
                StartZ = startZ
            };

            // Only X and Y are shifted, by minus the board origin.
            FabOperationTranslator.Translate(op, new Vector3d(-boardOrigin.X, -boardOrigin.Y, 0));

            DA.SetData(0, new GH_FabOperation(op));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-fabroute.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }
        /// <summary>
        /// Grasshopper uses this fixed GUID to identify the component in saved definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("686e8511-ed05-4d0e-9645-6cf6c09e68e9");
    }
}
