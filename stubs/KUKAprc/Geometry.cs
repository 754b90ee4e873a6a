// Stand-in for KUKA|prc's own geometry types (KUKAprcCore.Geometry): plain values, separate from
// Rhino's.
using System.Globalization;

namespace KUKAprcCore.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", X, Y, Z);
    }

    /// <summary>A frame as given: origin and X and Y directions.</summary>
    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; XAxis = xAxis; YAxis = yAxis; }

        public Point3d Origin { get; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }

        public override string ToString() => $"O({Origin}) X({XAxis}) Y({YAxis})";
    }
}
