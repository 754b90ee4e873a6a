using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace cyrolor.Utilities
{
    /// <summary>
    /// KUKA KR210 crossform arm kinematics.
    /// Standard KSS coordinate convention (convention A):
    ///   A01 = left dimension (X offset, default 330mm)
    ///   A02 = upper arm length (default 1150mm)
    ///   A03 = elbow crossform: down dimension (offset, default 115mm) + lever (Z)
    ///   A04 = wrist length (default 215mm)
    /// </summary>
    public static class KR210Kinematics
    {
        // Default standard KR210 crossform dimensions (mm)
        public const double DefaultA01Length = 645.0;   // area between A1-axis and A2-axis
        /// <summary>
        /// The offsets are negated inside both kinematics routines, so a positive 330 places A2 on
        /// the negative local X.
        /// </summary>
        public const double DefaultA01Offset = 330.0;   // left dimension
        public const double DefaultA02Length = 1150.0;  // upper arm
        public const double DefaultA03Length = 1120.0;  // elbow crossform lever (to A4 axis)
        public const double DefaultA03Offset = 115.0;   // elbow crossform down
        public const double DefaultA04Length = 215.0;   // wrist length

        // Axis limits (degrees) from KUKA KSS
        public static readonly double[] MinLimits = { -185, -140, -120, -350, -123, -350 };
        /// <summary>
        /// Limits are in degrees per axis A1 to A6; AdjustToReference and WithinLimits both read
        /// these arrays with a 1e-4 tolerance.
        /// </summary>
        public static readonly double[] MaxLimits = {  185,   -5,  168,  350,  123,  350 };

        // Default reference posture for choosing among IK solutions
        public static readonly double[] DefaultPosture = { 0, -90, 90, 0, 0, 0 };

        /// <summary>
        /// Forward Kinematics: given 6 axis angles (degrees), return tool plane.
        /// </summary>
        public static Plane ForwardKinematics(
            double a1Deg, double a2Deg, double a3Deg,
            double a4Deg, double a5Deg, double a6Deg,
            double a01length = DefaultA01Length, double a01offset = DefaultA01Offset,
            double a02length = DefaultA02Length, double a03length = DefaultA03Length,
            double a03offset = DefaultA03Offset, double a04length = DefaultA04Length)
        {
            // The IK routine negates the offsets the same way, so forward and inverse results only
            // agree while both keep this sign rule.
            double a01 = -a01offset;
            double a03 = -a03offset;

            double t1 = a1Deg * Math.PI / 180.0;
            double t2 = a2Deg * Math.PI / 180.0;
            double t3 = a3Deg * Math.PI / 180.0;
            double t4 = a4Deg * Math.PI / 180.0;
            double t5 = a5Deg * Math.PI / 180.0;
            double t6 = a6Deg * Math.PI / 180.0;

            var R = Identity3();
            var P = new double[3]; // accumulated position

            // A01: base rotation + left offset
            R = Mul33(Rz(t1), R);
            // Frames compose by right multiplication after the base rotation, so each link vector
            // is expressed in the frame rotated by all axes before it.
            var v1 = MatVec3(R, new double[] { a01, 0, a01length });
            P[0] += v1[0]; P[1] += v1[1]; P[2] += v1[2];

            // A02: upper arm
            var RA2 = Ry(t2);
            R = Mul33(R, RA2);
            var v2 = MatVec3(R, new double[] { 0, 0, a02length });
            P[0] += v2[0]; P[1] += v2[1]; P[2] += v2[2];

            // A03: elbow crossform — X offset + Z lever
            var RA3 = Ry(t3);
            R = Mul33(R, RA3);
            var v3 = MatVec3(R, new double[] { a03, 0, a03length });
            P[0] += v3[0]; P[1] += v3[1]; P[2] += v3[2];

            // A04, A05, A06: wrist (ZYZ Euler)
            var RA4 = Rz(t4);
            R = Mul33(R, RA4);
            var RA5 = Ry(t5);
            R = Mul33(R, RA5);
            var RA6 = Rz(t6);
            R = Mul33(R, RA6);

            // A04 wrist length along the final Z direction
            var v4 = MatVec3(R, new double[] { 0, 0, a04length });
            P[0] += v4[0]; P[1] += v4[1]; P[2] += v4[2];

            // Tool plane: X axis = final Z column, Y axis = final Y column
            var xAxis = new Vector3d(R[0 * 3 + 2], R[1 * 3 + 2], R[2 * 3 + 2]);
            var yAxis = new Vector3d(R[0 * 3 + 1], R[1 * 3 + 1], R[2 * 3 + 1]);

            return new Plane(new Point3d(P[0], P[1], P[2]), xAxis, yAxis);
        }

        /// <summary>
        /// Inverse Kinematics: given a target tool plane, find axis angles (degrees).
        /// Returns list of all valid solutions (within axis limits).
        /// </summary>
        public static List<double[]> InverseKinematics(
            Plane target,
            double a01length = DefaultA01Length, double a01offset = DefaultA01Offset,
            double a02length = DefaultA02Length, double a03length = DefaultA03Length,
            double a03offset = DefaultA03Offset, double a04length = DefaultA04Length)
        {
            double a01 = -a01offset;
            double a03 = -a03offset;
            double a02 = a02length;
            // The elbow offset and lever act as one rigid link of length h; with the defaults,
            // sqrt(115² + 1120²) ≈ 1125.9.
            double h = Math.Sqrt(a03 * a03 + a03length * a03length);

            // Compute wrist center P5 = P06 - a04*xAxis
            var xTarget = target.XAxis;
            xTarget.Unitize();
            var p5 = target.Origin - a04length * xTarget;

            double px = p5.X, py = p5.Y, pz = p5.Z;

            // Build target rotation matrix R06
            var R06 = RFromPlane(target);

            var candidates = new List<double[]>();

            // Two solution branches for q1
            double[] q1Options = { Math.Atan2(py, px), Math.Atan2(py, px) + Math.PI };

            foreach (double sign in q1Options)
            {
                double pr = px * Math.Cos(sign) + py * Math.Sin(sign);
                double s = pr - a01;
                double z = pz - a01length;
                double d = Math.Sqrt(s * s + z * z);

                // Triangle constraint: unreachable target
                if (d > a02 + h + 1e-6) continue;
                if (d < Math.Abs(a02 - h) - 1e-6) continue;

                double gamma = Math.Atan2(z, s);

                // Heron's formula
                double sp = (h + a02 + d) / 2.0;
                // Squared inradius-like term from Heron; a negative value from rounding near the
                // triangle limits is clamped to 0 so Sqrt never returns NaN.
                double area = (sp - h) * (sp - a02) * (sp - d) / sp;
                if (area < 0) area = 0;
                double hArea = Math.Sqrt(area);

                // The angle of the crossform offset, subtracted so q3 refers to the joint axis and
                // not to the straight line through h.
                double phi2b = Math.Atan2(-a03, a03length);

                // Two elbow solutions
                double q2_A = Math.PI / 2 - (2 * Math.Atan2(hArea, sp - h) + gamma);
                double q3_A = Math.PI - 2 * Math.Atan2(hArea, sp - d) + phi2b;

                double q2_B = (Math.PI / 2 - gamma) + 2 * Math.Atan2(hArea, sp - h);
                double q3_B = 2 * Math.Atan2(hArea, sp - d) - Math.PI + phi2b;

                var elbowSols = new[] {
                    (q2: q2_A, q3: q3_A),
                    (q2: q2_B, q3: q3_B)
                };

                foreach (var elbow in elbowSols)
                {
                    var R03 = ComputeR03(sign, elbow.q2, elbow.q3);
                    var R03T = Transpose3(R03);
                    // R36 = R03ᵀ·R06 leaves only the wrist rotation, which works because R03 is
                    // orthonormal.
                    var R36 = Mul33(R03T, R06);

                    // Wrist solutions (ZYZ Euler extraction)
                    SolveWristZYZ(R36,
                        out double q4a, out double q5a, out double q6a,
                        out double q4b, out double q5b, out double q6b);

                    var wristSols = new[] {
                        (q4: q4a, q5: q5a, q6: q6a),
                        (q4: q4b, q5: q5b, q6: q6b)
                    };

                    foreach (var wrist in wristSols)
                    {
                        // Angles are normalized to (-180, 180] before the limit check, so windings
                        // past ±180 are left for AdjustToReference to reach.
                        var sol = new double[] {
                            NormDeg(sign * 180.0 / Math.PI),
                            NormDeg(elbow.q2 * 180.0 / Math.PI),
                            NormDeg(elbow.q3 * 180.0 / Math.PI),
                            NormDeg(wrist.q4 * 180.0 / Math.PI),
                            NormDeg(wrist.q5 * 180.0 / Math.PI),
                            NormDeg(wrist.q6 * 180.0 / Math.PI)
                        };

                        if (WithinLimits(sol))
                            candidates.Add(sol);
                    }
                }
            }

            // Up to 8 solutions (2 base × 2 elbow × 2 wrist); an empty list means unreachable or
            // outside every limit.
            return candidates;
        }

        /// <summary>
        /// Convenience: compute IK and return the nearest solution to a preferred posture.
        /// If multiple solutions exist, picks the one with smallest angular distance to reference.
        /// </summary>
        public static double[] InverseKinematicsNearest(
            Plane target,
            double[] preferred = null,
            double a01length = DefaultA01Length, double a01offset = DefaultA01Offset,
            double a02length = DefaultA02Length, double a03length = DefaultA03Length,
            double a03offset = DefaultA03Offset, double a04length = DefaultA04Length)
        {
            var candidates = InverseKinematics(target,
                a01length, a01offset, a02length, a03length, a03offset, a04length);

            // Returns null when no candidate is reachable, and callers must handle that.
            if (candidates.Count == 0) return null;

            // A null or short preferred array falls back to DefaultPosture.
            var pref = preferred != null && preferred.Length >= 6
                ? preferred
                : DefaultPosture;

            double bestScore = double.MaxValue;
            double[] bestSol = null;

            foreach (var cand in candidates)
            {
                // Adjust each angle by ±360° to be near preferred posture
                var adjusted = AdjustToReference(cand, pref);
                double score = 0;
                for (int i = 0; i < 6; i++)
                {
                    double d = adjusted[i] - pref[i];
                    score += d * d;
                }
                // Strict less-than keeps the first candidate on ties, so candidate order decides
                // between equal scores.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestSol = adjusted;
                }
            }

            return bestSol;
        }

        /// <summary>
        /// Adjust solution by ±360° to be closest to reference.
        /// </summary>
        public static double[] AdjustToReference(double[] sol, double[] reference)
        {
            // Works on a copy, so the input array stays unchanged; a bad reference returns the
            // same array instance.
            if (reference == null || reference.Length < 6) return sol;

            var result = (double[])sol.Clone();

            for (int i = 0; i < 6; i++)
            {
                double bestVal = result[i];
                double bestDiff = Math.Abs(result[i] - reference[i]);

                double plus360 = result[i] + 360;
                // A ±360 shift is allowed only inside the axis range; for example, A4 at -170 with
                // reference 180 becomes 190, which is within 350.
                if (plus360 <= MaxLimits[i] + 1e-4)
                {
                    double diffPlus = Math.Abs(plus360 - reference[i]);
                    if (diffPlus < bestDiff)
                    {
                        bestDiff = diffPlus;
                        bestVal = plus360;
                    }
                }

                double minus360 = result[i] - 360;
                if (minus360 >= MinLimits[i] - 1e-4)
                {
                    double diffMinus = Math.Abs(minus360 - reference[i]);
                    if (diffMinus < bestDiff)
                    {
                        bestDiff = diffMinus;
                        bestVal = minus360;
                    }
                }

                result[i] = bestVal;
            }

            return result;
        }

        // ========================================================================
        // Private helpers
        // ========================================================================

        /// <summary>
        /// Compute R03 from axis 1, 2, 3 rotation matrices given positions q1, q2, q3.
        /// </summary>
        private static double[] ComputeR03(double q1, double q2, double q3)
        {
            var R = Identity3();
            R = Mul33(Rz(q1), R);
            R = Mul33(R, Ry(q2));
            R = Mul33(R, Ry(q3));
            return R;
        }

        /// <summary>
        /// ZYZ Euler angle extraction for wrist orientation.
        /// Returns two solutions (q4, q5, q6) for positive and negative sin(q5).
        /// </summary>
        private static void SolveWristZYZ(double[] R,
            out double q4a, out double q5a, out double q6a,
            out double q4b, out double q5b, out double q6b)
        {
            // Clamping keeps Sqrt and the extraction defined when rounding pushes the cosine
            // slightly beyond ±1.
            double cb = Clamp(R[8], -1.0, 1.0);
            double sb = Math.Sqrt(1 - cb * cb);

            // Case 1: sb > 0
            // Case 2: sb < 0
            double sbP = sb;
            // Flipping sin(q5) gives the wrist-flip twin, which ends in the same orientation with
            // q4 and q6 turned by 180°.
            double sbN = -sb;

            // q5a / q5b: atan2(sb, cb) and atan2(-sb, cb)
            q5a = Math.Atan2(sbP, cb);
            q5b = Math.Atan2(sbN, cb);

            // Solution from sb > 0
            if (Math.Abs(sbP) > 1e-7)
            {
                q4a = Math.Atan2(R[1 * 3 + 2] / sbP, R[0 * 3 + 2] / sbP);
                q6a = Math.Atan2(R[2 * 3 + 1] / sbP, -R[2 * 3 + 0] / sbP);
            }
            else
            {
                // At sin(q5) ≈ 0, axes 4 and 6 line up and only their sum is fixed, so q6 is set
                // to 0 and q4 takes the whole rotation.
                q4a = Math.Atan2(R[1 * 3 + 0], R[0 * 3 + 0]);
                q6a = 0.0;
            }

            // Solution from sb < 0
            if (Math.Abs(sbN) > 1e-7)
            {
                q4b = Math.Atan2(R[1 * 3 + 2] / sbN, R[0 * 3 + 2] / sbN);
                q6b = Math.Atan2(R[2 * 3 + 1] / sbN, -R[2 * 3 + 0] / sbN);
            }
            else
            {
                q4b = Math.Atan2(R[1 * 3 + 0], R[0 * 3 + 0]);
                q6b = 0.0;
            }
        }

        /// <summary>
        /// Convert Rhino Plane to a rotation matrix whose columns are
        /// -Z_plane, Y_plane and X_plane.
        /// </summary>
        private static double[] RFromPlane(Plane plane)
        {
            // The columns must match the tool frame produced by ForwardKinematics, whose X axis is
            // the final Z column.
            var zKuka = -plane.ZAxis;
            var yKuka = plane.YAxis;
            var xKuka = plane.XAxis;
            return new double[]
            {
                zKuka.X, yKuka.X, xKuka.X,
                zKuka.Y, yKuka.Y, xKuka.Y,
                zKuka.Z, yKuka.Z, xKuka.Z
            };
        }

        // ========================================================================
        // 3x3 matrix helpers (row-major [row0, row1, row2])
        // ========================================================================

        private static double[] Identity3()
        {
            return new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        }

        private static double[] Rz(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new double[] { c, -s, 0, s, c, 0, 0, 0, 1 };
        }

        private static double[] Ry(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new double[] { c, 0, s, 0, 1, 0, -s, 0, c };
        }

        private static double[] Mul33(double[] A, double[] B)
        {
            var R = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++)
                        R[i * 3 + j] += A[i * 3 + k] * B[k * 3 + j];
            return R;
        }

        private static double[] Transpose3(double[] A)
        {
            return new double[] { A[0], A[3], A[6], A[1], A[4], A[7], A[2], A[5], A[8] };
        }

        private static double[] MatVec3(double[] M, double[] v)
        {
            return new double[]
            {
                M[0] * v[0] + M[1] * v[1] + M[2] * v[2],
                M[3] * v[0] + M[4] * v[1] + M[5] * v[2],
                M[6] * v[0] + M[7] * v[1] + M[8] * v[2]
            };
        }

        private static double NormDeg(double a)
        {
            // C# % keeps the sign of the dividend; for example, -190 % 360 = -190, which then
            // becomes 170.
            a = a % 360;
            if (a > 180) a -= 360;
            if (a < -180) a += 360;
            return a;
        }

        private static double AngleDiff(double a, double b)
        {
            double d = (a - b) % 360;
            if (d > 180) d -= 360;
            if (d < -180) d += 360;
            return d;
        }

        private static bool WithinLimits(double[] sol)
        {
            for (int i = 0; i < 6; i++)
            {
                if (sol[i] < MinLimits[i] - 1e-4 || sol[i] > MaxLimits[i] + 1e-4)
                    return false;
            }
            return true;
        }

        private static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
