using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using cyrolor.DataModels;

namespace cyrolor.Utilities
{
    /// <summary>
    /// 坐标转换工具类 - 处理 C/B 角度到世界坐标的转换
    /// </summary>
    public static class CoordinateTransform
    {
        /// <summary>
        /// 将法向量转换为 C/B 角度.
        /// C：<tt>atan2(-nx,-ny)</tt>。
        /// B：与竖直向下方向的夹角 <tt>acos(-nz)</tt>。
        /// </summary>
        /// <param name="normal">单位化后的 [dx,dy,dz] 表面法向.</param>
        /// <returns>(C angle in degrees, B angle in degrees)</returns>
        public static (double CAngle, double BAngle) NormalToCB(Vector3d normal)
        {
            double dx = normal.X;
            double dy = normal.Y;
            double dz = normal.Z;

            // B: 与竖直向下方向的夹角 acos(-dz)
            double B = Math.Acos(Math.Max(-1, Math.Min(1, -dz))) * 180.0 / Math.PI;

            // C：atan2(-nx,-ny)；法向竖直时 C=0。
            double C;
            // A vertical vector has no defined azimuth, so C is pinned to 0 instead of taking
            // atan2 of near-zero noise.
            if (Math.Abs(dx) < 1e-10 && Math.Abs(dy) < 1e-10)
                C = 0;
            else
            {
                C = Math.Atan2(-dx, -dy) * 180.0 / Math.PI;
                // Wraps C into [0, 360); for example atan2 giving -90° becomes 270°.
                if (C < 0) C += 360.0;
            }

            return (C, B);
        }

        /// <summary>
        /// 将 "刀轴方向向量" 转成 C/B 角度
        /// </summary>
        public static (double CAngle, double BAngle) DirectionToCB(Vector3d direction)
        {
            double dx = direction.X;
            double dy = direction.Y;
            double dz = direction.Z;

            // Clamping guards acos against rounding just past ±1, which would give NaN. B is 0 for
            // a straight-down vector and 180 for straight up.
            double B = Math.Acos(Math.Max(-1, Math.Min(1, -dz))) * 180.0 / Math.PI;
            double C;
            if (Math.Abs(dx) < 1e-10 && Math.Abs(dy) < 1e-10)
                C = 0;
            else
            {
                // Unlike NormalToCB, the horizontal components are not negated here, so a normal
                // and the tool direction opposite to it yield the same C.
                C = Math.Atan2(dx, dy) * 180.0 / Math.PI;
                if (C < 0) C += 360.0;
            }
            return (C, B);
        }

        /// <summary>
        /// Return the Z compensation <c>-yi * tan(B)</c> for a B tilt; zero when B is close to zero.
        /// </summary>
        public static double ComputeTiltedZI(double yi, double bAngleDeg)
        {
            // Example: yi = 10 and B = 45° gives -10.
            if (Math.Abs(bAngleDeg) < 0.001)
                return 0;
            return -yi * Math.Tan(bAngleDeg * Math.PI / 180.0);
        }

        /// <summary>
        /// 迫使 list 里的 C/B 顺着连续对 (前一点 → 后一点) 展开, 保证相邻点 C/B 差 ≤ 180°.
        /// </summary>
        public static void UnwrapToolpathAngles(List<ToolpathPoint> points)
        {
            if (points == null || points.Count < 2) return;
            // Each point is unwrapped against the already adjusted previous point, so the
            // correction accumulates and values may leave [0, 360).
            for (int i = 1; i < points.Count; i++)
            {
                points[i].CAngle = UnwrapAngle(points[i - 1].CAngle, points[i].CAngle);
                points[i].BAngle = UnwrapAngle(points[i - 1].BAngle, points[i].BAngle);
            }
        }

        public static double UnwrapAngle(double prev, double curr)
        {
            double diff = curr - prev;
            // Shifts by whole turns until the step is within ±180°; for example prev 350, curr 10
            // returns 370.
            while (diff > 180.0) { curr -= 360.0; diff -= 360.0; }
            while (diff < -180.0) { curr += 360.0; diff += 360.0; }
            return curr;
        }
    }
}
