// Stand-in for RhinoCommon's Rhino.Geometry.Transform: a 4x4 matrix acting on column vectors.
using System;

namespace Rhino.Geometry
{
    /// <summary>A 4x4 affine transformation matrix.</summary>
    [Serializable]
    public struct Transform
    {
        public double M00, M01, M02, M03;
        public double M10, M11, M12, M13;
        public double M20, M21, M22, M23;
        public double M30, M31, M32, M33;

        public Transform(double diagonalValue) : this()
        {
            M00 = M11 = M22 = diagonalValue;
            M33 = 1.0;
        }

        public static Transform Identity => new Transform(1.0);

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        /// <summary>Uniform scale about anchor.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = new Transform(scaleFactor);
            t.M03 = anchor.X * (1 - scaleFactor);
            t.M13 = anchor.Y * (1 - scaleFactor);
            t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        /// <summary>Rotation by angleRadians about an axis through center (right-hand rule).</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), C = 1 - c;
            var t = Identity;
            t.M00 = c + a.X * a.X * C; t.M01 = a.X * a.Y * C - a.Z * s; t.M02 = a.X * a.Z * C + a.Y * s;
            t.M10 = a.Y * a.X * C + a.Z * s; t.M11 = c + a.Y * a.Y * C; t.M12 = a.Y * a.Z * C - a.X * s;
            t.M20 = a.Z * a.X * C - a.Y * s; t.M21 = a.Z * a.Y * C + a.X * s; t.M22 = c + a.Z * a.Z * C;
            var moved = t * rotationCenter;
            t.M03 = rotationCenter.X - moved.X;
            t.M13 = rotationCenter.Y - moved.Y;
            t.M23 = rotationCenter.Z - moved.Z;
            return t;
        }

        /// <summary>Maps plane0 onto plane1: a point with coordinates (u,v,w) in plane0 gets the same in plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            // toWorld1 * fromPlane0: rows of plane0's axes take world to plane0 coordinates.
            var t = Identity;
            Vector3d x0 = plane0.XAxis, y0 = plane0.YAxis, z0 = plane0.ZAxis;
            Vector3d x1 = plane1.XAxis, y1 = plane1.YAxis, z1 = plane1.ZAxis;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    t[r, c] = x1[r] * x0[c] + y1[r] * y0[c] + z1[r] * z0[c];
            var o = t * plane0.Origin;
            t.M03 = plane1.Origin.X - o.X;
            t.M13 = plane1.Origin.Y - o.Y;
            t.M23 = plane1.Origin.Z - o.Z;
            return t;
        }

        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return r;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d(
                (m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }

        public static Vector3d operator *(Transform m, Vector3d v)
        {
            v.Transform(m);
            return v;
        }
    }
}
