// Stand-in for RhinoCommon's Rhino.Geometry.Quaternion: A is the scalar part, B, C, D the vector part.
using System;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Quaternion
    {
        public Quaternion(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }

        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double D { get; set; }

        public bool Unitize()
        {
            double len = Math.Sqrt(A * A + B * B + C * C + D * D);
            if (!(len > 0)) return false;
            A /= len; B /= len; C /= len; D /= len;
            return true;
        }

        /// <summary>The rotation as a plane at the world origin: its axes are the rotated world axes.</summary>
        public bool GetRotation(out Plane plane)
        {
            var q = this;
            if (!q.Unitize()) { plane = Plane.Unset; return false; }
            double w = q.A, x = q.B, y = q.C, z = q.D;
            var xAxis = new Vector3d(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
            var yAxis = new Vector3d(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
            plane = new Plane(Point3d.Origin, xAxis, yAxis);
            return true;
        }
    }
}
