// Stand-in for RhinoCommon's planar curve members (Rhino.Geometry.Curve): containment, orientation
// and offset of curves in a plane, on their exact line and arc pieces (see Planar).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset, Inside, Outside, Coincident }

    public enum CurveOrientation { Undefined, Clockwise, CounterClockwise }

    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }

    public enum RegionContainment { Disjoint, MutualIntersection, AInsideB, BInsideA }

    public enum Continuity { None, C0_continuous, C1_continuous, C2_continuous, G1_continuous, G2_continuous, Gsmooth_continuous }

    /// <summary>An ellipse in a plane; here only circles are ellipses, and nothing reads its parts.</summary>
    public struct Ellipse { }

    public abstract partial class Curve
    {
        /// <summary>Where a point lies against this closed curve, both seen in the plane.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var p = plane.ClosestPoint(testPoint);
            var flat = DuplicateCurve();
            flat.Transform(Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY));
            var q = p;
            q.Transform(Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY));
            q = new Point3d(q.X, q.Y, 0);
            if (flat.Pieces.Any(piece => { var c = piece.PointAt(piece.ClosestParameter(q)); return new Point3d(c.X, c.Y, 0).DistanceTo(q) <= tolerance; }))
                return PointContainment.Coincident;
            return Math.Abs(Planar.Winding(p, Pieces, plane)) > 0.5 ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>How a closed curve turns about the plane's normal.</summary>
        public CurveOrientation ClosedCurveOrientation(Plane upDirection)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double area = Planar.SignedArea(Pieces, upDirection);
            return area > 0 ? CurveOrientation.CounterClockwise : area < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }

        public bool TryGetEllipse(out Ellipse ellipse)
        {
            ellipse = new Ellipse();
            return TryGetCircle(out _);
        }

        /// <summary>
        /// The curve moved sideways in the plane by distance, to its right about the plane's normal
        /// (outward for a counter-clockwise closed curve), corners extended or trimmed to meet
        /// (sharp). An offset that turns a piece around (too far for a corner or arc to hold) gives
        /// no result: offsetting past that needs a CAD kernel.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var toPlane = Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY);
            var flat = Pieces.Select(p => p.Transformed(toPlane)).ToList();
            bool closed = IsClosed;

            // Each piece moved: a line along its right normal, an arc to a concentric radius.
            var moved = new List<(bool Arc, Point3d A, Point3d B, Point3d C, double R, bool Ccw)>();
            foreach (var p in flat)
            {
                if (!p.IsArc)
                {
                    var d = p.End - p.Start;
                    var right = new Vector3d(d.Y, -d.X, 0);
                    right.Unitize();
                    moved.Add((false, p.Start + right * distance, p.End + right * distance, Point3d.Unset, 0, false));
                }
                else
                {
                    bool ccw = p.Arc.Normal.Z > 0;
                    double r = p.Arc.Radius + (ccw ? distance : -distance);
                    if (r <= tolerance) return new Curve[0];
                    var c = new Point3d(p.Arc.Center.X, p.Arc.Center.Y, 0);
                    Func<Point3d, Point3d> onCircle = q => { var v = new Vector3d(q.X - c.X, q.Y - c.Y, 0); v.Unitize(); return c + v * r; };
                    moved.Add((true, onCircle(p.Start), onCircle(p.End), c, r, ccw));
                }
            }

            // Neighbouring pieces meet where their lines or circles cross, nearest the old corner.
            int n = moved.Count;
            var starts = moved.Select(m => m.A).ToArray();
            var ends = moved.Select(m => m.B).ToArray();
            for (int i = 0; i < (closed ? n : n - 1); i++)
            {
                int j = (i + 1) % n;
                if (ends[i].DistanceTo(starts[j]) <= tolerance) continue;
                var corner = flat[i].End;
                var meet = Meet(moved[i], moved[j]).OrderBy(x => x.DistanceTo(corner)).Cast<Point3d?>().FirstOrDefault();
                if (meet == null) return new Curve[0];
                ends[i] = meet.Value;
                starts[j] = meet.Value;
            }

            var pieces = new List<Curve>();
            for (int i = 0; i < n; i++)
            {
                var m = moved[i];
                if (!m.Arc)
                {
                    if ((ends[i] - starts[i]) * (flat[i].End - flat[i].Start) <= 0) return new Curve[0];
                    pieces.Add(new LineCurve(starts[i], ends[i]));
                    continue;
                }
                // The arc keeps its turning from the new start to the new end.
                double a0 = Math.Atan2(starts[i].Y - m.C.Y, starts[i].X - m.C.X), a1 = Math.Atan2(ends[i].Y - m.C.Y, ends[i].X - m.C.X);
                double sweep = m.Ccw ? a1 - a0 : a0 - a1;
                sweep -= 2 * Math.PI * Math.Floor(sweep / (2 * Math.PI));
                if (sweep < 1e-9) sweep = flat[i].Arc.Angle > Math.PI ? 2 * Math.PI : 0;
                if (sweep == 0 || Math.Abs(sweep - flat[i].Arc.Angle) > Math.PI) return new Curve[0];
                var plane2 = new Plane(m.C, m.Ccw ? Vector3d.ZAxis : -Vector3d.ZAxis);
                var x = starts[i] - m.C;
                plane2 = new Plane(m.C, x, Vector3d.CrossProduct(plane2.ZAxis, x));
                pieces.Add(new ArcCurve(new Arc(new Circle(plane2, m.R), sweep)));
            }
            var result = pieces.Count == 1 ? pieces[0] : JoinCurves(pieces, Math.Max(tolerance, 1e-6), true)[0];
            result.Transform(Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane));
            return new[] { result };
        }

        /// <summary>
        /// The curve flattened onto the plane. A line stays a line (a point when it stands upright,
        /// dropped); an arc stays an arc when its plane is parallel, and otherwise would be an
        /// ellipse, which these curves cannot hold: no result then.
        /// </summary>
        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            var pieces = new List<CurvePiece>();
            foreach (var p in curve.Pieces)
            {
                if (!p.IsArc)
                {
                    var line = new Line(plane.ClosestPoint(p.Line.From), plane.ClosestPoint(p.Line.To));
                    if (line.Length > RhinoMath.ZeroTolerance) pieces.Add(new CurvePiece(line, p.Domain));
                    continue;
                }
                if (Math.Abs(Math.Abs(p.Arc.Normal * plane.ZAxis) - 1) > RhinoMath.ZeroTolerance) return null;
                var arcPlane = p.Arc.Plane;
                arcPlane.Origin = plane.ClosestPoint(arcPlane.Origin);
                pieces.Add(new CurvePiece(new Arc(new Circle(arcPlane, p.Arc.Radius), p.Arc.AngleDomain), p.Domain));
            }
            return pieces.Count == 0 ? null : new NurbsCurve(pieces);
        }

        /// <summary>How two closed curves in a plane lie: crossing, one inside the other, or apart.</summary>
        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            if (Intersect.Intersection.CurveCurve(curveA, curveB, tolerance, tolerance).Count > 0) return RegionContainment.MutualIntersection;
            if (curveB.Contains(curveA.PointAtStart, testPlane, tolerance) == PointContainment.Inside) return RegionContainment.AInsideB;
            if (curveA.Contains(curveB.PointAtStart, testPlane, tolerance) == PointContainment.Inside) return RegionContainment.BInsideA;
            return RegionContainment.Disjoint;
        }

        /// <summary>Region booleans need a CAD kernel's curve clipping: no result here.</summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) => new Curve[0];

        /// <summary>Region booleans need a CAD kernel's curve clipping: no result here.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => new Curve[0];

        /// <summary>Region booleans need a CAD kernel's curve clipping: no result here.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance) => new Curve[0];

        /// <summary>Where the lines or circles carrying two moved pieces cross, in the plane z = 0.</summary>
        private static IEnumerable<Point3d> Meet((bool Arc, Point3d A, Point3d B, Point3d C, double R, bool Ccw) a,
                                                 (bool Arc, Point3d A, Point3d B, Point3d C, double R, bool Ccw) b)
        {
            Func<(bool Arc, Point3d A, Point3d B, Point3d C, double R, bool Ccw), CurvePiece> carrier = m => m.Arc
                ? new CurvePiece(new Arc(new Circle(new Plane(m.C, Vector3d.ZAxis), m.R), 2 * Math.PI), new Interval(0, 1))
                : new CurvePiece(new Line(m.A + (m.A - m.B) * 1e6, m.B + (m.B - m.A) * 1e6), new Interval(0, 1));
            var pa = carrier(a);
            return Planar.Cross(pa, carrier(b), Plane.WorldXY, 1e-9).Select(x => pa.PointAt(x.A));
        }
    }
}
