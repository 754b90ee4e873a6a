// Part of the RhinoCommon stand-in: not a RhinoCommon type. Every stand-in curve is a chain of
// exact pieces, straight lines and circular arcs, each over a part of the curve's domain; the
// Curve members are computed on these pieces.
using System;

namespace Rhino.Geometry
{
    /// <summary>One line or circular arc of a curve, over an interval of the curve's domain.</summary>
    internal sealed class CurvePiece
    {
        public Interval Domain;
        public readonly bool IsArc;
        public readonly Line Line;
        public readonly Arc Arc;

        public CurvePiece(Line line, Interval domain) { Line = line; Domain = domain; }
        public CurvePiece(Arc arc, Interval domain) { Arc = arc; IsArc = true; Domain = domain; }

        /// <summary>0..1 along the piece for the curve parameter t.</summary>
        private double Local(double t) => Domain.Length == 0 ? 0 : (t - Domain.T0) / Domain.Length;

        private double Angle(double s) => Arc.AngleDomain.T0 + s * Arc.Angle;

        public Point3d PointAt(double t)
        {
            double s = Local(t);
            if (!IsArc) return Line.PointAt(s);
            double a = Angle(s);
            return Arc.Plane.PointAt(Arc.Radius * Math.Cos(a), Arc.Radius * Math.Sin(a));
        }

        public Vector3d TangentAt(double t)
        {
            Vector3d v;
            if (!IsArc) v = Line.Direction;
            else
            {
                double a = Angle(Local(t));
                v = Arc.Plane.XAxis * -Math.Sin(a) + Arc.Plane.YAxis * Math.Cos(a);
            }
            v.Unitize();
            return v;
        }

        public Point3d Start => PointAt(Domain.T0);
        public Point3d End => PointAt(Domain.T1);
        public double Length => IsArc ? Arc.Length : Line.Length;

        /// <summary>The curve parameter a given arc length from the piece start.</summary>
        public double ParameterAtLength(double length) =>
            Length == 0 ? Domain.T0 : Domain.ParameterAt(Math.Max(0, Math.Min(1, length / Length)));

        /// <summary>The curve parameter of the point of this piece closest to p.</summary>
        public double ClosestParameter(Point3d p)
        {
            if (!IsArc)
                return Domain.ParameterAt(Math.Max(0, Math.Min(1, Line.ClosestParameter(p))));
            Arc.Plane.ClosestParameter(p, out double u, out double v);
            double a = Math.Atan2(v, u);
            double a0 = Arc.AngleDomain.T0;
            while (a < a0) a += 2 * Math.PI;
            while (a >= a0 + 2 * Math.PI) a -= 2 * Math.PI;
            if (a <= a0 + Arc.Angle) return Domain.ParameterAt((a - a0) / Arc.Angle);
            // Outside the arc: the nearer end.
            return p.DistanceTo(Start) <= p.DistanceTo(End) ? Domain.T0 : Domain.T1;
        }

        public CurvePiece Transformed(Transform xform)
        {
            if (!IsArc) { var l = Line; l.Transform(xform); return new CurvePiece(l, Domain); }
            var a = Arc;
            a.Transform(xform);
            return new CurvePiece(a, Domain);
        }

        /// <summary>The same points run the other way, over newDomain.</summary>
        public CurvePiece Reversed(Interval newDomain)
        {
            if (!IsArc) return new CurvePiece(new Line(Line.To, Line.From), newDomain);
            var end = End;
            var plane = new Plane(Arc.Center, end - Arc.Center, Vector3d.CrossProduct(-Arc.Normal, end - Arc.Center));
            return new CurvePiece(new Arc(new Circle(plane, Arc.Radius), Arc.Angle), newDomain);
        }

        /// <summary>The part between curve parameters t0 &lt; t1, keeping those parameters.</summary>
        public CurvePiece Sub(double t0, double t1)
        {
            if (!IsArc) return new CurvePiece(new Line(PointAt(t0), PointAt(t1)), new Interval(t0, t1));
            var circle = new Circle(Arc.Plane, Arc.Radius);
            return new CurvePiece(new Arc(circle, new Interval(Angle(Local(t0)), Angle(Local(t1)))), new Interval(t0, t1));
        }

        public Curve ToCurve()
        {
            Curve c = IsArc ? (Curve)new ArcCurve(Arc) : new LineCurve(Line);
            c.Domain = Domain;
            return c;
        }

        public BoundingBox GetBoundingBox()
        {
            var box = new BoundingBox(new[] { Start, End });
            if (!IsArc) return box;
            // Each coordinate of an arc point is c + r(cos a x + sin a y): extreme where tan a = y/x.
            for (int k = 0; k < 3; k++)
            {
                double a = Math.Atan2(Arc.Plane.YAxis[k], Arc.Plane.XAxis[k]);
                for (int i = 0; i < 2; i++, a += Math.PI)
                {
                    double rel = a - Arc.AngleDomain.T0;
                    rel -= 2 * Math.PI * Math.Floor(rel / (2 * Math.PI));
                    if (rel <= Arc.Angle) box.Union(Arc.Plane.PointAt(Arc.Radius * Math.Cos(a), Arc.Radius * Math.Sin(a)));
                }
            }
            return box;
        }
    }
}
