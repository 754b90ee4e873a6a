using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using cyrolor.DataModels;

namespace cyrolor.Utilities
{
    public static class ArcFitting
    {
        const int MaxFitAsPolylineSegments = 2000;
        const double MinPolylineStep = 0.5;   // mm, minimum segment length
        const double FreeformArcTolerance = 0.05;   // mm, to buget for a arc model and a line model
        const double FreeformAngleTolerance = 0.05; // Radians
        // Cross-tolerance for collinearity sweep-merge. Relative cross products
        // above this threshold indicate a genuine direction change and break
        // the merge (see MergeCollinearLines).
        const double CollinearCrossTolerance = 0.001;


        // Fit arcs to a given curve. CAM generated curve is polycurve, the method fits but not checks this.
        public static List<ArcSegment> FitCurve(Curve curve, double tolerance = 0.01)
        {
            var segments = new List<ArcSegment>();

            // A null curve yields an empty list, not an exception.
            if (curve == null)
            {
                return segments;   //out
            }


            // Collect segments: decompose PolyCurves, keep other curve types as-is
            var leaves = new List<Curve>();
            if (curve is PolyCurve pc)
            {
                // Flattening ensures that SegmentCurve returns leaf curves, not nested PolyCurves.
                pc.RemoveNesting();
                for (int i = 0; i < pc.SegmentCount; i++)
                {
                    leaves.Add(pc.SegmentCurve(i));
                }
            }
            else
            {
                leaves.Add(curve);
            }


            // Process each leaf segment
            foreach (var leaf in leaves)
            {
                // The linear test runs before the arc test, so straight leaves always become Line
                // moves with R=0.
                if (leaf.IsLinear(tolerance))
                {
                    var s = leaf.PointAtStart;
                    var e = leaf.PointAtEnd;
                    // Only X and Y are kept. Any Z change is dropped.
                    segments.Add(new ArcSegment(
                        ArcSegmentType.Line,
                        e.X - s.X,
                        e.Y - s.Y,
                        0)); // start and end only
                    continue;
                }

                if (leaf.TryGetArc(out var arc, tolerance))
                {
                    AddArcSegment(segments, arc);
                    continue;
                }

                // FreeForm: convert to arcs, may fall back to polyline
                FitFreeformCurve(segments, leaf, tolerance);
            }
            return MergeCollinearLines(segments);
        }
        // Emit a single arc segment with sign-correct radius. Start/End are not
        // stored — the ArcSegment type tag plus DeltaX/DeltaY/Radius fully
        // describes a circular-arc segment (arcs are always circular).
        private static void AddArcSegment(List<ArcSegment> segments, Arc arc)
        {
            // The direction test below reads the short way round, and a whole circle would be one
            // zero-length move, so arcs of half a turn or more are emitted as two halves.
            if (arc.Angle >= Math.PI - 1e-9)
            {
                var circle = new Circle(arc.Plane, arc.Radius);
                AddArcSegment(segments, new Arc(circle, new Interval(arc.AngleDomain.T0, arc.AngleDomain.Mid)));
                AddArcSegment(segments, new Arc(circle, new Interval(arc.AngleDomain.Mid, arc.AngleDomain.T1)));
                return;
            }
            var start = arc.StartPoint;
            var end = arc.EndPoint;
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double radius = arc.Radius;

            // Determine direction via cross product of (start-center) × (end-center).
            // Negative → clockwise with +R; otherwise counter-clockwise with -R.
            var center = arc.Center;
            var v1 = start - center;
            var v2 = end - center;
            // This is the Z component of the planar cross product. It is zero for collinear
            // vectors, which falls to the CCW branch.
            double cross = v1.X * v2.Y - v1.Y * v2.X;
            if (cross < 0)
            {
                segments.Add(new ArcSegment(ArcSegmentType.CW, dx, dy, radius));
            }
            else
            {
                segments.Add(new ArcSegment(ArcSegmentType.CCW, dx, dy, -radius));
            }
        }

        // Fit arcs and lines to a freeform curve: +R = CW, -R = CCW, R=0 for lines
        private static void FitFreeformCurve(List<ArcSegment> segments, Curve curve, double tolerance)
        {
            // Use ToArcsAndLines for proper arc fitting
            double arcTol = Math.Max(tolerance, FreeformArcTolerance);
            double angleTol = FreeformAngleTolerance;

            var arcsAndLines = curve.ToArcsAndLines(
                arcTol, angleTol, 0, 0);
            PolyCurve arcPc;

            if (arcsAndLines != null && arcsAndLines is PolyCurve apc)
            {
                arcPc = apc;
            }
            else
            {
                // Fallback: discretize to small segments as lines
                FitAsPolyline(segments, curve, tolerance);
                return;
            }

            for (int i = 0; i < arcPc.SegmentCount; i++)
            {
                var seg = arcPc.SegmentCurve(i);

                if (seg.IsLinear(arcTol))
                {
                    var s = seg.PointAtStart;
                    var e = seg.PointAtEnd;
                    segments.Add(new ArcSegment(ArcSegmentType.Line, e.X - s.X, e.Y - s.Y, 0));
                    continue;
                }

                if (seg.TryGetArc(out var arc, arcTol))
                {
                    AddArcSegment(segments, arc);
                    continue;
                }

                // Pieces that are neither line nor arc within arcTol are sampled using the
                // caller's tolerance, not arcTol.
                FitAsPolyline(segments, seg, tolerance);
            }
        }

        private static void FitAsPolyline(List<ArcSegment> segments, Curve curve, double tolerance)
        {
            // Discretize to small line segments as fallback
            double step = Math.Max(tolerance, MinPolylineStep); // min 0.5mm segments
            // For example, 12 mm at tolerance 0.01 gives a 0.5 mm step and 24 moves. A 3 mm curve
            // gives 6, which is raised to the floor of 10.
            int count = Math.Max(10, (int)(curve.GetLength() / step));

            // At the cap, a 1500 mm curve gets 2000 moves of about 0.75 mm instead of 3000.
            if (count > MaxFitAsPolylineSegments) { count = MaxFitAsPolylineSegments; }

            // The caller's curve is reparameterized to 0..1 so i/count spans it, which means
            // samples are evenly spaced in parameter, not in length.
            curve.Domain = new Interval(0, 1);
            var prevPt = curve.PointAtStart;

            for (int i = 1; i <= count; i++)
            {
                double t = (double)i / count;
                var pt = curve.PointAt(t);
                double dx = pt.X - prevPt.X;
                double dy = pt.Y - prevPt.Y;
                // Moves shorter than 1e-06 on both axes are dropped, but prevPt still advances, so
                // no offset accumulates.
                if (Math.Abs(dx) > 1e-06 || Math.Abs(dy) > 1e-06) // Skip zero-length steps
                {
                    segments.Add(new ArcSegment(
                        ArcSegmentType.Line,
                        dx, dy, 0));
                }

                prevPt = pt;
            }
        }

        // Collinearity sweep: merge adjacent Line segments that are forward-aligned
        // (cross ≈ 0 AND dot > 0) within tolerance, regardless of point density.
        // Arcs and back-and-forth segments (dot ≤ 0) are preserved.
        private static List<ArcSegment> MergeCollinearLines(List<ArcSegment> segments)
        {
            // For zero or one segment, the same list instance is returned.
            if (segments == null || segments.Count <= 1) return segments;

            var output = new List<ArcSegment>(segments.Count);
            foreach (var seg in segments)
            {
                if (seg.Type == ArcSegmentType.Line && output.Count > 0)
                {
                    var last = output[output.Count - 1];
                    if (last.Type == ArcSegmentType.Line && IsCollinear(last, seg))
                    {
                        // The merged move is the vector sum, so the end point of the run is
                        // unchanged.
                        output[output.Count - 1] = new ArcSegment(
                            ArcSegmentType.Line,
                            last.DeltaX + seg.DeltaX,
                            last.DeltaY + seg.DeltaY,
                            0);
                        continue;
                    }
                }
                output.Add(seg);
            }
            return output;
        }

        private static bool IsCollinear(ArcSegment a, ArcSegment b)
        {
            double lenA = Math.Sqrt(a.DeltaX * a.DeltaX + a.DeltaY * a.DeltaY);
            double lenB = Math.Sqrt(b.DeltaX * b.DeltaX + b.DeltaY * b.DeltaY);
            // A near-zero-length move always counts as collinear and is absorbed, since it adds
            // almost nothing to the sum.
            if (lenA < 1e-09 || lenB < 1e-09) return true;
            double cross = a.DeltaX * b.DeltaY - a.DeltaY * b.DeltaX;
            double dot = a.DeltaX * b.DeltaX + a.DeltaY * b.DeltaY;
            if (dot < 0) return false;   // back-and-forth (reversal)
            // The relative cross is the sine of the angle between the moves, so 0.001 is about
            // 0.057 degrees. For example, (10,0) then (5,0.004) gives a cross of 0.04 against a
            // limit of about 0.05, so the two merge.
            return Math.Abs(cross) < CollinearCrossTolerance * lenA * lenB;
        }
    }
}
