// Stand-in for RhinoCommon's Rhino.Geometry.Surface, PlaneSurface, Extrusion and SurfaceCurvature.
// Free-form surfaces need a CAD kernel and are not rebuilt; planes and straight extrusions of lines
// and arcs (cylinders) are.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A parametric surface, evaluated at (u, v).</summary>
    [Serializable]
    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public abstract Vector3d NormalAt(double u, double v);
        public abstract bool ClosestPoint(Point3d testPoint, out double u, out double v);

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public virtual bool TryGetPlane(out Plane plane, double tolerance) { plane = Plane.Unset; return false; }
        public bool IsPlanar() => TryGetPlane(out _);

        /// <summary>Principal curvatures: none for a plane.</summary>
        public virtual SurfaceCurvature CurvatureAt(double u, double v) => new SurfaceCurvature(0, 0);

        /// <summary>The surface swept by moving the profile straight along direction.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction) => new Extrusion(profile, direction);

        /// <summary>The untrimmed surface as a one-face Brep.</summary>
        public virtual Brep ToBrep()
        {
            var u = Domain(0);
            var v = Domain(1);
            var corners = new[] { PointAt(u.T0, v.T0), PointAt(u.T1, v.T0), PointAt(u.T1, v.T1), PointAt(u.T0, v.T1) };
            var brep = new Brep();
            brep.AddFace((Surface)Duplicate(), false, new List<List<Curve>> { Brep.Polygon(corners) });
            return brep;
        }
    }

    /// <summary>A plane with extents: u and v are plane coordinates.</summary>
    [Serializable]
    public class PlaneSurface : Surface
    {
        private Plane m_plane;
        private Interval m_x, m_y;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { m_plane = plane; m_x = xExtents; m_y = yExtents; }

        public override Interval Domain(int direction) => direction == 0 ? m_x : m_y;
        public override Point3d PointAt(double u, double v) => m_plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => m_plane.ZAxis;
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => m_plane.ClosestParameter(testPoint, out u, out v);
        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = m_plane; return true; }

        public override bool Transform(Transform xform) => m_plane.Transform(xform);
        public override GeometryBase Duplicate() => new PlaneSurface(m_plane, m_x, m_y);

        public override BoundingBox GetBoundingBox(bool accurate) =>
            new BoundingBox(new[] { PointAt(m_x.T0, m_y.T0), PointAt(m_x.T1, m_y.T0), PointAt(m_x.T1, m_y.T1), PointAt(m_x.T0, m_y.T1) });

        /// <summary>The plane through a closed planar loop with its normal by the loop's turning (Newell), extents fitted.</summary>
        internal static PlaneSurface FromLoop(IList<Curve> loop)
        {
            var pts = loop.SelectMany(c => c.SamplePoints()).ToList();
            var n = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            var x = loop[0].TangentAtStart;
            var plane = new Plane(pts[0], x, Vector3d.CrossProduct(n, x));
            var box = BoundingBox.Empty;
            foreach (var c in loop)
            {
                var local = c.DuplicateCurve();
                local.Transform(Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY));
                box.Union(local.GetBoundingBox(true));
            }
            return new PlaneSurface(plane, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y));
        }
    }

    /// <summary>Principal curvatures at a surface point.</summary>
    public class SurfaceCurvature
    {
        private readonly double[] m_kappa;

        internal SurfaceCurvature(double k0, double k1) { m_kappa = new[] { k0, k1 }; }

        public double Kappa(int direction) => m_kappa[direction];
    }

    /// <summary>
    /// A profile of lines and arcs moved straight along a direction: u runs along the profile, v
    /// from 0 to the direction's length. A line gives a plane, an arc a cylinder.
    /// </summary>
    [Serializable]
    public class Extrusion : Surface
    {
        private readonly Curve m_profile;
        private Vector3d m_path;

        internal Extrusion(Curve profile, Vector3d path) { m_profile = profile.DuplicateCurve(); m_path = path; }

        private Vector3d Unit { get { var d = m_path; d.Unitize(); return d; } }

        public override Interval Domain(int direction) => direction == 0 ? m_profile.Domain : new Interval(0, m_path.Length);
        public override Point3d PointAt(double u, double v) => m_profile.PointAt(u) + Unit * v;

        public override Vector3d NormalAt(double u, double v)
        {
            var n = Vector3d.CrossProduct(m_profile.TangentAt(u), Unit);
            n.Unitize();
            return n;
        }

        /// <summary>Along the profile at the foot of the point, and up to its height (within the strip).</summary>
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var foot = testPoint - Unit * ((testPoint - m_profile.PointAtStart) * Unit);
            m_profile.ClosestPoint(foot, out u);
            v = Math.Max(0, Math.Min(m_path.Length, (testPoint - m_profile.PointAt(u)) * Unit));
            return true;
        }

        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (!m_profile.IsLinear(tolerance)) return false;
            plane = new Plane(m_profile.PointAtStart, m_profile.PointAtEnd - m_profile.PointAtStart, m_path);
            return plane.IsValid;
        }

        public override SurfaceCurvature CurvatureAt(double u, double v)
        {
            var piece = m_profile.Pieces.First(p => u <= p.Domain.T1 || p == m_profile.Pieces.Last());
            return new SurfaceCurvature(piece.IsArc ? 1 / piece.Arc.Radius : 0, 0);
        }

        public override bool Transform(Transform xform)
        {
            m_profile.Transform(xform);
            m_path.Transform(xform);
            return true;
        }

        public override GeometryBase Duplicate() => new Extrusion(m_profile, m_path);

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = m_profile.GetBoundingBox(accurate);
            var top = m_profile.DuplicateCurve();
            top.Translate(m_path);
            box.Union(top.GetBoundingBox(accurate));
            return box;
        }

        /// <summary>
        /// One face per profile piece, sharing the side edges; a closed one-piece profile (a circle)
        /// gets a seam edge that its face uses twice.
        /// </summary>
        public override Brep ToBrep()
        {
            var brep = new Brep();
            foreach (var piece in m_profile.Pieces)
            {
                var bottom = piece.ToCurve();
                var top = bottom.DuplicateCurve();
                top.Translate(m_path);
                top.Reverse();
                var loop = new List<Curve>
                {
                    bottom,
                    new LineCurve(bottom.PointAtEnd, bottom.PointAtEnd + m_path),
                    top,
                    new LineCurve(bottom.PointAtStart + m_path, bottom.PointAtStart),
                };
                brep.AddFace(new Extrusion(bottom, m_path), false, new List<List<Curve>> { loop });
            }
            return brep;
        }

        internal double Area => m_profile.GetLength() * m_path.Length;

        /// <summary>A third of the integral of p·n over the strip: of c(u)·(c'(u) × path) along the profile.</summary>
        internal double VolumeTerm()
        {
            double sum = 0;
            foreach (var piece in m_profile.Pieces)
            {
                // Simpson's rule over the piece.
                const int n = 64;
                var d = piece.Domain;
                double pieceSum = 0;
                for (int i = 0; i <= n; i++)
                {
                    double t = d.ParameterAt((double)i / n);
                    double w = i == 0 || i == n ? 1 : i % 2 == 1 ? 4 : 2;
                    var c = (Vector3d)piece.PointAt(t);
                    var dc = piece.TangentAt(t) * (piece.Length / d.Length);
                    pieceSum += w * (c * Vector3d.CrossProduct(dc, m_path));
                }
                sum += pieceSum * d.Length / (3 * n) / 3;
            }
            return sum;
        }

        /// <summary>Centroid of the strip: the profile's length centroid moved half the path up.</summary>
        internal Point3d Centroid()
        {
            var sum = new Vector3d();
            foreach (var piece in m_profile.Pieces)
            {
                Point3d c;
                if (!piece.IsArc) c = piece.PointAt(piece.Domain.Mid);
                else
                {
                    double half = piece.Arc.Angle / 2;
                    var bisector = piece.PointAt(piece.Domain.Mid) - piece.Arc.Center;
                    bisector.Unitize();
                    c = piece.Arc.Center + bisector * (piece.Arc.Radius * Math.Sin(half) / half);
                }
                sum += (Vector3d)c * piece.Length;
            }
            return (Point3d)(sum / m_profile.GetLength()) + m_path * 0.5;
        }
    }
}
