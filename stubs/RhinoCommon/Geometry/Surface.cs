// Stand-in for RhinoCommon's Rhino.Geometry.Surface and PlaneSurface. Free-form surfaces need a
// CAD kernel and are not rebuilt; planes are.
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
}
