// Stand-in for RhinoCommon's Rhino.Geometry.Circle and Arc: plain value math.
using System;

namespace Rhino.Geometry
{
    /// <summary>A circle in a plane, centred on the plane's origin.</summary>
    [Serializable]
    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }

        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }

        public bool IsValid => Plane.IsValid && Radius > 0;
        public Point3d Center { get => Plane.Origin; set { var p = Plane; p.Origin = value; Plane = p; } }
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;

        /// <summary>The point at angle t (radians) from the plane's X axis.</summary>
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));

        public Vector3d TangentAt(double t)
        {
            var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t);
            v.Unitize();
            return v;
        }

        public bool ClosestParameter(Point3d testPoint, out double t)
        {
            Plane.ClosestParameter(testPoint, out double u, out double v);
            t = Math.Atan2(v, u);
            if (t < 0) t += 2 * Math.PI;
            return u != 0 || v != 0;
        }

        public Point3d ClosestPoint(Point3d testPoint) =>
            ClosestParameter(testPoint, out double t) ? PointAt(t) : Point3d.Unset;

        /// <summary>
        /// Gives a curve made of one exact arc piece with no control points, unlike RhinoCommon,
        /// whose circle NURBS form is a rational degree-2 curve with control points and weights.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();

        public bool Transform(Transform xform)
        {
            var p = Plane;
            var probe = xform * (Center + Plane.XAxis * Radius);
            if (!p.Transform(xform)) return false;
            Plane = p;
            Radius = probe.DistanceTo(p.Origin);
            return true;
        }
    }

    /// <summary>A circular arc: a circle and an angle interval (radians, increasing).</summary>
    [Serializable]
    public struct Arc
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }

        public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }

        public Arc(Circle circle, Interval angleIntervalRadians)
        {
            Plane = circle.Plane;
            Radius = circle.Radius;
            AngleDomain = angleIntervalRadians;
        }

        public Arc(Plane plane, double radius, double angleRadians) : this(new Circle(plane, radius), angleRadians) { }

        /// <summary>The arc from startPoint through pointOnInterior to endPoint; invalid when collinear.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint) : this()
        {
            Vector3d a = pointOnInterior - startPoint, b = endPoint - startPoint;
            var n = Vector3d.CrossProduct(a, b);
            double nn = n * n;
            if (!(nn > 1e-20 * (a * a) * (b * b)) || nn == 0) { Radius = 0; Plane = Plane.Unset; return; }
            // Circumcentre of the three points.
            var center = startPoint + (Vector3d.CrossProduct(n, a) * (b * b) + Vector3d.CrossProduct(b, n) * (a * a)) / (2 * nn);
            var x = startPoint - center;
            var plane = new Plane(center, x, Vector3d.CrossProduct(n, x));
            var circle = new Circle(plane, x.Length);
            circle.ClosestParameter(pointOnInterior, out double tm);
            circle.ClosestParameter(endPoint, out double te);
            // n points so that start -> interior -> end runs counter-clockwise, so te > tm.
            Plane = plane;
            Radius = x.Length;
            AngleDomain = new Interval(0, te);
        }

        public bool IsValid => Radius > 0 && Plane.IsValid && AngleDomain.Length > 0 && AngleDomain.Length <= 2 * Math.PI + RhinoMath.ZeroTolerance;
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public double Angle => AngleDomain.Length;
        public double Length => Radius * Angle;
        public Point3d StartPoint => new Circle(Plane, Radius).PointAt(AngleDomain.T0);
        public Point3d EndPoint => new Circle(Plane, Radius).PointAt(AngleDomain.T1);

        public bool Transform(Transform xform)
        {
            var c = new Circle(Plane, Radius);
            if (!c.Transform(xform)) return false;
            Plane = c.Plane;
            Radius = c.Radius;
            return true;
        }
    }
}
