// Stand-in for RhinoCommon's Rhino.Geometry.Rectangle3d and Box: plain value math.
using System;

namespace Rhino.Geometry
{
    /// <summary>A rectangle in a plane, spanning the X and Y intervals of that plane.</summary>
    [Serializable]
    public struct Rectangle3d
    {
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }

        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }

        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue), new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue));

        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && X.Length != 0 && Y.Length != 0;
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public double Area => Width * Height;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);

        /// <summary>Corners counter-clockwise from (X.T0, Y.T0).</summary>
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(X.T0, Y.T0);
                case 1: return Plane.PointAt(X.T1, Y.T0);
                case 2: return Plane.PointAt(X.T1, Y.T1);
                case 3: return Plane.PointAt(X.T0, Y.T1);
                default: throw new IndexOutOfRangeException();
            }
        }

        public BoundingBox BoundingBox => new BoundingBox(new[] { Corner(0), Corner(1), Corner(2), Corner(3) });

        public NurbsCurve ToNurbsCurve() => new PolylineCurve(ToPolyline()).ToNurbsCurve();

        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });

        /// <summary>Moves the plane; the intervals keep their sizes under rigid motion.</summary>
        public bool Transform(Transform xform)
        {
            var p = Plane;
            if (!p.Transform(xform)) return false;
            Plane = p;
            return true;
        }
    }

    /// <summary>A box spanning three intervals of a plane.</summary>
    [Serializable]
    public struct Box
    {
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }

        public Box(BoundingBox bbox)
            : this(Plane.WorldXY, new Interval(bbox.Min.X, bbox.Max.X), new Interval(bbox.Min.Y, bbox.Max.Y), new Interval(bbox.Min.Z, bbox.Max.Z)) { }

        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.Length > 0 && Y.Length > 0 && Z.Length > 0;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);

        /// <summary>Corners: bottom four counter-clockwise, then the top four.</summary>
        public Point3d[] GetCorners() => new[]
        {
            Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0),
            Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1),
        };

        public BoundingBox BoundingBox => new BoundingBox(GetCorners());

        public Brep ToBrep() => IsValid ? Brep.FromCorners(GetCorners()) : null;
    }
}
