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
        private double m_tolerance = 1e-6;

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
                // Edges end at every kink: one edge per line or arc piece.
                foreach (var curve in loops[i].SelectMany(c => c.DuplicateSegments()))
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
            double tol = m_tolerance;
            opposite = false;
            var mid = curve.PointAtNormalizedLength(0.5);
            var quarter = curve.PointAtNormalizedLength(0.25);
            foreach (var e in m_edges)
            {
                if (e.PointAtNormalizedLength(0.5).DistanceTo(mid) > tol) continue;
                // The quarter point tells the direction, also of a closed edge.
                if (e.PointAtStart.DistanceTo(curve.PointAtStart) <= tol && e.PointAtNormalizedLength(0.25).DistanceTo(quarter) <= tol) return e;
                if (e.PointAtStart.DistanceTo(curve.PointAtEnd) <= tol && e.PointAtNormalizedLength(0.75).DistanceTo(quarter) <= tol) { opposite = true; return e; }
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

        /// <summary>
        /// Planar faces from closed planar curves: each curve not inside another is an outer
        /// boundary, and the curves inside it are its holes. The face normal follows the outer
        /// curve's turning (counter-clockwise about it).
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = inputLoops.Where(c => c != null && c.IsClosed && c.IsPlanar()).ToList();
            var result = new List<Brep>();
            foreach (var outer in loops)
            {
                var surface = PlaneSurface.FromLoop(new List<Curve> { outer });
                surface.TryGetPlane(out Plane plane, tolerance);
                Func<Curve, Curve, bool> inside = (a, b) => a != b && Math.Abs(Planar.Winding(a.PointAtStart, b.Pieces, plane)) > 0.5;
                if (loops.Any(other => inside(outer, other))) continue;
                var faceLoops = new List<List<Curve>> { new List<Curve> { outer.DuplicateCurve() } };
                foreach (var hole in loops.Where(h => inside(h, outer)))
                {
                    var c = hole.DuplicateCurve();
                    if (Planar.SignedArea(c.Pieces, plane) > 0) c.Reverse();
                    faceLoops.Add(new List<Curve> { c });
                }
                var brep = new Brep();
                brep.AddFace(surface, false, faceLoops);
                result.Add(brep);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Joins Breps along edges that match within tolerance, one Brep per connected group. Faces
        /// are turned so that neighbours agree, and a closed solid's faces point outward.
        /// </summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var faces = brepsToJoin.Where(b => b != null).SelectMany(b => b.m_faces).ToList();
            var all = new Brep { m_tolerance = tolerance };
            foreach (var f in faces) all.AddFace((Surface)f.m_surface.Duplicate(), f.m_reversed, f.LoopCurves());

            // Connected groups of faces, through shared edges.
            var group = Enumerable.Range(0, all.m_faces.Count).ToArray();
            Func<int, int> root = null;
            root = i => group[i] == i ? i : (group[i] = root(group[i]));
            foreach (var e in all.m_edges)
            {
                var adjacent = e.AdjacentFaces();
                for (int k = 1; k < adjacent.Length; k++) group[root(adjacent[k])] = root(adjacent[0]);
            }
            var result = new List<Brep>();
            foreach (var members in Enumerable.Range(0, all.m_faces.Count).GroupBy(root))
            {
                var brep = new Brep { m_tolerance = tolerance };
                foreach (int i in members) brep.AddFace(all.m_faces[i].m_surface, all.m_faces[i].m_reversed, all.m_faces[i].LoopCurves());
                brep.Orient();
                result.Add(brep);
            }
            return result.ToArray();
        }

        /// <summary>Turns faces so each shared edge is crossed in opposite directions, then outward when closed.</summary>
        private void Orient()
        {
            var done = new bool[m_faces.Count];
            for (int start = 0; start < m_faces.Count; start++)
            {
                if (done[start]) continue;
                done[start] = true;
                var queue = new Queue<BrepFace>(new[] { m_faces[start] });
                while (queue.Count > 0)
                {
                    var face = queue.Dequeue();
                    foreach (var trim in face.m_loops.SelectMany(l => l.m_trims))
                        foreach (var other in TrimsOf(trim.Edge).Where(t => t.Face != face && !done[t.Face.FaceIndex]))
                        {
                            if (trim.Direction == other.Direction) other.Face.m_reversed = !other.Face.m_reversed;
                            done[other.Face.FaceIndex] = true;
                            queue.Enqueue(other.Face);
                        }
                }
            }
            if (IsSolid && Volume() < 0)
                foreach (var f in m_faces) f.m_reversed = !f.m_reversed;
        }

        internal IEnumerable<BrepTrim> TrimsOf(BrepEdge edge) => m_faces.SelectMany(f => f.m_loops).SelectMany(l => l.m_trims).Where(t => t.Edge == edge);

        public bool IsValid => m_faces.Count > 0;

        /// <summary>True when every edge joins two faces.</summary>
        public bool IsSolid => m_edges.Count > 0 && m_edges.All(e => TrimsOf(e).Count() == 2);

        /// <summary>Enclosed volume by the divergence theorem, positive when the faces point outward.</summary>
        private double Volume() => m_faces.Sum(f => f.VolumeTerm());

        public Curve[] DuplicateEdgeCurves() => m_edges.Select(e => e.EdgeCurve).ToArray();

        /// <summary>Edges of one face only, from outer loops, inner loops or both.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) => m_edges
            .Where(e => TrimsOf(e).Count() == 1)
            .Where(e => TrimsOf(e).Single().Loop.LoopType == BrepLoopType.Outer ? outer : inner)
            .Select(e => e.EdgeCurve).ToArray();

        /// <summary>The face's surfaces, by face index.</summary>
        public BrepSurfaceList Surfaces => new BrepSurfaceList(m_faces.Select(f => f.m_surface).ToList());

        public double GetArea() => m_faces.Sum(f => f.Area());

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

        /// <summary>
        /// The nearest point on the faces: a face's own nearest point where it lies on the trimmed
        /// face, else the nearest point of an edge. maximumDistance 0 means no limit.
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = new ComponentIndex(); s = t = 0; normal = Vector3d.Unset;
            double best = double.MaxValue;
            foreach (var face in m_faces)
            {
                face.ClosestPoint(testPoint, out double u, out double v);
                var p = face.PointAt(u, v);
                bool onFace = !face.TryGetPlane(out Plane plane) || face.RegionContains(p, plane, m_tolerance);
                if (onFace && p.DistanceTo(testPoint) < best)
                {
                    best = p.DistanceTo(testPoint); closestPoint = p;
                    s = u; t = v; normal = face.NormalAt(u, v);
                }
            }
            foreach (var edge in m_edges)
            {
                edge.ClosestPoint(testPoint, out double te);
                var p = edge.PointAt(te);
                if (p.DistanceTo(testPoint) >= best) continue;
                best = p.DistanceTo(testPoint); closestPoint = p;
                var face = m_faces[edge.AdjacentFaces()[0]];
                face.ClosestPoint(p, out s, out t);
                normal = face.NormalAt(s, t);
            }
            return best < double.MaxValue && (maximumDistance <= 0 || best <= maximumDistance);
        }
    }

    /// <summary>Which part of a Brep; only ever an out target here, so it holds nothing.</summary>
    public struct ComponentIndex { }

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

        public Surface UnderlyingSurface() => m_surface;

        public override SurfaceCurvature CurvatureAt(double u, double v) => m_surface.CurvatureAt(u, v);

        public override Brep ToBrep() => DuplicateFace(false);

        /// <summary>The trimmed area: a plane's loops, or an extrusion's full strip.</summary>
        internal double Area()
        {
            if (m_surface.TryGetPlane(out Plane plane))
                return Math.Abs(m_loops.Sum(l => Planar.SignedArea(l.m_trims.SelectMany(t => t.Curve().Pieces), plane)));
            return m_surface is Extrusion ex ? ex.Area : 0;
        }

        /// <summary>This face's share of the enclosed volume: a third of the integral of p·n.</summary>
        internal double VolumeTerm()
        {
            double sign = m_reversed ? -1 : 1;
            if (m_surface.TryGetPlane(out Plane plane))
                return sign * (m_loops.Sum(l => Planar.SignedArea(l.m_trims.SelectMany(t => t.Curve().Pieces), plane))) * ((Vector3d)plane.Origin * plane.ZAxis) / 3;
            return m_surface is Extrusion ex ? sign * ex.VolumeTerm() : 0;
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

        /// <summary>The loop's edges joined in loop direction.</summary>
        public Curve To3dCurve()
        {
            var curves = m_trims.Select(t => t.Curve()).ToList();
            if (curves.Count == 1) return curves[0];
            var pc = new PolyCurve();
            foreach (var c in curves) pc.Append(c);
            return pc;
        }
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

        /// <summary>+1 or -1: the trim's direction along its edge, as the face's orientation turns it.</summary>
        internal int Direction => (m_opposite ? -1 : 1) * (Face.m_reversed ? -1 : 1);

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

        /// <summary>Indices of the faces using the edge, once per use.</summary>
        public int[] AdjacentFaces() => Brep.TrimsOf(this).Select(t => t.Face.FaceIndex).ToArray();

        /// <summary>A line or arc curve (or a polycurve of them) with this edge's shape.</summary>
        public Curve EdgeCurve => FromPieces(m_pieces);
    }
}
