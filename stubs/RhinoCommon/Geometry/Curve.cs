// Stand-in for RhinoCommon's Rhino.Geometry.Curve: curves made of lines and circular arcs (see
// CurvePiece), with the evaluation, measuring, splitting and joining that cyrolor calls, done exactly.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A parametric curve.</summary>
    [Serializable]
    public abstract partial class Curve : GeometryBase
    {
        internal List<CurvePiece> m_pieces = new List<CurvePiece>();

        /// <summary>The pieces in curve order, with their parameters in the curve's domain.</summary>
        internal virtual List<CurvePiece> Pieces => m_pieces;

        public virtual Interval Domain
        {
            get => new Interval(Pieces[0].Domain.T0, Pieces[Pieces.Count - 1].Domain.T1);
            set => m_pieces = Remap(m_pieces, Domain, value);
        }

        /// <summary>Moves every piece's parameters from one interval to another, affinely.</summary>
        internal static List<CurvePiece> Remap(List<CurvePiece> pieces, Interval from, Interval to)
        {
            Func<double, double> map = t => to.ParameterAt(from.NormalizedParameterAt(t));
            return pieces.Select(p => p.IsArc
                ? new CurvePiece(p.Arc, new Interval(map(p.Domain.T0), map(p.Domain.T1)))
                : new CurvePiece(p.Line, new Interval(map(p.Domain.T0), map(p.Domain.T1)))).ToList();
        }

        public override GeometryBase Duplicate() => DuplicateCurve();

        public virtual Curve DuplicateCurve()
        {
            var copy = (Curve)MemberwiseClone();
            copy.m_pieces = new List<CurvePiece>(m_pieces);
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            m_pieces = m_pieces.Select(p => p.Transformed(xform)).ToList();
            return true;
        }

        /// <summary>Reverses the direction; the domain becomes [-T1, -T0], as in Rhino.</summary>
        public virtual bool Reverse()
        {
            m_pieces = Enumerable.Reverse(m_pieces).Select(p => p.Reversed(new Interval(-p.Domain.T1, -p.Domain.T0))).ToList();
            return true;
        }

        private CurvePiece PieceAt(double t)
        {
            var pieces = Pieces;
            foreach (var p in pieces)
                if (t <= p.Domain.T1) return p;
            return pieces[pieces.Count - 1];
        }

        public Point3d PointAt(double t) => PieceAt(t).PointAt(t);
        public Vector3d TangentAt(double t) => PieceAt(t).TangentAt(t);
        public Point3d PointAtStart => Pieces[0].Start;
        public Point3d PointAtEnd => Pieces[Pieces.Count - 1].End;
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => Pieces[Pieces.Count - 1].TangentAt(Domain.T1);

        public bool IsValid => Pieces.Count > 0 && GetLength() > 0;
        public bool IsClosed => Pieces.Count > 0 && PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance * 1000 && GetLength() > 0;

        public double GetLength() => Pieces.Sum(p => p.Length);

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var p in Pieces) box.Union(p.GetBoundingBox());
            return box;
        }

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        /// <summary>True when every point lies within tolerance of the line from start to end.</summary>
        public bool IsLinear(double tolerance)
        {
            var line = new Line(PointAtStart, PointAtEnd);
            if (line.Length <= tolerance) return false;
            foreach (var p in Pieces)
            {
                if (p.IsArc) { if (p.Arc.Radius * (1 - Math.Cos(Math.Min(p.Arc.Angle, Math.PI) / 2)) > tolerance) return false; }
                foreach (var pt in new[] { p.Start, p.End, p.PointAt(p.Domain.Mid) })
                    if (line.DistanceTo(pt, true) > tolerance) return false;
            }
            return true;
        }

        public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);

        /// <summary>True when the curve is one circular arc (or a whole circle).</summary>
        public bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = new Arc();
            var pieces = Pieces;
            if (pieces.Count == 0 || !pieces.All(p => p.IsArc)) return false;
            var first = pieces[0].Arc;
            double angle = 0;
            foreach (var p in pieces)
            {
                if (p.Arc.Center.DistanceTo(first.Center) > tolerance || Math.Abs(p.Arc.Radius - first.Radius) > tolerance
                    || p.Arc.Normal * first.Normal < 1 - 1e-9) return false;
                angle += p.Arc.Angle;
            }
            var start = pieces[0].Start;
            var x = start - first.Center;
            var plane = new Plane(first.Center, x, Vector3d.CrossProduct(first.Normal, x));
            arc = new Arc(new Circle(plane, first.Radius), Math.Min(angle, 2 * Math.PI));
            return true;
        }

        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);

        public bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = new Circle();
            if (!IsClosed || !TryGetArc(out Arc arc, tolerance)) return false;
            circle = new Circle(arc.Plane, arc.Radius);
            return true;
        }

        /// <summary>True when the curve is made of straight pieces only.</summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (Pieces.Any(p => p.IsArc)) return false;
            polyline = new Polyline(Pieces.Select(p => p.Start)) { PointAtEnd };
            return true;
        }

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

        /// <summary>A plane through the curve when it is planar and not a line.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var pts = SamplePoints();
            var o = pts[0];
            var far = pts.OrderByDescending(p => p.DistanceTo(o)).First();
            var x = far - o;
            Vector3d best = Vector3d.Zero;
            foreach (var p in pts)
            {
                var n = Vector3d.CrossProduct(x, p - o);
                if (n.Length > best.Length) best = n;
            }
            if (!best.Unitize() || best.Length == 0) return false;
            var candidate = new Plane(o, best);
            if (pts.Any(p => Math.Abs(candidate.DistanceTo(p)) > Math.Max(tolerance, 1e-9))) return false;
            plane = candidate;
            return true;
        }

        public bool IsPlanar() => TryGetPlane(out _);

        /// <summary>Piece ends and inner points of arcs: enough to decide planarity.</summary>
        internal List<Point3d> SamplePoints()
        {
            var pts = new List<Point3d>();
            foreach (var p in Pieces)
            {
                pts.Add(p.Start);
                if (p.IsArc)
                    for (int i = 1; i < 4; i++) pts.Add(p.PointAt(p.Domain.ParameterAt(i / 4.0)));
            }
            pts.Add(PointAtEnd);
            return pts;
        }

        public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0);

        /// <summary>The parameter of the closest point; false when it is farther than maximumDistance (0 = no limit).</summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = Domain.T0;
            double best = double.MaxValue;
            foreach (var p in Pieces)
            {
                double pt = p.ClosestParameter(testPoint);
                double d = p.PointAt(pt).DistanceTo(testPoint);
                if (d < best) { best = d; t = pt; }
            }
            return maximumDistance <= 0 || best <= maximumDistance;
        }

        /// <summary>The curve parameter at a length from the start.</summary>
        private double ParameterAtLength(double length)
        {
            foreach (var p in Pieces)
            {
                if (length <= p.Length) return p.ParameterAtLength(length);
                length -= p.Length;
            }
            return Domain.T1;
        }

        public Point3d PointAtNormalizedLength(double length) => PointAt(ParameterAtLength(length * GetLength()));

        /// <summary>Parameters of count equal-length parts; with includeEnds the ends are in too.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            double len = GetLength();
            var result = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? segmentCount : segmentCount - 1); i++)
                result.Add(i == segmentCount && !IsClosed ? Domain.T1 : ParameterAtLength(len * i / segmentCount));
            if (includeEnds && IsClosed) result.RemoveAt(result.Count - 1);
            return result.ToArray();
        }

        /// <summary>The pieces as separate line and arc curves.</summary>
        public Curve[] DuplicateSegments() => Pieces.Select(p => p.ToCurve()).ToArray();

        /// <summary>Exact here: the curve already is lines and arcs.</summary>
        public PolyCurve ToArcsAndLines(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            var pc = new PolyCurve();
            foreach (var s in DuplicateSegments()) pc.Append(s);
            return pc;
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Pieces);

        /// <summary>
        /// The next parameter after t0 (before t1) where the curve stops being smooth: a piece
        /// boundary with a turn, or where a line meets an arc or one arc another circle.
        /// </summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            var pieces = Pieces;
            for (int i = 0; i + 1 < pieces.Count; i++)
            {
                var a = pieces[i];
                var b = pieces[i + 1];
                double at = a.Domain.T1;
                if (at <= t0 + RhinoMath.ZeroTolerance || at >= t1 - RhinoMath.ZeroTolerance) continue;
                bool smooth = a.IsArc == b.IsArc && a.TangentAt(at) * b.TangentAt(at) > 1 - 1e-12
                    && (!a.IsArc || (a.Arc.Center.DistanceTo(b.Arc.Center) < 1e-9 && Math.Abs(a.Arc.Radius - b.Arc.Radius) < 1e-9));
                if (smooth) continue;
                t = at;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A polyline within tolerance of the curve: line pieces keep their ends, arcs get enough
        /// points for tolerance and angle, segments kept between the minimum and maximum lengths.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            var points = new List<Point3d> { PointAtStart };
            foreach (var p in Pieces)
            {
                int n = 1;
                if (p.IsArc)
                {
                    double byTolerance = tolerance > 0 && tolerance < p.Arc.Radius ? p.Arc.Angle / (2 * Math.Acos(1 - tolerance / p.Arc.Radius)) : 1;
                    double byAngle = angleTolerance > 0 ? p.Arc.Angle / angleTolerance : 1;
                    n = (int)Math.Ceiling(Math.Max(byTolerance, byAngle));
                }
                if (maximumLength > 0) n = Math.Max(n, (int)Math.Ceiling(p.Length / maximumLength));
                if (minimumLength > 0) n = Math.Max(1, Math.Min(n, (int)Math.Floor(p.Length / minimumLength)));
                for (int i = 1; i <= n; i++) points.Add(p.PointAt(p.Domain.ParameterAt((double)i / n)));
            }
            return new PolylineCurve(points);
        }

        /// <summary>The part between t0 and t1 (t0 &lt; t1), with those parameters.</summary>
        public Curve Trim(double t0, double t1)
        {
            if (!(t1 > t0)) return null;
            var parts = Pieces.Where(p => p.Domain.T1 > t0 && p.Domain.T0 < t1)
                .Select(p => p.Sub(Math.Max(t0, p.Domain.T0), Math.Min(t1, p.Domain.T1)))
                .Where(p => p.Domain.Length > 0).ToList();
            return FromPieces(parts);
        }

        public Curve Trim(Interval domain) => Trim(domain.Min, domain.Max);

        /// <summary>A curve of the given pieces: a line, an arc, or a polycurve.</summary>
        internal static Curve FromPieces(List<CurvePiece> parts)
        {
            if (parts.Count == 0) return null;
            if (parts.Count == 1) return parts[0].ToCurve();
            var pc = new PolyCurve();
            foreach (var p in parts) pc.Append(p.ToCurve());
            return pc;
        }

        /// <summary>Moves the start of a closed curve to t; the parameters run on past the old end.</summary>
        public virtual bool ChangeClosedCurveSeam(double t)
        {
            var d = Domain;
            if (!IsClosed || t < d.T0 || t > d.T1) return false;
            if (t > d.T0 && t < d.T1) m_pieces = Reseamed(Pieces, t, d);
            return true;
        }

        /// <summary>The pieces from t to the end, then those from the start to t, moved past the end.</summary>
        internal static List<CurvePiece> Reseamed(List<CurvePiece> pieces, double t, Interval d)
        {
            var after = pieces.Where(p => p.Domain.T1 > t).Select(p => p.Sub(Math.Max(t, p.Domain.T0), p.Domain.T1));
            var before = pieces.Where(p => p.Domain.T0 < t).Select(p => p.Sub(p.Domain.T0, Math.Min(t, p.Domain.T1))).ToList();
            return after.Concat(Remap(before, d, new Interval(d.T1, d.T1 + d.Length))).Where(p => p.Domain.Length > 0).ToList();
        }

        public Curve[] Split(double t) => Split(new[] { t });

        /// <summary>The pieces between the (sorted) parameters; a closed curve is cut at them only.</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            var d = Domain;
            var cuts = t.Where(x => x > d.T0 && x < d.T1).Distinct().OrderBy(x => x).ToList();
            if (cuts.Count == 0) return new Curve[0];
            var bounds = new List<double> { d.T0 };
            bounds.AddRange(cuts);
            bounds.Add(d.T1);
            var parts = new List<Curve>();
            for (int i = 0; i + 1 < bounds.Count; i++) parts.Add(Trim(bounds[i], bounds[i + 1]));
            if (IsClosed)
            {
                // The start of a closed curve is no cut: the last and first parts are one.
                var joined = JoinCurves(new[] { parts[parts.Count - 1], parts[0] }, RhinoMath.SqrtEpsilon, true);
                parts[0] = joined[0];
                parts.RemoveAt(parts.Count - 1);
            }
            return parts.ToArray();
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, RhinoMath.DefaultTolerance, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        /// <summary>
        /// Joins curves whose ends meet within tolerance into chains, reversing curves as needed
        /// unless preserveDirection; each chain starts from the first unused input curve.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var left = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = new List<Curve> { left[0] };
                left.RemoveAt(0);
                bool grown = true;
                // A chain that has closed takes nothing more.
                while (grown && !(chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= joinTolerance))
                {
                    grown = false;
                    for (int i = 0; i < left.Count && !grown; i++)
                    {
                        var c = left[i];
                        if (c.IsClosed) continue;
                        var end = chain[chain.Count - 1].PointAtEnd;
                        var start = chain[0].PointAtStart;
                        if (c.PointAtStart.DistanceTo(end) <= joinTolerance) chain.Add(c);
                        else if (c.PointAtEnd.DistanceTo(start) <= joinTolerance) chain.Insert(0, c);
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(end) <= joinTolerance) { c.Reverse(); chain.Add(c); }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(start) <= joinTolerance) { c.Reverse(); chain.Insert(0, c); }
                        else continue;
                        left.RemoveAt(i);
                        grown = true;
                    }
                }
                if (chain.Count == 1) { result.Add(chain[0]); continue; }
                // Polylines and lines join into one polyline.
                if (chain.All(c => c is PolylineCurve || c is LineCurve))
                {
                    result.Add(new PolylineCurve(chain.SelectMany(c => c.Pieces).Select(p => p.Start).Concat(new[] { chain[chain.Count - 1].PointAtEnd })));
                    continue;
                }
                var pc = new PolyCurve();
                foreach (var c in chain) pc.Append(c);
                result.Add(pc);
            }
            return result.ToArray();
        }
    }

    /// <summary>A straight line curve; its domain is [0, length] unless set.</summary>
    [Serializable]
    public class LineCurve : Curve
    {
        public LineCurve(Line line) { m_pieces.Add(new CurvePiece(line, new Interval(0, line.Length))); }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }

        public Line Line => new Line(PointAtStart, PointAtEnd);
    }

    /// <summary>A circular arc or circle curve; its domain is the arc's angle interval unless set.</summary>
    [Serializable]
    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc) { m_pieces.Add(new CurvePiece(arc, arc.AngleDomain)); }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }

        public Arc Arc => Pieces[0].Arc;
        public double Radius => Arc.Radius;
    }

    /// <summary>A polyline curve; vertex i sits at parameter i unless the domain is set.</summary>
    [Serializable]
    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            var pts = points.ToList();
            for (int i = 0; i + 1 < pts.Count; i++) m_pieces.Add(new CurvePiece(new Line(pts[i], pts[i + 1]), new Interval(i, i + 1)));
        }

        public int PointCount => m_pieces.Count == 0 ? 0 : m_pieces.Count + 1;
        public Point3d Point(int index) => index < m_pieces.Count ? m_pieces[index].Start : PointAtEnd;
        public Polyline ToPolyline() { TryGetPolyline(out Polyline pl); return pl; }
    }

    /// <summary>A curve of any lines and arcs, as ToNurbsCurve gives it; no control points here.</summary>
    [Serializable]
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<CurvePiece> pieces) { m_pieces = pieces.ToList(); }
    }

    /// <summary>A chain of segment curves; each segment keeps its part of the domain.</summary>
    [Serializable]
    public class PolyCurve : Curve
    {
        private List<Curve> m_segments = new List<Curve>();

        internal override List<CurvePiece> Pieces => m_segments.SelectMany(s => s.Pieces).ToList();

        public int SegmentCount => m_segments.Count;
        public Curve SegmentCurve(int index) => m_segments[index];

        /// <summary>Adds a copy of the curve, its domain moved to follow the current end.</summary>
        public bool Append(Curve curve)
        {
            var c = curve.DuplicateCurve();
            var d = c.Domain;
            double t0 = m_segments.Count == 0 ? 0 : Domain.T1;
            c.Domain = new Interval(t0, t0 + d.Length);
            m_segments.Add(c);
            return true;
        }

        /// <summary>Replaces nested polycurves by their segments.</summary>
        public bool RemoveNesting()
        {
            bool nested = m_segments.Any(s => s is PolyCurve);
            var flat = new List<Curve>();
            foreach (var s in m_segments)
            {
                if (s is PolyCurve pc) { pc.RemoveNesting(); flat.AddRange(pc.m_segments); }
                else flat.Add(s);
            }
            m_segments = flat;
            return nested;
        }

        public override Interval Domain
        {
            get => new Interval(m_segments[0].Domain.T0, m_segments[m_segments.Count - 1].Domain.T1);
            set
            {
                var from = Domain;
                foreach (var s in m_segments)
                {
                    var d = s.Domain;
                    s.Domain = new Interval(value.ParameterAt(from.NormalizedParameterAt(d.T0)), value.ParameterAt(from.NormalizedParameterAt(d.T1)));
                }
            }
        }

        public override Curve DuplicateCurve()
        {
            var copy = new PolyCurve();
            copy.m_segments = m_segments.Select(s => s.DuplicateCurve()).ToList();
            return copy;
        }

        public override bool Transform(Transform xform) => m_segments.All(s => s.Transform(xform));

        public override bool ChangeClosedCurveSeam(double t)
        {
            var d = Domain;
            if (!IsClosed || t < d.T0 || t > d.T1) return false;
            if (t > d.T0 && t < d.T1) m_segments = Reseamed(Pieces, t, d).Select(p => p.ToCurve()).ToList();
            return true;
        }

        public override bool Reverse()
        {
            m_segments.Reverse();
            foreach (var s in m_segments) s.Reverse();
            return true;
        }
    }
}
