/*
 * Converts between Rhino planes and KUKA-style A, B, C angles (Z-Y-X Euler), wraps angles, and
 * picks the equivalent angle nearest a previous value. It also blends orientations, either by
 * quaternion slerp or by a rotation about one axis. PlaneToKukaABC and KukaABCToPlane share one
 * axis mapping: the KUKA X axis is the plane's -Z, its Y is the plane's Y and its Z is the plane's
 * X. The prevA/prevC overload and NormalizeKukaAngles handle the B = ±90° singularity, where A and
 * C cannot be separated. Angles are in degrees except inside the quaternion and plane blends.
 */
using System;
using Rhino.Geometry;

namespace cyrolor.Utilities
{
    /// <summary>
    /// Plane ↔ KUKA ABC 변환 유틸리티
    /// </summary>
    public static class PlaneUtility
    {
        /// <summary>
        /// Plane → KUKA ABC 오일러 각도 변환
        /// ZYX 오일러 시퀀스, ABC 범위 (-180,180)
        /// </summary>
        public static void PlaneToKukaABC(Plane plane, out double a, out double b, out double c)
        {
            // 단위벡터 정규화
            var eX = plane.XAxis; eX.Unitize();
            var eY = plane.YAxis; eY.Unitize();
            var eZ = plane.ZAxis; eZ.Unitize();

            // These three vectors are the columns of the KUKA rotation matrix: the plane's -Z, Y
            // and X.
            double x1 = -eZ.X, y1 = -eZ.Y, z1 = -eZ.Z;
            double x2 = eY.X, y2 = eY.Y, z2 = eY.Z;
            double x3 = eX.X, y3 = eX.Y, z3 = eX.Z;

            // B 각도 먼저 계산 (-90 <= B <= 90)
            b = Math.Atan2(-z1, Math.Sqrt(x1 * x1 + y1 * y1)) * (180.0 / Math.PI);

            // Singularity 처리: B ≈ ±90°
            if (Math.Abs(Math.Abs(b) - 90.0) < 0.5)
            {
                a = 0;
                if (b < 0)
                {
                    c = NormalizeAngle(Math.Atan2(-y3, y2) * (180.0 / Math.PI));
                }
                else
                {
                    c = NormalizeAngle(-Math.Atan2(y3, y2) * (180.0 / Math.PI));
                }
                b = NormalizeAngle(b);
                return;
            }

            // 일반 케이스
            a = Math.Atan2(y1, x1) * (180.0 / Math.PI); // KUKA is -180 to +180
            c = Math.Atan2(z2, z3) * (180.0 / Math.PI);

            // KUKA ZYX 제약 조건 적용
            if (b > 90.0)
            {
                a += 180;
                b = 180.0 - b;
                c += 180;
            }
            else if (b < -90.0)
            {
                a += 180;
                b = -180.0 - b;
                c += 180;
            }

            a = NormalizeAngle(a);
            b = NormalizeAngle(b);
            c = NormalizeAngle(c);
        }

        /// <summary>
        /// KUKA ABC → Rhino Plane 변환
        /// KUKA의 rotation_matrix 공식 사용
        /// </summary>
        public static Plane KukaABCToPlane(double x, double y, double z, double a, double b, double c)
        {
            double alpha = a * (Math.PI / 180.0);
            double beta = b * (Math.PI / 180.0);
            double gamma = c * (Math.PI / 180.0);

            double ca = Math.Cos(alpha), sa = Math.Sin(alpha);
            double cb = Math.Cos(beta), sb = Math.Sin(beta);
            double cg = Math.Cos(gamma), sg = Math.Sin(gamma);

            // These are the second and third columns of Rz(A)·Ry(B)·Rx(C). The third becomes the
            // plane's X and the second its Y, so the plane's Z is the KUKA -X, the inverse of
            // PlaneToKukaABC's mapping.
            double a11 = ca * sb * sg - sa * cg;
            double a21 = sa * sb * sg + ca * cg;
            double a31 = cb * sg;

            double a12 = ca * sb * cg + sa * sg;
            double a22 = sa * sb * cg - ca * sg;
            double a32 = cb * cg;

            // X = a2, Y = a1
            var xAxis = new Vector3d(a12, a22, a32);
            var yAxis = new Vector3d(a11, a21, a31);

            return new Plane(new Point3d(x, y, z), xAxis, yAxis);
        }

        /// <summary>
        /// 각도 정규화 (-180 ~ 180)
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            // % keeps the sign of the dividend, so results fall in [-180, 180]: 540 gives 180 and
            // -190 gives 170.
            angle %= 360.0;
            if (angle > 180.0) angle -= 360.0;
            if (angle < -180.0) angle += 360.0;
            return angle;
        }

        /// <summary>
        /// 이전 각도를 고려하여 오일러 각도 완화.
        /// B=±90° 근처에서는 A,C가 독립적이지 않으므로, 
        /// 이전 A 값을 유지하고 그에 맞는 C를 계산.
        /// </summary>
        public static void PlaneToKukaABC(Plane plane, double prevA, double prevC, out double a, out double b, out double c)
        {
            PlaneToKukaABC(plane, out a, out b, out c);

            // B ≈ ±90° 근처일 때 A, C 조정
            if (Math.Abs(Math.Abs(b) - 90.0) >= 5.0) return;

            var eX = plane.XAxis; eX.Unitize();
            var eY = plane.YAxis; eY.Unitize();
            double y2 = eY.Y;
            double y3 = eX.Y;

            // At B = +90, y3 and y2 give A - C. Example: prevA 30 with A - C = -20 gives C = 50.
            // At B = -90 they give A + C instead, so C = expected - A.
            if (b > 0)
            {
                double expected = Math.Atan2(y3, y2) * (180.0 / Math.PI);
                a = NormalizeAngle(prevA);
                c = NormalizeAngle(a - expected);
            }
            else
            {
                double expected = Math.Atan2(-y3, y2) * (180.0 / Math.PI);
                a = NormalizeAngle(prevA);
                c = NormalizeAngle(expected - a);
            }
        }

        /// <summary>
        /// KUKA ABC 각도 정규화 (B=±90° 특이점에서 A, C를 0으로)
        /// </summary>
        public static void NormalizeKukaAngles(ref double a, ref double b, ref double c)
        {
            a = NormalizeAngle(a);
            b = NormalizeAngle(b);
            c = NormalizeAngle(c);

            // B = ±90° singularity: A, C lose independent meaning
            if (Math.Abs(b - 90.0) < 0.001 || Math.Abs(b + 90.0) < 0.001)
            {
                a = 0;
                c = 0;
            }
        }

        /// <summary>
        /// 360도 boundary branch를 고려해 prev와 가장 가까운 equivalent angle 선택.
        /// </summary>
        public static double AdjustAngle(double current, double prev)
        {
            // When current lies exactly opposite prev, both ways round are equally near, so current
            // is returned without change and no branch search is done.
            if (Math.Abs(Math.IEEERemainder(current - prev, 360.0)) == 180.0)
                return current;

            // candidateA places current's angle within a turn, [0, 360), into prev's turn, and the
            // ±360 neighbours cover a prev near a turn boundary. Example: current -170 and prev
            // 350 give truncCurrent 190 and candidateA 190, which beats 550 and -170.
            double prevTurns = Math.Floor(prev / 360.0);
            double truncCurrent = current - Math.Floor(current / 360.0) * 360.0;
            double candidateA = prevTurns * 360.0 + truncCurrent;

            double result = candidateA;
            double minD = Math.Abs(candidateA - prev);

            double candidatePlus = candidateA + 360.0;
            double distPlus = Math.Abs(candidatePlus - prev);
            if (distPlus < minD) { result = candidatePlus; minD = distPlus; }

            double candidateMinus = candidateA - 360.0;
            if (Math.Abs(candidateMinus - prev) < minD) result = candidateMinus;

            return result;
        }

        /// <summary>
        /// raw 각도와 ±360 후보 중 prev와 가장 가까운 것 선택.
        /// </summary>
        public static double ClosestAngle(double prev, double raw)
        {
            // Only raw and raw ± 360 are tried, so raw must already be within 540° of prev for the
            // nearest equivalent to be found. Example: prev 10 and raw 350 give -10.
            double result = raw;
            double minD = Math.Abs(raw - prev);

            double candidatePlus = raw + 360.0;
            double distPlus = Math.Abs(candidatePlus - prev);
            if (distPlus < minD) { result = candidatePlus; minD = distPlus; }

            double candidateMinus = raw - 360.0;
            if (Math.Abs(candidateMinus - prev) < minD) result = candidateMinus;

            return result;
        }

        /// <summary>
        /// 두 각도의 최소각도 거리 (0-180).
        /// </summary>
        public static double AngularDist(double a, double b)
        {
            // Example: 350 and 10 give 340, which becomes 20.
            double d = Math.Abs(a - b) % 360.0;
            return d > 180.0 ? 360.0 - d : d;
        }

        /// <summary>
        /// Plane → Quaternion 변환
        /// </summary>
        public static Quaternion QuaternionFromPlane(Plane plane)
        {
            var a = Transform.PlaneToPlane(Plane.WorldXY, plane);
            double m00 = a.M00, m01 = a.M01, m02 = a.M02;
            double m10 = a.M10, m11 = a.M11, m12 = a.M12;
            double m20 = a.M20, m21 = a.M21, m22 = a.M22;

            // The rotation part of the WorldXY-to-plane transform is converted by the branch with
            // the largest of the trace and the diagonal entries. This keeps the divisor s well
            // away from zero.
            double trace = m00 + m11 + m22;
            double w, x, y, z;
            if (trace > 0)
            {
                double s = 0.5 / Math.Sqrt(trace + 1.0);
                w = 0.25 / s;
                x = (m21 - m12) * s;
                y = (m02 - m20) * s;
                z = (m10 - m01) * s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = 2.0 * Math.Sqrt(1.0 + m00 - m11 - m22);
                w = (m21 - m12) / s;
                x = 0.25 * s;
                y = (m01 + m10) / s;
                z = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = 2.0 * Math.Sqrt(1.0 + m11 - m00 - m22);
                w = (m02 - m20) / s;
                x = (m01 + m10) / s;
                y = 0.25 * s;
                z = (m12 + m21) / s;
            }
            else
            {
                double s = 2.0 * Math.Sqrt(1.0 + m22 - m00 - m11);
                w = (m10 - m01) / s;
                x = (m02 + m20) / s;
                y = (m12 + m21) / s;
                z = 0.25 * s;
            }
            // Quaternion takes (w, x, y, z) as (A, B, C, D); Unitize removes rounding drift.
            var q = new Quaternion(w, x, y, z);
            q.Unitize();
            return q;
        }

        /// <summary>
        /// Quaternion SLERP
        /// </summary>
        public static Quaternion QuaternionSlerp(Quaternion qA, Quaternion qB, double t)
        {
            double dot = qA.A * qB.A + qA.B * qB.B + qA.C * qB.C + qA.D * qB.D;
            // q and -q are the same rotation, so flipping qB when the dot product is negative
            // makes the blend take the shorter arc.
            if (dot < 0)
            {
                qB = new Quaternion(-qB.A, -qB.B, -qB.C, -qB.D);
                dot = -dot;
            }
            // Near-identical rotations make sin(theta) tiny, so a normalised linear blend replaces
            // the slerp formula.
            if (dot > 0.9995)
            {
                var lerp = new Quaternion(
                    qA.A + t * (qB.A - qA.A),
                    qA.B + t * (qB.B - qA.B),
                    qA.C + t * (qB.C - qA.C),
                    qA.D + t * (qB.D - qA.D));
                lerp.Unitize();
                return lerp;
            }
            double theta = Math.Acos(dot);
            double sinT = Math.Sin(theta);
            double a = Math.Sin((1.0 - t) * theta) / sinT;
            double b = Math.Sin(t * theta) / sinT;
            var result = new Quaternion(a * qA.A + b * qB.A, a * qA.B + b * qB.B,
                a * qA.C + b * qB.C, a * qA.D + b * qB.D);
            result.Unitize();
            return result;
        }

        /// <summary>
        /// Slerp keeping origin fixed, direction only
        /// </summary>
        public static Plane SlerpPlane(Quaternion qA, Quaternion qB, double t, Point3d origin)
        {
            var q = QuaternionSlerp(qA, qB, t);
            // GetRotation yields the rotated world plane; only its axes are kept and the origin is
            // replaced.
            q.GetRotation(out Plane p);
            return new Plane(origin, p.XAxis, p.YAxis);
        }

        /// <summary>
        /// Plane version for simplified API
        /// </summary>
        public static Plane SlerpPlane(Plane planeA, Plane planeB, double t, Point3d origin)
        {
            return SlerpPlane(
                QuaternionFromPlane(planeA),
                QuaternionFromPlane(planeB),
                t, origin);
        }

        /// <summary>
        /// 두 Plane 사이 보간
        /// </summary>
        public static Plane InterpolatePlane(Plane planeA, Plane planeB, double factor)
        {
            // The origin moves linearly, independently of the rotation.
            Point3d origin = planeA.Origin + (planeB.Origin - planeA.Origin) * factor;

            // 차이가 가장 작은 축 기준 회전 보간
            var diffX = (planeA.XAxis - planeB.XAxis).Length;
            var diffY = (planeA.YAxis - planeB.YAxis).Length;
            var diffZ = (planeA.ZAxis - planeB.ZAxis).Length;

            Vector3d axis;
            Plane refPlane;
            Vector3d startAxis, endAxis;

            if (diffZ <= diffX && diffZ <= diffY)
            {
                axis = planeA.ZAxis;
                refPlane = new Plane(planeA.Origin, planeA.XAxis, planeA.YAxis);
                startAxis = planeA.XAxis;
                endAxis = planeB.XAxis;
            }
            else if (diffX <= diffY)
            {
                axis = planeA.XAxis;
                refPlane = new Plane(planeA.Origin, planeA.YAxis, planeA.ZAxis);
                startAxis = planeA.YAxis;
                endAxis = planeB.YAxis;
            }
            else
            {
                axis = planeA.YAxis;
                refPlane = new Plane(planeA.Origin, planeA.ZAxis, planeA.XAxis);
                startAxis = planeA.ZAxis;
                endAxis = planeB.ZAxis;
            }

            // The loops wrap the angle into [-π, π] so the rotation takes the shorter way round.
            double angle = Vector3d.VectorAngle(startAxis, endAxis, refPlane);
            while (angle > Math.PI) angle -= 2 * Math.PI;
            while (angle < -Math.PI) angle += 2 * Math.PI;

            var interp = planeA;
            var xform = Transform.Rotation(angle * factor, axis, planeA.Origin);
            interp.Transform(xform);

            // X, Y 축을 planeB 쪽으로 보간
            double longProp = Math.Pow(factor, 100);
            double shortProp = 1.0 - longProp;

            Vector3d xAxis = interp.XAxis * shortProp + planeB.XAxis * longProp;
            Vector3d yAxis = interp.YAxis * shortProp + planeB.YAxis * longProp;
            xAxis.Unitize();
            yAxis.Unitize();

            // Rebuilding Y from the normal and X makes the axes orthogonal again after the blend.
            Vector3d cross = Vector3d.CrossProduct(xAxis, yAxis);
            cross.Unitize();
            yAxis = Vector3d.CrossProduct(cross, xAxis);
            yAxis.Unitize();

            return new Plane(origin, xAxis, yAxis);
        }
    }
}
