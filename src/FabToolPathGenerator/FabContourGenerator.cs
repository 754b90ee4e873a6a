using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// Cuts the outline of a face through the board. Horizontal planar faces are skipped. The face's
    /// horizontal edges are grouped by height: a straight top edge is sawn (along its bottom edge
    /// when that is parallel, otherwise cut 5-axis between the two), a curved one routed (or cut
    /// 5-axis when the bottom edge does not follow it).
    /// </summary>
    public class FabContourGenerator : FabGenerator
    {
        private readonly FaceContourFeature _contour;
        private readonly double _jigThickness, _boardTopZ, _overcut;

        public FabContourGenerator(FaceContourFeature contour, List<ToolDefinition> tools, double thickness, double jigThickness, double boardTopZ, double overcut)
            : base(tools, thickness)
        {
            _contour = contour;
            _jigThickness = jigThickness;
            _boardTopZ = boardTopZ;
            _overcut = overcut;
        }

        public override List<FabOperation> GenerateOperations()
        {
            if (_contour?.FaceExteriorCurve == null || _contour.BaseFace == null || _contour.BaseFace.Faces.Count == 0)
            {
                warningMessages.Add($"Contour {_contour?.Index}: no face outline");
                return new List<FabOperation>();
            }
            var face = _contour.BaseFace.Faces[0];
            if (face.TryGetPlane(out Plane plane) && Math.Abs(plane.ZAxis * Vector3d.ZAxis) > 0.99)
                return new List<FabOperation>();
            return Cuts(_contour.FaceExteriorCurve, _tools, _thickness, _jigThickness, _boardTopZ, _overcut, $"contour_{_contour.Index}", this);
        }

        /// <summary>The cuts along a face outline (see the class summary), with ids idPrefix_k.</summary>
        internal static List<FabOperation> Cuts(Curve outline, List<ToolDefinition> tools, double thickness, double jigThickness,
            double boardTopZ, double overcut, string idPrefix, FabGenerator messages)
        {
            var ops = new List<FabOperation>();
            double zTol = (RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001) * 10;
            var segments = outline.DuplicateSegments();
            var horizontal = segments.Where(s => Math.Abs(s.PointAtStart.Z - s.PointAtEnd.Z) < zTol).ToList();
            if (horizontal.Count == 0) horizontal = segments.ToList();
            var levels = horizontal.GroupBy(s => Math.Round(s.PointAtNormalizedLength(0.5).Z / zTol))
                .OrderByDescending(g => g.Key).Select(g => g.ToList()).ToList();
            var top = levels[0];
            var bottom = levels.Count > 1 ? levels[levels.Count - 1] : new List<Curve>();

            var saw = BatchFabOpFactory.FindToolByType(tools, ToolType.Saw);
            var endmill = BatchFabOpFactory.FindToolByType(tools, ToolType.Endmill);
            for (int k = 0; k < top.Count; k++)
            {
                var upper = top[k];
                var lower = k < bottom.Count ? Along(bottom[k], upper) : null;
                FabOperation op = null;
                if (upper.IsLinear(zTol) && (lower == null || (lower.IsLinear(zTol) && Parallel(upper, lower, zTol))))
                {
                    if (saw == null) { messages.errorMessages.Add($"{idPrefix}: no saw for a straight cut"); continue; }
                    var line = new Line(upper.PointAtStart, upper.PointAtEnd);
                    var normal = new Vector3d(0, 0, -1);
                    if (lower != null)
                    {
                        // The blade leans from the top edge to the bottom one.
                        normal = lower.PointAtNormalizedLength(0.5) - upper.PointAtNormalizedLength(0.5);
                        var along = line.Direction;
                        along.Unitize();
                        normal -= along * (normal * along);
                        normal.Unitize();
                    }
                    op = BatchFabOpFactory.CreateSawOp(line, normal, saw, thickness, saw.Defaults.Overrun > 0 ? saw.Defaults.Overrun : 150, k);
                }
                else if (endmill == null) { messages.errorMessages.Add($"{idPrefix}: no endmill to cut a shaped edge"); continue; }
                else if (lower == null || Parallel(upper, lower, zTol))
                    op = BatchFabOpFactory.CreateRouteOp(upper, endmill, thickness, k, jigThickness, boardTopZ, overcut);
                else if (upper.IsLinear(zTol) && lower.IsLinear(zTol))
                    op = BatchFabOpFactory.CreateFiveAxisOp(new Line(upper.PointAtStart, upper.PointAtEnd), new Line(lower.PointAtStart, lower.PointAtEnd),
                        endmill, thickness, endmill.Defaults.Overrun > 0 ? endmill.Defaults.Overrun : 150, k);
                else
                    op = BatchFabOpFactory.CreateFiveAxisOp(upper, lower, endmill, thickness, k, 0, 3);
                op.OperationId = $"{idPrefix}_{k}";
                ops.Add(op);
            }
            return ops;
        }

        /// <summary>The bottom edge turned to run the same way as the top one.</summary>
        private static Curve Along(Curve lower, Curve upper)
        {
            var c = lower.DuplicateCurve();
            if (c.PointAtStart.DistanceTo(upper.PointAtStart) > c.PointAtEnd.DistanceTo(upper.PointAtStart)) c.Reverse();
            return c;
        }

        /// <summary>True when the lower edge is the upper one moved by a single vector, or both are parallel lines.</summary>
        private static bool Parallel(Curve upper, Curve lower, double tolerance)
        {
            if (upper.IsLinear(tolerance) && lower.IsLinear(tolerance))
            {
                Vector3d a = upper.PointAtEnd - upper.PointAtStart, b = lower.PointAtEnd - lower.PointAtStart;
                a.Unitize();
                b.Unitize();
                return Vector3d.CrossProduct(a, b).Length < 0.01;
            }
            var shift = lower.PointAtStart - upper.PointAtStart;
            for (int i = 1; i <= 4; i++)
            {
                double t = i / 4.0;
                if ((lower.PointAtNormalizedLength(t) - upper.PointAtNormalizedLength(t) - shift).Length > tolerance) return false;
            }
            return true;
        }
    }
}
