using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace cyrolor.Utilities
{
    public static class CurveUtility
    {
        public static bool IsPointInsideBoundary(Point3d point, Curve boundary, Plane plane)
        {
            // The point and boundary are mapped into the plane's local XY so the containment test
            // is done in 2D with Z set to 0.
            Point3d projectedPoint = plane.ClosestPoint(point);
            Transform toWorldXY = Transform.PlaneToPlane(plane, Plane.WorldXY);

            Point3d pointOnXY = projectedPoint;
            pointOnXY.Transform(toWorldXY);

            Curve boundaryOnXY = boundary.DuplicateCurve();
            boundaryOnXY.Transform(toWorldXY);

            var containment = boundaryOnXY.Contains(
                new Point3d(pointOnXY.X, pointOnXY.Y, 0),
                Plane.WorldXY,
                0.001);

            // A point on the boundary counts as inside.
            return containment == PointContainment.Inside ||
                   containment == PointContainment.Coincident;
        }

        /// <param name="keepInside">
        /// <c>true</c> keeps the portion inside <paramref name="boundary"/> (hole / pocket). When the whole curve lies inside,
        /// returns the curve unchanged — typical for a circle on a hole ring. <paramref name="keepInside"/> <c>false</c> keeps
        /// the exterior portion (board edge-minus-hole band); returns empty when nothing is outside.
        /// </param>
        public static Curve[] TrimCurveByBoundary(Curve curve, Curve boundary, Plane plane, bool keepInside)
        {
            CurveIntersections intersections = Intersection.CurveCurve(curve, boundary, 0.001, 0.001);

            // With no crossings the curve is wholly on one side, so one midpoint test decides the
            // whole curve.
            if (intersections == null || intersections.Count == 0)
            {
                bool isInside = IsPointInsideBoundary(
                    curve.PointAtNormalizedLength(0.5),
                    boundary,
                    plane);

                if ((keepInside && isInside) || (!keepInside && !isInside))
                    return new Curve[] { curve };
                
                return new Curve[0];
            }

            // Split needs ascending parameters on the trimmed curve; ParameterA is the parameter
            // on it, not on the boundary.
            var parameters = intersections.Select(ix => ix.ParameterA).ToList();
            parameters.Sort();

            // If the split fails, the whole curve is kept and tested as one piece.
            Curve[] segments = curve.Split(parameters);
            if (segments == null || segments.Length == 0)
                segments = new Curve[] { curve };

            // Decide keep-inside vs keep-outside per segment by its midpoint’s
            // projection onto the boundary plane.
            var result = new List<Curve>();
            foreach (var seg in segments)
            {
                bool isInside = IsPointInsideBoundary(
                    seg.PointAtNormalizedLength(0.5),
                    boundary,
                    plane);

                if ((keepInside && isInside) || (!keepInside && !isInside))
                    result.Add(seg);
            }

            return result.ToArray();
        }

        /// <summary>
        /// 将轮廓线向内偏移（正值为缩小方向）
        /// </summary>
        public static Curve OffsetCurveInward(Curve curve, Plane facePlane, double distance)
        {
            // Open curves have no inside, so they return null rather than offset.
            if (curve == null || !curve.IsClosed) return null;

            // Offset side follows orientation about the plane normal; the sign flip makes a
            // positive distance always shrink the loop.
            double offsetDist = curve.ClosedCurveOrientation(facePlane) == CurveOrientation.CounterClockwise
                ? -distance
                : distance;

            var offsets = curve.Offset(facePlane, offsetDist, Rhino.RhinoMath.DefaultTolerance,
                                        CurveOffsetCornerStyle.Sharp);
            if (offsets == null || offsets.Length == 0) return null;

            // Join all offset curves to reconstruct the full closed loop.
            // Rhino 8's Offset() can split one closed curve into multiple segments,
            // and offsets[0] may only be a partial arc.
            var joined = Curve.JoinCurves(offsets);
            if (joined != null && joined.Length > 0)
            {
                // Among joined results, pick the closed one with the largest area
                Curve best = null;
                double bestArea = 0;
                // Open joins are skipped; the biggest closed loop is taken as the main contour,
                // dropping small slivers the offset can leave.
                foreach (var jc in joined)
                {
                    if (!jc.IsClosed) continue;
                    var amp = AreaMassProperties.Compute(jc);
                    if (amp != null && Math.Abs(amp.Area) > bestArea)
                    {
                        bestArea = Math.Abs(amp.Area);
                        best = jc;
                    }
                }
                return best; // null if no closed curve found — caller should skip
            }

            // Joining failed (curves didn't chain) — return first segment only
            // if it is itself closed; otherwise null.
            return offsets[0].IsClosed ? offsets[0] : null;
        }

        /// <summary>
        /// Offset a circular/arc hole inward by toolRadius so the cutting path sits on the finished-hole breakout.
        /// The offset sign depends on whether the hole curve is clockwise about its plane normal.
        /// Returns null if the offset fails.
        /// </summary>
        public static Curve OffsetHoleCurveInward(Curve holeCurve, double toolRadius)
        {
            // Returns the first joined piece, which may not be the whole loop when the offset
            // comes back split.
            if (holeCurve == null || !holeCurve.IsClosed) return null;

            Plane plane;
            bool havePlane = holeCurve.TryGetPlane(out plane);

            // Fall back to the hole's area centroid + approximate normal if NURBS TryGetPlane fails.
            if (!havePlane)
            {
                var fbAmp = AreaMassProperties.Compute(holeCurve);
                if (fbAmp == null) return null;
                Point3d centroid = fbAmp.Centroid;

                // Approximate normal from the cross product of two tangents along the curve
                Vector3d t1 = holeCurve.TangentAtStart;
                double tVal;
                holeCurve.ClosestPoint(holeCurve.PointAtNormalizedLength(0.25), out tVal);
                Vector3d t2 = holeCurve.TangentAt(tVal);
                // The cross product of the start tangent and the tangent at quarter length is only
                // a rough normal, and it is zero if these tangents are parallel.
                Vector3d approxN = Vector3d.CrossProduct(t1, t2);
                approxN.Unitize();
                plane = new Plane(centroid, approxN);
            }

            // Clockwise → positive offset; otherwise negative offset.
            double offsetDist = holeCurve.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise
                ? toolRadius
                : -toolRadius;

            var offsets = holeCurve.Offset(plane, offsetDist, Rhino.RhinoMath.DefaultTolerance, CurveOffsetCornerStyle.Sharp);
            if (offsets != null && offsets.Length > 0)
                return Curve.JoinCurves(offsets) is Curve[] joined && joined.Length > 0 ? joined[0] : offsets[0];

            return null;
        }
    }
}
