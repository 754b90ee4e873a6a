// Stand-in for RhinoCommon's Rhino.Geometry.Line, Ray3d and Polyline: plain value math.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>A finite line segment From -> To.</summary>
    [Serializable]
    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1)
            : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }

        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;

        public Vector3d UnitTangent
        {
            get { var v = Direction; v.Unitize(); return v; }
        }

        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

        public Point3d PointAt(double t) => From + (To - From) * t;

        public double ClosestParameter(Point3d testPoint)
        {
            var d = Direction;
            double dd = d * d;
            return dd > 0 ? ((testPoint - From) * d) / dd : 0;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) =>
            ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);

        public void Flip() { var f = From; From = To; To = f; }

        public bool Transform(Transform xform)
        {
            From = xform * From;
            To = xform * To;
            return true;
        }

        public override string ToString() => $"{From},{To}";
    }

    /// <summary>An ordered list of points joined by straight segments.</summary>
    [Serializable]
    public class Polyline : List<Point3d>
    {
        /// <summary>
        /// Derives from System List&lt;Point3d&gt;; in RhinoCommon, Polyline derives from
        /// Point3dList.
        /// </summary>
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        /// <summary>
        /// Checks only the point count. RhinoCommon's IsValid also rejects invalid points and
        /// zero-length segments.
        /// </summary>
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);

        public double Length
        {
            get
            {
                double len = 0;
                for (int i = 1; i < Count; i++) len += this[i - 1].DistanceTo(this[i]);
                return len;
            }
        }

        /// <summary>
        /// An out-of-range index throws here through the list indexer, while RhinoCommon returns
        /// Line.Unset.
        /// </summary>
        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
    }

    /// <summary>A half line from Position along Direction.</summary>
    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }

        public Point3d Position { get; }
        public Vector3d Direction { get; }
    }
}
