// Stand-in for RhinoCommon's Rhino.Geometry.Brep and its parts (BrepFace, BrepLoop, BrepTrim,
// BrepEdge): faces on planes or extrusions, bounded by loops of line and arc edges; an edge that two
// faces share is one edge of both. Loops run counter-clockwise about the face normal (outer) and
// clockwise (inner), so neighbouring faces use a shared edge in opposite directions.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum BrepLoopType { Unknown, Outer, Inner, Slit, CurveOnSurface, PointOnSurface }

    public enum BrepTrimType { Unknown, Boundary, Mated, Seam, Singular, CurveOnSurface, PointOnSurface, Slit }

    /// <summary>A boundary representation solid or surface.</summary>
    [Serializable]
    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> m_faces = new List<BrepFace>();
        internal readonly List<BrepEdge> m_edges = new List<BrepEdge>();

        public BrepFaceList Faces => new BrepFaceList(m_faces);
        public BrepEdgeList Edges => new BrepEdgeList(m_edges);

        /// <summary>
        /// Adds a face: loops[0] is the outer boundary, counter-clockwise about the face's normal, the
        /// rest are holes. An edge already in the Brep with the same ends and middle is shared.
        /// </summary>
        internal BrepFace AddFace(Surface surface, bool reversed, IList<List<Curve>> loops)
        {
            var face = new BrepFace(this, surface, reversed);
            m_faces.Add(face);
            for (int i = 0; i < loops.Count; i++)
            {
                var loop = new BrepLoop(face, i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner);
                foreach (var curve in loops[i])
                {
                    var edge = FindEdge(curve, out bool opposite);
                    if (edge == null)
                    {
                        edge = new BrepEdge(this, curve);
                        m_edges.Add(edge);
                    }
                    loop.m_trims.Add(new BrepTrim(loop, edge, opposite));
                }
                face.m_loops.Add(loop);
            }
            return face;
        }

        private BrepEdge FindEdge(Curve curve, out bool opposite)
        {
            const double tol = 1e-6;
            opposite = false;
            var mid = curve.PointAtNormalizedLength(0.5);
            foreach (var e in m_edges)
            {
                if (e.PointAtNormalizedLength(0.5).DistanceTo(mid) > tol) continue;
                if (e.PointAtStart.DistanceTo(curve.PointAtStart) <= tol && e.PointAtEnd.DistanceTo(curve.PointAtEnd) <= tol) return e;
                if (e.PointAtStart.DistanceTo(curve.PointAtEnd) <= tol && e.PointAtEnd.DistanceTo(curve.PointAtStart) <= tol) { opposite = true; return e; }
            }
            return null;
        }

        /// <summary>A closed loop of lines through the points.</summary>
        internal static List<Curve> Polygon(IList<Point3d> corners) =>
            corners.Select((p, i) => (Curve)new LineCurve(p, corners[(i + 1) % corners.Count])).ToList();

        /// <summary>Six planar faces with outward normals.</summary>
        internal static Brep FromCorners(Point3d[] c)
        {
            var brep = new Brep();
            foreach (var loop in new[] { new[] { 0, 3, 2, 1 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }, new[] { 4, 5, 6, 7 } })
            {
                var curves = Polygon(loop.Select(i => c[i]).ToList());
                brep.AddFace(PlaneSurface.FromLoop(curves), false, new List<List<Curve>> { curves });
            }
            return brep;
        }

        public override GeometryBase Duplicate() => DuplicateBrep();

        public Brep DuplicateBrep()
        {
            var copy = new Brep();
            foreach (var f in m_faces) copy.AddFace((Surface)f.m_surface.Duplicate(), f.m_reversed, f.LoopCurves());
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var f in m_faces) f.m_surface.Transform(xform);
            foreach (var e in m_edges) e.Transform(xform);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var f in m_faces) box.Union(f.GetBoundingBox(accurate));
            return box;
        }
    }

    /// <summary>A face of a Brep: a surface, its orientation in the solid and its boundary loops.</summary>
    [Serializable]
    public class BrepFace : Surface
    {
        internal readonly Surface m_surface;
        internal bool m_reversed;
        internal readonly List<BrepLoop> m_loops = new List<BrepLoop>();

        internal BrepFace(Brep brep, Surface surface, bool reversed) { Brep = brep; m_surface = surface; m_reversed = reversed; }

        public Brep Brep { get; }
        public int FaceIndex => Brep.m_faces.IndexOf(this);
        public bool OrientationIsReversed => m_reversed;
        public BrepLoopList Loops => new BrepLoopList(m_loops);
        public BrepLoop OuterLoop => m_loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);

        /// <summary>
        /// Whether a point of the face's plane lies on the trimmed face: inside the outer loop and
        /// outside the holes, or within tolerance of a boundary.
        /// </summary>
        internal bool RegionContains(Point3d point, Plane plane, double tolerance)
        {
            var pieces = m_loops.SelectMany(l => l.m_trims.SelectMany(t => t.Edge.Pieces)).ToList();
            if (pieces.Any(p => p.PointAt(p.ClosestParameter(point)).DistanceTo(point) <= tolerance)) return true;
            return Math.Abs(m_loops.Sum(l => Planar.Winding(point, l.m_trims.SelectMany(t => t.Curve().Pieces), plane))) > 0.5;
        }

        public override Interval Domain(int direction) => m_surface.Domain(direction);
        public override Point3d PointAt(double u, double v) => m_surface.PointAt(u, v);
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => m_surface.ClosestPoint(testPoint, out u, out v);
        public override bool TryGetPlane(out Plane plane, double tolerance) => m_surface.TryGetPlane(out plane, tolerance);

        /// <summary>The normal of the face in its Brep: the surface normal, turned round when reversed.</summary>
        public override Vector3d NormalAt(double u, double v) => m_reversed ? -m_surface.NormalAt(u, v) : m_surface.NormalAt(u, v);

        public override bool Transform(Transform xform) => m_surface.Transform(xform);
        public override GeometryBase Duplicate() => DuplicateFace(false);

        /// <summary>Over the boundary edges: exact for planes and for faces ruled along straight lines.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var l in m_loops) foreach (var t in l.m_trims) box.Union(t.Edge.GetBoundingBox(accurate));
            return box;
        }

        /// <summary>The curves of each loop, in loop direction.</summary>
        internal List<List<Curve>> LoopCurves() => m_loops.Select(l => l.m_trims.Select(t => t.Curve()).ToList()).ToList();

        public Brep DuplicateFace(bool duplicateMeshes)
        {
            var brep = new Brep();
            brep.AddFace((Surface)m_surface.Duplicate(), m_reversed, LoopCurves());
            return brep;
        }
    }

    /// <summary>A closed boundary of a face, made of trims.</summary>
    [Serializable]
    public class BrepLoop
    {
        internal readonly List<BrepTrim> m_trims = new List<BrepTrim>();

        internal BrepLoop(BrepFace face, BrepLoopType type) { Face = face; LoopType = type; }

        public BrepFace Face { get; }
        public BrepLoopType LoopType { get; }
        public BrepTrimList Trims => new BrepTrimList(m_trims);
    }

    /// <summary>The use of an edge by a loop, in the loop's direction.</summary>
    [Serializable]
    public class BrepTrim
    {
        private readonly bool m_opposite;

        internal BrepTrim(BrepLoop loop, BrepEdge edge, bool opposite) { Loop = loop; Edge = edge; m_opposite = opposite; }

        public BrepLoop Loop { get; }
        public BrepEdge Edge { get; }
        public BrepFace Face => Loop.Face;

        /// <summary>Boundary for a naked edge, Mated for one two faces share, Seam for one used twice by this face.</summary>
        public BrepTrimType TrimType
        {
            get
            {
                var uses = Edge.Brep.m_faces.SelectMany(f => f.m_loops).SelectMany(l => l.m_trims).Where(t => t.Edge == Edge).ToList();
                if (uses.Count < 2) return BrepTrimType.Boundary;
                return uses.All(t => t.Face == Face) ? BrepTrimType.Seam : BrepTrimType.Mated;
            }
        }

        /// <summary>True when the trim runs against its edge.</summary>
        public bool IsReversed() => m_opposite;

        internal Curve Curve()
        {
            var c = Edge.EdgeCurve;
            if (m_opposite) c.Reverse();
            return c;
        }
    }

    /// <summary>An edge curve of a Brep, shared by the faces on both sides.</summary>
    [Serializable]
    public class BrepEdge : Curve
    {
        internal BrepEdge(Brep brep, Curve curve)
        {
            Brep = brep;
            m_pieces = new List<CurvePiece>(curve.Pieces);
        }

        public Brep Brep { get; }
        public int EdgeIndex => Brep.m_edges.IndexOf(this);

        /// <summary>A line or arc curve (or a polycurve of them) with this edge's shape.</summary>
        public Curve EdgeCurve => FromPieces(m_pieces);
    }
}
