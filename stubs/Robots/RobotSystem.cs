// Stand-in for the Robots library: loading a robot system by name. It knows one robot, the KR210
// R3100 ultra that cyrolor names, with the arm dimensions of cyrolor's own PTP interpolation, and
// throws for any other name, as the library does for a robot missing from its library.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Robots
{
    public static class FileIO
    {
        public const string KnownRobot = "RWTH-KR210-R3100-ultra";

        /// <summary>The robot called name, standing on basePlane.</summary>
        public static RobotSystem LoadRobotSystem(string name, Plane basePlane, bool loadMeshes = true, string libraryFolder = null)
        {
            if (name != KnownRobot)
                throw new ArgumentException($"Robot system \"{name}\" not found in the library.");
            return new RobotSystem(name, basePlane);
        }
    }

    /// <summary>
    /// A six-axis KUKA arm. Joint values are KUKA axis angles in degrees (A1..A6); the flange plane
    /// has its Z axis along the tool direction.
    /// </summary>
    public class RobotSystem
    {
        // Zero pose (A1..A6 = 0, -90, 90, 0, 0, 0): each axis as a point and a direction, turned
        // by the listed sign times the change of its KUKA angle from the zero pose.
        private const double A01Length = 645, A01Offset = 330, A02Length = 1350, A03Length = 1420, A03Offset = 115, A04Length = 240;
        private static readonly double[] Zero = { 0, -90, 90, 0, 0, 0 };
        private static readonly Point3d[] AxisPoints =
        {
            new Point3d(0, 0, 0),
            new Point3d(A01Offset, 0, A01Length),
            new Point3d(A01Offset, 0, A01Length + A02Length),
            new Point3d(A01Offset + A03Length, 0, A01Length + A02Length + A03Offset),
            new Point3d(A01Offset + A03Length, 0, A01Length + A02Length + A03Offset),
            new Point3d(A01Offset + A03Length + A04Length, 0, A01Length + A02Length + A03Offset),
        };
        private static readonly Vector3d[] AxisDirections = { Vector3d.ZAxis, -Vector3d.YAxis, -Vector3d.YAxis, Vector3d.XAxis, -Vector3d.YAxis, Vector3d.XAxis };
        private static readonly Plane FlangeZero = new Plane(AxisPoints[5], -Vector3d.ZAxis, Vector3d.YAxis);
        internal static readonly double[] MinLimits = { -185, -140, -120, -350, -123, -350 };
        internal static readonly double[] MaxLimits = { 185, -5, 168, 350, 123, 350 };

        internal RobotSystem(string name, Plane basePlane) { Name = name; BasePlane = basePlane; }

        public string Name { get; }
        public Plane BasePlane { get; }

        /// <summary>The six numbers of a plane in KRL: X, Y, Z and the A, B, C (Z, Y, X) Euler angles in degrees.</summary>
        public double[] PlaneToNumbers(Plane plane)
        {
            Vector3d x = plane.XAxis, y = plane.YAxis, z = plane.ZAxis;
            double b = Math.Asin(Math.Max(-1, Math.Min(1, -x.Z)));
            double a, c;
            if (Math.Abs(x.Z) < 1 - 1e-12) { a = Math.Atan2(x.Y, x.X); c = Math.Atan2(y.Z, z.Z); }
            else { a = Math.Atan2(-y.X, y.Y); c = 0; }
            return new[] { plane.OriginX, plane.OriginY, plane.OriginZ, a * 180 / Math.PI, b * 180 / Math.PI, c * 180 / Math.PI };
        }

        /// <summary>The world planes of the base, of each axis and of the flange for the given joints.</summary>
        internal Plane[] Planes(double[] joints)
        {
            var toWorld = Transform.PlaneToPlane(Plane.WorldXY, BasePlane);
            var planes = new List<Plane> { BasePlane };
            var xform = toWorld;
            for (int i = 0; i < 6; i++)
            {
                double angle = -(joints[i] - Zero[i]) * Math.PI / 180;
                xform = xform * Transform.Rotation(angle, AxisDirections[i], AxisPoints[i]);
                var axisPlane = new Plane(AxisPoints[i], AxisDirections[i]);
                axisPlane.Transform(xform);
                planes.Add(axisPlane);
            }
            var flange = FlangeZero;
            flange.Transform(xform);
            planes.Add(flange);
            return planes.ToArray();
        }

        /// <summary>
        /// Joints that put the flange on the target, by damped Newton steps from seed; null when
        /// they do not converge (the target is out of reach).
        /// </summary>
        internal double[] Inverse(Plane flangeTarget, double[] seed)
        {
            var q = (double[])seed.Clone();
            for (int iteration = 0; iteration < 200; iteration++)
            {
                var e = Error(flangeTarget, Planes(q).Last(), Vector3d.Zero);
                if (e.Take(3).Sum(v => v * v) < 1e-12 && e.Skip(3).Sum(v => v * v) < 1e-12) return q;
                var j = new double[6, 6];
                for (int k = 0; k < 6; k++)
                {
                    var dq = (double[])q.Clone();
                    dq[k] += 1e-4;
                    var de = Error(flangeTarget, Planes(dq).Last(), 0.001 * new Vector3d(e[3], e[4], e[5]));
                    for (int r = 0; r < 6; r++) j[r, k] = (e[r] - de[r]) / 1e-4;
                }
                var step = Solve(j, e, 1e-6);
                if (step == null) return null;
                double size = Math.Sqrt(step.Sum(v => v * v));
                for (int k = 0; k < 6; k++) q[k] += step[k] * Math.Min(1, 20 / size);
            }
            return null;
        }

        /// <summary>
        /// Position error (mm) and rotation error (rotation vector, scaled to mm at 1 m). Past a
        /// quarter turn the rotation vector is the one of the two ways round nearest to near (radians).
        /// </summary>
        private static double[] Error(Plane target, Plane current, Vector3d near)
        {
            var p = target.Origin - current.Origin;
            // Rotation taking current to target, as a rotation vector.
            var w = 0.5 * (Vector3d.CrossProduct(current.XAxis, target.XAxis) + Vector3d.CrossProduct(current.YAxis, target.YAxis) + Vector3d.CrossProduct(current.ZAxis, target.ZAxis));
            double cos = Math.Max(-1, Math.Min(1, 0.5 * (current.XAxis * target.XAxis + current.YAxis * target.YAxis + current.ZAxis * target.ZAxis - 1)));
            double angle = Math.Acos(cos);
            double sin = w.Length;
            if (cos < 0)
            {
                // Towards a half turn w vanishes: the axis n comes from the symmetric part of the
                // rotation R = sum of target axis times current axis, (R + Rᵀ)/2 - cos I = (1 - cos) n nᵀ,
                // and w gives its sign.
                var t = new[] { target.XAxis, target.YAxis, target.ZAxis };
                var c = new[] { current.XAxis, current.YAxis, current.ZAxis };
                double S(int i, int j) => Enumerable.Range(0, 3).Sum(k => t[k][i] * c[k][j] + t[k][j] * c[k][i]) / 2 - (i == j ? cos : 0);
                int m = Enumerable.Range(0, 3).OrderByDescending(i => S(i, i)).First();
                var axis = new Vector3d(S(0, m), S(1, m), S(2, m));
                axis.Unitize();
                if (axis * w < 0) axis = -axis;
                w = angle * axis;
                // The same rotation the other way round is taken when it is nearer to near, so that
                // the errors of neighbouring postures stay continuous across the half turn.
                var other = (angle - 2 * Math.PI) * axis;
                if ((other - near).Length < (w - near).Length) w = other;
            }
            else if (sin > 1e-12) w = w * (angle / sin);
            return new[] { p.X, p.Y, p.Z, 1000 * w.X, 1000 * w.Y, 1000 * w.Z };
        }

        /// <summary>Solves (JᵀJ + λI) x = Jᵀe by Gaussian elimination; null when singular.</summary>
        private static double[] Solve(double[,] j, double[] e, double lambda)
        {
            var m = new double[6, 7];
            for (int r = 0; r < 6; r++)
            {
                for (int c = 0; c < 6; c++)
                {
                    double sum = 0;
                    for (int k = 0; k < 6; k++) sum += j[k, r] * j[k, c];
                    m[r, c] = sum + (r == c ? lambda : 0);
                }
                double rhs = 0;
                for (int k = 0; k < 6; k++) rhs += j[k, r] * e[k];
                m[r, 6] = rhs;
            }
            for (int c = 0; c < 6; c++)
            {
                int pivot = Enumerable.Range(c, 6 - c).OrderByDescending(r => Math.Abs(m[r, c])).First();
                if (Math.Abs(m[pivot, c]) < 1e-15) return null;
                for (int k = 0; k < 7; k++) { var t = m[c, k]; m[c, k] = m[pivot, k]; m[pivot, k] = t; }
                for (int r = 0; r < 6; r++)
                {
                    if (r == c) continue;
                    double f = m[r, c] / m[c, c];
                    for (int k = c; k < 7; k++) m[r, k] -= f * m[c, k];
                }
            }
            return Enumerable.Range(0, 6).Select(r => m[r, 6] / m[r, r]).ToArray();
        }
    }
}
