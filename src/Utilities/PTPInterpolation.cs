/*
 * Builds point-to-point moves for a six-axis arm. Interpolate solves analytic inverse kinematics
 * for the start and end planes, blends the joint values linearly, and turns each blend back into a
 * plane with Fk. Ik lists up to eight shoulder/elbow/wrist solutions. IkByStatus narrows them to
 * one using a three-character status, and GetStatusFromAxis derives such a status from a solved
 * posture so the end pose is solved in the start pose's branch. AdjustToReference shifts A1, A4
 * and A6 by whole turns toward a reference so blends take the shorter way round. Joint values are
 * degrees and lengths are millimetres.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace cyrolor.Utilities
{
    /// <summary>
    /// PTP 보간 — 해석적 IK로 start/end 관절값을 구하고 관절 공간에서 보간
    /// 
    /// 사용법:
    ///   PTPInterpolation.Interpolate(startPlane, endPlane, 10.0)
    /// </summary>
    public static class PTPInterpolation
    {
        // Default home posture (TALVIDOR)
        public static readonly double[] HomePosture = { 0, -90, 90, 0, 0, 0 };

        // Default geometry (mm)
        public const double DefaultA01Length = 645;
        /// <summary>
        /// Fk and Ik negate both offsets and then subtract them. With these defaults the A2 axis
        /// therefore sits at x = 330, z = 645, and all-zero rotations put the flange centre at
        /// (1990, 0, 2110).
        /// </summary>
        public const double DefaultA01Offset = 330;
        public const double DefaultA02Length = 1350;
        public const double DefaultA03Length = 1420;
        public const double DefaultA03Offset = 115;
        public const double DefaultA04Length = 240;
        public const double DefaultLinInterpolationRes = 10.0;

        // Default joint limits (TALVIDOR)
        public static readonly double[] MinLimits = { -185, -140, -120, -350, -123, -350 };
        /// <summary>
        /// Paired index by index with MinLimits (A1 to A6, degrees); WithinLimits compares each
        /// joint against both with a small tolerance.
        /// </summary>
        public static readonly double[] MaxLimits = { 185, -5, 168, 350, 123, 350 };

        // ── IK Constants ──
        private static readonly int[] RotaryAxes = { 0, 3, 5 };

        /// <summary>
        /// 소프트웨어 PTP 보간 생성.
        /// IK 버튼과 동일한 방식으로 start/end의 관절값을 찾고,
        /// 그 사이를 관절 공간에서 선형 보간 후 FK로 다시 TCP 계산.
        /// 
        /// 사용법:
        ///   List<Plane> poses = PTPInterpolation.Interpolate(startPlane, endPlane, 10.0);
        ///   foreach (var pose in poses) { ... }
        /// </summary>
        public static List<Plane> Interpolate(
            Plane start,
            Plane end,
            double lininterpolationres = DefaultLinInterpolationRes,
            int fixedSteps = 0,
            double[] preferredStart = null,
            string initialStatus = "010",
            double a01length = DefaultA01Length,
            double a01offset = DefaultA01Offset,
            double a02length = DefaultA02Length,
            double a03length = DefaultA03Length,
            double a03offset = DefaultA03Offset,
            double a04length = DefaultA04Length)
        {
            // TalvidorToKp is currently an identity, so the planes reach the IK as given.
            var startKp = TalvidorToKp(start);
            var endKp = TalvidorToKp(end);

            // IK from Start (initialStatus)
            var startSol = IkByStatus(startKp, initialStatus, a01length, a01offset, a02length, a03length, a03offset, a04length);
            // Either IK failure makes the whole call return null rather than an empty list, so
            // callers must check for null before iterating.
            if (startSol == null) return null; // Start IK Failed

            // Align start to PreferredStart
            if (preferredStart != null && preferredStart.Length >= 6)
                startSol = AdjustToReference(startSol, preferredStart);

            // Wrist center 계산 (KP / IK convention)
            var wristCenter = startKp.Origin - a04length * startKp.ZAxis;
            // The end is solved with the status read from the start joints and the start wrist
            // centre, not with initialStatus. The end IK is therefore asked for the shoulder,
            // elbow and wrist branch that the status assigns to the start posture.
            string endStatus = GetStatusFromAxis(startSol, wristCenter, a03offset, a03length);

            // IK from End
            var endSol = IkByStatus(endKp, endStatus, a01length, a01offset, a02length, a03length, a03offset, a04length);
            if (endSol == null) return null; // End IK Failed

            // Align end to start
            endSol = AdjustToReference(endSol, startSol);

            // Create joint-space interpolation
            int numIntermediateSteps;
            // A positive fixedSteps wins; zero or negative falls back to the distance-based count.
            if (fixedSteps > 0)
            {
                numIntermediateSteps = fixedSteps;
            }
            else
            {
                // Despite its name, jointSpan is the straight-line distance in mm between the
                // plane origins. A pure reorientation with equal origins therefore yields no
                // intermediate poses, and only start and end are returned.
                double jointSpan = start.Origin.DistanceTo(end.Origin);
                // Example: origins 1000 mm apart at resolution 10 give 100 intermediate steps and
                // 102 poses. Resolutions at or below 0.001 are clamped to 0.001 so the division
                // never uses zero or a negative value.
                numIntermediateSteps = Math.Max(0, (int)Math.Round(jointSpan / Math.Max(0.001, lininterpolationres)));
            }

            // Capacity covers the start plane, every intermediate pose and the end plane.
            var poses = new List<Plane>(numIntermediateSteps + 2);
            // The caller's own start and end planes bracket the list, so the endpoints match the
            // input exactly rather than being recomputed by Fk.
            poses.Add(start);

            for (int i = 0; i < numIntermediateSteps; i++)
            {
                // t stays strictly inside (0, 1) because 0 and 1 are the start and end planes
                // added outside the loop. With 4 intermediate steps it takes 0.2, 0.4, 0.6 and
                // 0.8.
                double t = (i + 1.0) / (numIntermediateSteps + 1.0);
                var interp = new double[6];
                for (int j = 0; j < 6; j++)
                    interp[j] = startSol[j] + (endSol[j] - startSol[j]) * t;

                // Each blended posture is turned back into a plane by Fk with no convention
                // conversion, matching the identity TalvidorToKp used on the endpoints.
                poses.Add(Fk(interp[0], interp[1], interp[2], interp[3], interp[4], interp[5],
                    a01length, a01offset, a02length, a03length, a03offset, a04length));
            }

            poses.Add(end);
            return poses;
        }

        /// <summary>
        /// TALVIDOR convention에서 KP IK convention으로 변환 (IK 호출용 전단계)
        /// 현재는 Talvidor/KP 동일 convention이므로 identity.
        /// </summary>
        public static Plane TalvidorToKp(Plane e) => e;

        /// <summary>
        /// KP IK convention에서 TALVIDOR convention으로 변환 (IK 결과 → 렌더링용)
        /// 새 X축 = 원래 Z축, Y축 유지.
        /// </summary>
        public static Plane KpToTalvidor(Plane k) => new Plane(k.Origin, k.ZAxis, k.YAxis);

        // ═══════════════════════════════════════════════════
        // FK
        // ═══════════════════════════════════════════════════

        public static Plane Fk(
            double a1, double a2, double a3, double a4, double a5, double a6,
            double a01l, double a01o, double a02l, double a03l, double a03o, double a04l)
        {
            // After this flip the -a01o and -a03o terms below add the offsets. With default
            // geometry this places the A2 axis 330 mm out along x and the forearm end 115 mm above
            // the top of the upper arm.
            a01o *= -1; a03o *= -1;
            // Degrees become radians with this arm's sign and zero shifts. The home posture (0,
            // -90, 90, 0, 0, 0) maps to all-zero rotations, which is the pose built below with the
            // upper arm vertical and the forearm horizontal.
            var A = -a1 * Math.PI / 180.0;
            var B = -(a2 + 90) * Math.PI / 180.0;
            var C = -(a3 - 90) * Math.PI / 180.0;
            var D = a4 * Math.PI / 180.0;
            var E = -a5 * Math.PI / 180.0;
            var F = -a6 * Math.PI / 180.0;

            // Each line's From is a point on a joint axis and To minus From is its direction. In
            // the zero pose A1 is vertical, A2, A3 and A5 point along -Y, and A4 and A6 point
            // along +X.
            Line[] joints = new Line[6];
            joints[0] = new Line(new Point3d(0, 0, 0), new Point3d(0, 0, a01l));
            joints[1] = new Line(new Point3d(-a01o, 0, a01l), new Point3d(-a01o, -1, a01l));
            joints[2] = new Line(new Point3d(-a01o, 0, a01l + a02l), new Point3d(-a01o, -1, a01l + a02l));
            joints[3] = new Line(new Point3d(-a01o + a03l, 0, a01l + a02l - a03o), new Point3d(-a01o + a03l + a04l, 0, a01l + a02l - a03o));
            joints[4] = new Line(new Point3d(-a01o + a03l, 0, a01l + a02l - a03o), new Point3d(-a01o + a03l, -1, a01l + a02l - a03o));
            joints[5] = new Line(new Point3d(-a01o + a03l + a04l, 0, a01l + a02l - a03o), new Point3d(-a01o + a03l + a04l + 1, 0, a01l + a02l - a03o));

            // The flange origin is the outer end of the A4/A6 line. The first vector becomes the
            // plane's X axis (straight down) and the Z axis comes out as +X, pointing out of the
            // flange; Ik steps back along this axis to find the wrist centre.
            Point3d center = new Point3d(-a01o + a03l + a04l, 0, a01l + a02l - a03o);
            Vector3d initZ = new Vector3d(0, 0, -1);
            Vector3d initX = new Vector3d(0, 1, 0);
            Plane tcp = new Plane(center, initZ, initX);

            // Rotations must run from base to tip. Each one also moves every later axis and the
            // flange plane, so later joints turn about axes already carried along by earlier ones.
            // A4 turns about the reversed X direction, which equals turning by -a4 about +X, the
            // same sign flip the other joints get.
            ApplyRot(A, ref joints, 0, ref tcp, false);
            ApplyRot(B, ref joints, 1, ref tcp, false);
            ApplyRot(C, ref joints, 2, ref tcp, false);
            ApplyRot(D, ref joints, 3, ref tcp, true);
            ApplyRot(E, ref joints, 4, ref tcp, false);
            ApplyRot(F, ref joints, 5, ref tcp, false);

            return tcp;
        }

        /// <summary>
        /// Rotates every joint line after idx, and the flange plane, about joint idx's axis line;
        /// joints up to idx stay put. Changes reach the caller through the array and the ref plane.
        /// </summary>
        private static void ApplyRot(double angle, ref Line[] joints, int idx, ref Plane tcp, bool reverseAxis)
        {
            var axis = joints[idx].To - joints[idx].From;
            if (reverseAxis) axis = -axis;
            var xf = Transform.Rotation(angle, axis, joints[idx].From);
            for (int i = idx + 1; i < 6; i++)
            {
                // Line is a struct, so each element is copied, transformed and written back;
                // transforming the copy alone would leave the array unchanged.
                var line = joints[i];
                line.Transform(xf);
                joints[i] = line;
            }
            tcp.Transform(xf);
        }

        // ═══════════════════════════════════════════════════
        // 해석적 IK 솔버 (Shoulder/Elbow/Wrist 분기)
        // ═══════════════════════════════════════════════════

        /// <summary>
        /// 해석적 IK (Inverse Kinematics) solver, KP convention 버전
        /// input: KP convention target plane
        /// output: 분기별 A1-A6 joint 각도 (deg) 목록
        /// 
        /// TALVIDOR 변환은 포함하지 않음 (TalvidorToKp/KpToTalvidor로 분리)
        /// </summary>
        public static List<double[]> Ik(
            Plane targetKp, double a01l, double a01o, double a02l, double a03l, double a03o,
            double a04l, int wristBranch = -1, int filterSh = -1, int filterEl = -1)
        {
            // Negated offsets, which are -330 and -115 with defaults. They shift the horizontal
            // reach and tilt the forearm.
            double wA = -a01o;
            double wB = -a03o;

            // The wrist centre is the flange origin stepped back along the target's Z axis by the
            // A4-to-flange length. For the home flange (1990, 0, 2110) with Z = +X this gives
            // (1750, 0, 2110).
            var wristCenter = targetKp.Origin - a04l * targetKp.ZAxis;

            // The columns of rs are the target's X, Y and Z axes, i.e. its rotation matrix in base
            // coordinates.
            double[,] rs = new double[3, 3] {
            { targetKp.XAxis.X, targetKp.YAxis.X, targetKp.ZAxis.X },
            { targetKp.XAxis.Y, targetKp.YAxis.Y, targetKp.ZAxis.Y },
            { targetKp.XAxis.Z, targetKp.YAxis.Z, targetKp.ZAxis.Z }
        };

            // R0T = R06 * R6T (Y축 90도 회전)
            double[,] RotY90 = new double[,] {
            { 0, 0, -1 },
            { 0, 1, 0 },
            { 1, 0, 0 }
        };
            // Multiplying by RotY90 reorders the columns to Z, Y, -X. For the home flange (X down,
            // Y = +Y, Z = +X) R0T is the identity, so zero wrist angles correspond to Fk's zero
            // pose.
            double[,] R0T = MatMul(rs, RotY90);

            // 상부 평면 길이 및 각도 (arm1=a02, arm2)
            double arm1 = a02l;
            // S is the straight elbow-to-wrist-centre distance including the forearm offset, and
            // arm2Angle is its tilt from the forearm line. With defaults S = sqrt(115² + 1420²) ≈
            // 1424.65 and arm2Angle ≈ 4.63°.
            double S = Math.Sqrt(wB * wB + a03l * a03l);
            double arm2Angle = Math.Atan2(-wB, a03l);

            // These give the wrist centre's horizontal radius from the A1 axis and its height
            // above the A2 axis.
            double r_horiz = Math.Sqrt(wristCenter.X * wristCenter.X + wristCenter.Y * wristCenter.Y);
            double r_vert = wristCenter.Z - a01l;

            List<double[]> solutions = new List<double[]>();

            // The loops produce up to 2 × 2 × 2 = 8 solutions, ordered by shoulder, then elbow,
            // then wrist A before B. Each filter drops whole branches.
            for (int shoulder = 0; shoulder < 2; shoulder++)
            {
                if (filterSh != -1 && shoulder != filterSh) continue;

                double theta1, d;
                if (shoulder == 0)
                {
                    // Shoulder 0 faces the wrist centre, so with wA = -330 the reach shrinks by
                    // 330. Shoulder 1 turns A1 half a turn and reaches backwards, so the offset is
                    // added to the reach instead.
                    theta1 = Math.Atan2(wristCenter.Y, wristCenter.X);
                    d = r_horiz + wA;
                }
                else
                {
                    theta1 = Math.Atan2(wristCenter.Y, wristCenter.X) + Math.PI;
                    d = r_horiz - wA;
                }

                // L is the distance from A2 to the wrist centre in the arm plane. Branches where
                // arm1, S and L cannot form a triangle are skipped. Home example: d = 1420, r_vert
                // = 1465, L ≈ 2040.3, which lies inside [74.65, 2774.65].
                double L = Math.Sqrt(d * d + r_vert * r_vert);
                if (L > arm1 + S + 1e-6 || L < Math.Abs(arm1 - S) - 1e-6) continue;

                // These are half-angle formulas built on the semi-perimeter s, where num is the
                // squared inradius. elbowAlpha is the angle at A2 between arm1 and L, and
                // elbowBeta is the angle at the elbow between arm1 and S. Home example: phi ≈
                // 45.9°, elbowAlpha ≈ 44.1°, elbowBeta ≈ 94.6°.
                double phi = Math.Atan2(r_vert, d);
                double s = (arm1 + S + L) / 2.0;
                double num = (s - arm1) * (s - S) * (s - L) / s;
                // Rounding at a fully stretched or fully folded arm can make num slightly
                // negative; clamping gives zero angles instead of NaN.
                if (num < 0) num = 0;
                double sqrtNum = Math.Sqrt(num);

                double elbowAlpha = 2.0 * Math.Atan2(sqrtNum, s - S);
                double elbowBeta = 2.0 * Math.Atan2(sqrtNum, s - L);

                for (int elbow = 0; elbow < 2; elbow++)
                {
                    if (filterEl != -1 && elbow != filterEl) continue;

                    // Elbow 1 mirrors the triangle across the line from A2 to the wrist centre.
                    double a = (elbow == 0) ? elbowAlpha : -elbowAlpha;
                    double b = (elbow == 0) ? elbowBeta : -elbowBeta;

                    double theta2, theta3;
                    if (shoulder == 0)
                    {
                        // Home check: theta2 = 44.1° + 45.9° - 90° = 0 and theta3 = 94.6° - 4.6° -
                        // 90° = 0. The sign conversion below turns these into A2 = -90 and A3 =
                        // 90.
                        theta2 = a + phi - (Math.PI / 2.0);
                        theta3 = (b - arm2Angle) - (Math.PI / 2.0);
                    }
                    else
                    {
                        theta2 = (Math.PI / 2.0) - (a + phi);
                        theta3 = (3.0 * Math.PI / 2.0) - b - arm2Angle;
                    }

                    // R03 is the forearm's orientation. R36, which is R03 transposed times R0T, is
                    // the rotation the three wrist joints must still supply.
                    double[,] R03 = ComputeR03(theta1, theta2, theta3);
                    double[,] R36 = MatTransposeMul(R03, R0T);

                    SolveWristXYX(R36, out double t4a, out double t5a, out double t6a, out double t4b, out double t5b, out double t6b);

                    // wristBranch -1 keeps both wrist solutions, 0 keeps only A and 1 keeps only
                    // B. Any other value keeps none, so Ik returns an empty list.
                    List<Tuple<double, double, double>> wrists = new List<Tuple<double, double, double>>(2);
                    if (wristBranch == 0 || wristBranch == -1) wrists.Add(Tuple.Create(t4a, t5a, t6a));
                    if (wristBranch == 1 || wristBranch == -1) wrists.Add(Tuple.Create(t4b, t5b, t6b));

                    foreach (var w in wrists)
                    {
                        double th4 = w.Item1, th5 = w.Item2, th6 = w.Item3;
                        double[] sol = new double[6];
                        // KUKA joint signs: A1,A2,A3,A5,A6 negated, A4 kept
                        sol[0] = -theta1 * 180.0 / Math.PI;
                        // The -90 and +90 undo the zero shifts Fk applies to A2 and A3.
                        sol[1] = -theta2 * 180.0 / Math.PI - 90.0;
                        sol[2] = -theta3 * 180.0 / Math.PI + 90.0;
                        sol[3] = th4 * 180.0 / Math.PI;
                        sol[4] = -th5 * 180.0 / Math.PI;
                        sol[5] = -th6 * 180.0 / Math.PI;

                        // Results are wrapped into [-180, 180]; extra turns are added later by
                        // AdjustToReference when a reference is given.
                        for (int i = 0; i < 6; i++) sol[i] = NormalizeAngle(sol[i]);
                        solutions.Add(sol);
                    }
                }
            }

            return solutions;
        }

        /// <summary>
        /// 주어진 reference posture와 가장 가까운 IK solution 반환.
        /// 각 솔루션도 reference 각도에 맞게 360도 정리하여 가장 가까운 표현으로 선택.
        /// </summary>
        public static double[] IkNearest(
            Plane targetKp, double[] preferred,
            double a01l, double a01o, double a02l, double a03l, double a03o, double a04l,
            int wristBranch = -1)
        {
            var solutions = Ik(targetKp, a01l, a01o, a02l, a03l, a03o, a04l, wristBranch);
            // Returns null when the target is unreachable in every branch.
            if (solutions.Count == 0) return null;

            double[] best = null;
            double bestDist = double.MaxValue;

            // Each candidate is first shifted by whole turns toward preferred and then scored by
            // the sum of squared joint differences; on a tie the first candidate is kept.
            // preferred must hold at least six values for the scoring loop.
            foreach (var sol in solutions)
            {
                var adjusted = AdjustToReference(sol, preferred);
                double dist = 0;
                for (int i = 0; i < 6; i++) { double d = adjusted[i] - preferred[i]; dist += d * d; }
                if (dist < bestDist) { bestDist = dist; best = adjusted; }
            }
            return best;
        }

        public static double[] IkByStatus(
            Plane targetKp, string statusBit, double a01l, double a01o, double a02l,
            double a03l, double a03o, double a04l)
        {
            // Status 문자열: [0]=sen, [1]=elb, [2]=wri (각 '0' 또는 '1')
            if (statusBit == null || statusBit.Length < 3) return null;

            // Subtracting '0' maps '0' and '1' to 0 and 1. Any other character gives a negative
            // value or one with a higher bit set, which the check below rejects. Only '0' and '1'
            // are therefore accepted, and characters past the third are ignored.
            int sen = statusBit[0] - '0';
            int elb = statusBit[1] - '0';
            int wri = statusBit[2] - '0';

            if ((sen | elb | wri) > 1 || (sen | elb | wri) < 0) return null;

            // Status bit → Ik() 분기 필터
            int fSh = (elb == 1) ? 0 : 1;
            int fEl = (wri == 0) ? 0 : 1;
            int wb = (sen == 0) ? 1 : 0;  // bit 0 → wristBranch 1, bit 1 → wristBranch 0

            // With all three filters set, at most one solution survives. sols[0] is that solution,
            // or null is returned when that branch cannot reach the target.
            var sols = Ik(targetKp, a01l, a01o, a02l, a03l, a03o, a04l,
                                            wristBranch: wb, filterSh: fSh, filterEl: fEl);
            return sols.Count > 0 ? sols[0] : null;
        }

        /// <summary>
        /// 관절값과 wrist center로부터 3자리 Status 문자열 생성, IkByStatus가 읽는 순서로.
        /// [0]: A4/A5 조건에 따른 bit (A5 &gt;= 0 이면 1)
        /// [1]: wrist center가 A1 방향 앞에 있으면 1
        /// [2]: elbow 분기: A3가 a03offset/a03length 기준각보다 작으면 앞에서는 1, 뒤에서는 0
        /// </summary>
        public static string GetStatusFromAxis(double[] joints, Point3d wristCenter, double a03offset = DefaultA03Offset, double a03length = DefaultA03Length)
        {
            // The output order is elb, sen, sh: the wrist, shoulder and elbow bits at the places
            // where IkByStatus reads them back, so the same branch is solved again.
            double a1 = -joints[0] * Math.PI / 180.0;
            // This is the wrist centre's projection on A1's heading. a1 undoes the sign Ik puts on
            // A1, so (cos a1, sin a1) points where shoulder 0 faces, and a wrist centre in front
            // gives 1.
            int sen = wristCenter.X * Math.Cos(a1) + wristCenter.Y * Math.Sin(a1) >= 0 ? 1 : 0;  // 1=front of A1
            double a4 = joints[3];
            // && binds tighter than ||, so the bit is 1 when A5 ≥ 0 with A4 below 180, or when A4
            // is below -180 whatever A5 is. Wrist solution A has A5 = +alpha ≥ 0, so within Ik's
            // range this bit is 1 for A, and IkByStatus maps '1' back to wristBranch 0.
            int elb = (joints[4] >= 0 && a4 < 180 || a4 < -180) ? 1 : 0;
            // The threshold comes from the forearm offset. It is the A3 angle at which the offset
            // link lines up; behind A1 the elbow branches swap sides of it.
            double a3Threshold = Math.Atan(a03offset / a03length) * 180.0 / Math.PI;  // singularity threshold
            // With defaults the threshold is atan(115/1420) ≈ 4.63°. Home example: the wrist is in
            // front (sen = 1) and A3 = 90 is not below the threshold, so sh = 0 and IkByStatus
            // asks for elbow 0 again.
            int sh = (joints[2] < a3Threshold) == (sen == 1) ? 1 : 0;

            return elb.ToString() + sen.ToString() + sh.ToString();
        }

        // ═══════════════════════════════════════════════════
        // INTERNAL HELPER FUNCTIONS for Ik
        // ═══════════════════════════════════════════════════

        private static double[,] ComputeR03(double r1, double r2, double r3)
        {
            // Returns Rz(r1)·Ry(-(r2 + r3)). A2 and A3 turn about parallel axes, so only their sum
            // sets the forearm's orientation.
            double cos1 = Math.Cos(r1), sin1 = Math.Sin(r1);
            double neg_a = -(r2 + r3);
            double cos_a = Math.Cos(neg_a), sin_a = Math.Sin(neg_a);
            return new double[,] {
                { cos1 * cos_a, -sin1, cos1 * sin_a },
                { sin1 * cos_a, cos1, sin1 * sin_a },
                { -sin_a, 0, cos_a }
            };
        }

        /// <summary>
        /// Splits R into X-Y-X rotations: R[0,0] is the cosine of the middle angle, and the outer
        /// angles come from the rest of the first column and the first row.
        /// </summary>
        private static void SolveWristXYX(double[,] R, out double r4_a, out double r5_a, out double r6_a, out double r4_b, out double r5_b, out double r6_b)
        {
            // The value is clamped because rounding can push R[0,0] just past ±1, where Acos
            // returns NaN.
            double val = R[0, 0];
            if (val > 1.0) val = 1.0;
            if (val < -1.0) val = -1.0;
            double alpha = Math.Acos(val);
            double s_a = Math.Sin(alpha);

            double r4, r6;
            // When sin(alpha) is near zero, A4 and A6 turn about the same line and only their
            // combination is defined. r6 is then fixed at 0 and r4 carries the whole rotation.
            if (Math.Abs(s_a) > 1e-7)
            {
                r4 = Math.Atan2(R[1, 0] / s_a, -R[2, 0] / s_a);
                r6 = Math.Atan2(R[0, 1] / s_a, R[0, 2] / s_a);
            }
            else
            {
                r4 = Math.Atan2(-R[1, 2], R[1, 1]);
                r6 = 0;
            }

            // Solution A
            r4_a = -r4;
            r5_a = -alpha;
            r6_a = r6;

            // Solution B 
            r4_b = -(r4 + Math.PI);
            r5_b = alpha;
            r6_b = r6 + Math.PI;
        }

        /// <summary>
        /// Computes A transposed times B without building the transpose.
        /// </summary>
        private static double[,] MatTransposeMul(double[,] A, double[,] B)
        {
            double[,] C = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    C[i, j] = A[0, i] * B[0, j] + A[1, i] * B[1, j] + A[2, i] * B[2, j];
            return C;
        }

        /// <summary>
        /// Plain 3×3 product A·B.
        /// </summary>
        private static double[,] MatMul(double[,] A, double[,] B)
        {
            double[,] C = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    C[i, j] = A[i, 0] * B[0, j] + A[i, 1] * B[1, j] + A[i, 2] * B[2, j];
            return C;
        }

        /// <summary>
        /// Only the axes in RotaryAxes (A1, A4, A6) are shifted. The result is a copy, except when
        /// reference is null or too short, in which case sol itself is returned.
        /// </summary>
        private static double[] AdjustToReference(double[] sol, double[] reference)
        {
            if (reference == null || reference.Length < 6) return sol;

            double[] adjusted = (double[])sol.Clone();
            foreach (int ri in RotaryAxes)
            {
                double raw = adjusted[ri];
                double best = raw;
                double bestDist = Math.Abs(raw - reference[ri]);

                // The candidates are raw, raw + 360 and raw - 360. On a tie raw wins, then +360,
                // so a value can end up outside [-180, 180].
                double c = raw + 360.0;
                double cDist = Math.Abs(c - reference[ri]);
                if (cDist < bestDist) { bestDist = cDist; best = c; }

                double m = raw - 360.0;
                if (Math.Abs(m - reference[ri]) < bestDist) best = m;

                adjusted[ri] = best;
            }
            return adjusted;
        }

        /// <summary>
        /// The result lies in [-180, 180] because C#'s % keeps the dividend's sign: 190 gives -170
        /// and -540 gives -180.
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            a %= 360.0;
            if (a > 180.0) a -= 360.0;
            if (a < -180.0) a += 360.0;
            return a;
        }

        /// <summary>
        /// Checks A1 to A6 against MinLimits and MaxLimits, allowing 0.0001° beyond either end and
        /// stopping at the first violation.
        /// </summary>
        private static bool WithinLimits(double[] sol)
        {
            const double tol = 0.0001;
            for (int i = 0; i < 6; i++)
                if (sol[i] < MinLimits[i] - tol || sol[i] > MaxLimits[i] + tol)
                    return false;
            return true;
        }
    }
}
