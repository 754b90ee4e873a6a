// Stand-in for RhinoCommon's Rhino.Geometry.Intersect: intersections of the stand-in's line and
// arc curves, and of rays, with planar faces. Free-form and curved surfaces need a CAD kernel: they
// give no result here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    /// <summary>One intersection: a point, or an overlap over a range of the first curve.</summary>
    public class IntersectionEvent
    {
        public bool IsOverlap { get; internal set; }
        public double ParameterA { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Interval OverlapA { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> m_events;

        internal CurveIntersections(List<IntersectionEvent> events) { m_events = events; }

        public int Count => m_events.Count;
        public IntersectionEvent this[int index] => m_events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => m_events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_events.GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>
        /// A curve against a planar surface or face: the parts of a curve lying in the plane and on
        /// the (trimmed) face are overlaps, the points where it crosses the face are points.
        /// </summary>
        public static CurveIntersections CurveSurface(Curve curve, Surface surface, double tolerance, double overlapTolerance)
        {
            if (!surface.TryGetPlane(out Plane plane)) return null;
            Func<Point3d, bool> onFace = p => surface is BrepFace face
                ? face.RegionContains(p, plane, tolerance)
                : surface.Domain(0).IncludesParameter(Coordinate(plane, p, 0)) && surface.Domain(1).IncludesParameter(Coordinate(plane, p, 1));

            var events = new List<IntersectionEvent>();
            if (curve.SamplePoints().All(p => Math.Abs(plane.DistanceTo(p)) <= tolerance))
            {
                // Cut the curve where it crosses the face's edges and keep the parts on the face.
                var cuts = new List<double> { curve.Domain.T0, curve.Domain.T1 };
                if (surface is BrepFace face)
                    foreach (var piece in curve.Pieces)
                        foreach (var edge in face.m_loops.SelectMany(l => l.m_trims).SelectMany(t => t.Edge.Pieces))
                            cuts.AddRange(Planar.Cross(piece, edge, plane, tolerance).Select(c => c.A));
                cuts = cuts.Distinct().OrderBy(t => t).ToList();
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    if (!onFace(curve.PointAt(0.5 * (cuts[i] + cuts[i + 1])))) continue;
                    var last = events.LastOrDefault();
                    if (last != null && last.OverlapA.T1 == cuts[i]) last.OverlapA = new Interval(last.OverlapA.T0, cuts[i + 1]);
                    else events.Add(new IntersectionEvent { IsOverlap = true, OverlapA = new Interval(cuts[i], cuts[i + 1]), ParameterA = cuts[i], PointA = curve.PointAt(cuts[i]) });
                }
                return new CurveIntersections(events);
            }
            foreach (var piece in curve.Pieces)
                foreach (double t in PlaneCrossings(piece, plane))
                {
                    var p = piece.PointAt(t);
                    if (onFace(p)) events.Add(new IntersectionEvent { ParameterA = t, PointA = p });
                }
            return new CurveIntersections(events);
        }

        /// <summary>Where two coplanar curves cross, as parameters on the first; nothing when they are not coplanar.</summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var points = curveA.SamplePoints().Concat(curveB.SamplePoints()).ToList();
            if (!new PolylineCurve(points).TryGetPlane(out Plane plane, tolerance)) return new CurveIntersections(new List<IntersectionEvent>());
            var events = new List<IntersectionEvent>();
            foreach (var a in curveA.Pieces)
                foreach (var b in curveB.Pieces)
                    foreach (var (ta, _) in Planar.Cross(a, b, plane, tolerance))
                        if (!events.Any(e => Math.Abs(e.ParameterA - ta) < 1e-9))
                            events.Add(new IntersectionEvent { ParameterA = ta, PointA = a.PointAt(ta) });
            return new CurveIntersections(events.OrderBy(e => e.ParameterA).ToList());
        }

        /// <summary>A curve against a Brep's planar faces, as CurveSurface; curved faces give no result.</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            var overlaps = new List<Curve>();
            var points = new List<Point3d>();
            foreach (var face in brep.m_faces)
            {
                var events = CurveSurface(curve, face, tolerance, tolerance);
                if (events == null) continue;
                foreach (var e in events)
                {
                    if (e.IsOverlap) overlaps.Add(curve.Trim(e.OverlapA));
                    else if (!points.Any(p => p.DistanceTo(e.PointA) <= tolerance)) points.Add(e.PointA);
                }
            }
            overlapCurves = overlaps.Where(c => c != null).ToArray();
            intersectionPoints = points.ToArray();
            return true;
        }

        /// <summary>
        /// Where a ray meets the Breps' planar faces, reflected at each hit, up to maxReflections
        /// points. A hit at the ray's start does not count; curved faces need a CAD kernel and are
        /// passed through.
        /// </summary>
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            var faces = geometry.OfType<Brep>().SelectMany(b => b.m_faces).ToList();
            var hits = new List<Point3d>();
            var from = ray.Position;
            var dir = ray.Direction;
            dir.Unitize();
            for (int k = 0; k < maxReflections; k++)
            {
                double nearest = double.MaxValue;
                var normal = Vector3d.Unset;
                foreach (var face in faces)
                {
                    if (!face.TryGetPlane(out Plane plane)) continue;
                    double along = dir * plane.ZAxis;
                    if (Math.Abs(along) < 1e-12) continue;
                    double t = (plane.Origin - from) * plane.ZAxis / along;
                    if (t <= 1e-6 || t >= nearest || !face.RegionContains(from + dir * t, plane, 1e-9)) continue;
                    nearest = t;
                    normal = plane.ZAxis;
                }
                if (nearest == double.MaxValue) break;
                from += dir * nearest;
                hits.Add(from);
                dir -= 2 * (dir * normal) * normal;
            }
            return hits.ToArray();
        }

        /// <summary>Intersection of two solids' surfaces needs a CAD kernel: no result here.</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            return false;
        }

        private static double Coordinate(Plane plane, Point3d p, int direction)
        {
            plane.ClosestParameter(p, out double u, out double v);
            return direction == 0 ? u : v;
        }

        /// <summary>The curve parameters where a line or arc piece passes through the plane.</summary>
        private static IEnumerable<double> PlaneCrossings(CurvePiece piece, Plane plane)
        {
            double d0 = plane.DistanceTo(piece.Start), d1 = plane.DistanceTo(piece.End);
            if (!piece.IsArc)
            {
                if (d0 * d1 <= 0 && d0 != d1) yield return piece.Domain.ParameterAt(d0 / (d0 - d1));
                yield break;
            }
            // Distance along the normal is k + a cos(t) + b sin(t) over the arc's angle t.
            var arc = piece.Arc;
            double k = plane.DistanceTo(arc.Center);
            double a = arc.Radius * (arc.Plane.XAxis * plane.ZAxis), b = arc.Radius * (arc.Plane.YAxis * plane.ZAxis);
            double amp = Math.Sqrt(a * a + b * b);
            if (amp < 1e-12 || Math.Abs(k) > amp) yield break;
            double phase = Math.Atan2(b, a), spread = Math.Acos(-k / amp);
            foreach (var t in new[] { phase + spread, phase - spread })
            {
                double rel = t - arc.AngleDomain.T0;
                rel -= 2 * Math.PI * Math.Floor(rel / (2 * Math.PI));
                if (rel <= arc.Angle) yield return piece.Domain.ParameterAt(rel / arc.Angle);
            }
        }
    }
}
