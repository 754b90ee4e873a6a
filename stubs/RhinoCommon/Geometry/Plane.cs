// Stand-in for RhinoCommon's Rhino.Geometry.Plane: an origin and an orthonormal frame.
using System;

namespace Rhino.Geometry
{
    /// <summary>A plane: origin plus X, Y and Z (normal) axes.</summary>
    [Serializable]
    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        public Vector3d Normal => ZAxis;
        public double OriginX { get => Origin.X; set => Origin = new Point3d(value, Origin.Y, Origin.Z); }
        public double OriginY { get => Origin.Y; set => Origin = new Point3d(Origin.X, value, Origin.Z); }
        public double OriginZ { get => Origin.Z; set => Origin = new Point3d(Origin.X, Origin.Y, value); }

        public Plane(Plane other) : this() { this = other; }

        /// <summary>The X axis is chosen perpendicular to the normal as openNURBS does.</summary>
        public Plane(Point3d origin, Vector3d normal) : this()
        {
            var z = normal;
            if (!z.Unitize()) { this = Unset; return; }
            var x = new Vector3d();
            x.PerpendicularTo(z);
            x.Unitize();
            Origin = origin; XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }

        /// <summary>X is xDirection unitized; Y is yDirection made perpendicular to X.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
        {
            var x = xDirection;
            var y = yDirection - x * ((x * yDirection) / (x * x));
            if (!x.Unitize() || !y.Unitize()) { this = Unset; return; }
            Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
        }

        /// <summary>The plane through origin, with X towards xPoint and Y on the side of yPoint.</summary>
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        /// <summary>
        /// Checks only that the X and Y axes are unit length and perpendicular. RhinoCommon's
        /// IsValid also requires a right-handed orthonormal frame with a unit ZAxis, so a plane
        /// with a zero or skewed ZAxis passes here but not there.
        /// </summary>
        public bool IsValid =>
            Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid &&
            Math.Abs(XAxis.Length - 1) < 1e-6 && Math.Abs(YAxis.Length - 1) < 1e-6 && Math.Abs(XAxis * YAxis) < 1e-6;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            var d = testPoint - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return true;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestParameter(testPoint, out double s, out double t);
            return PointAt(s, t);
        }

        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

        public bool Transform(Transform xform)
        {
            var o = xform * Origin;
            var xp = xform * (Origin + XAxis);
            var yp = xform * (Origin + YAxis);
            var p = new Plane(o, xp - o, yp - o);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }

        /// <summary>Rotates the axes about rotationAxis through the origin.</summary>
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, Origin));

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ ZAxis.GetHashCode();

        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }
}
