/*
 * Turns a list of world-space tool planes into a G01 NC program. Each plane is first moved into
 * the robot base frame, and the robot's PlaneToNumbers supplies its A, B and C angles. Each angle
 * is then passed through ClosestAngle against the previous one, and one G01 line per plane is
 * written between a fixed header and M30. The local planes and the three angle arrays share one
 * index, so line i always pairs plane i's position with its adjusted angles.
 */
using Robots;                          // Robot, Program, Target …
using Rhino.Geometry;                  // Plane, Transform …
using System.Collections.Generic;
using System.Text;

namespace cyrolor.RobotsUtility
{
    /// <summary>G01 専用 NC コードライター</summary>
    public static class RobotsNCCodeWriter
    {
        /// <summary>
        /// Robots の理想 TCP(World)列 → FANUC G01 NC 文字列
        /// 傾き量へ変換したあと、距離補正で近い解に寄せる
        /// </summary>
        public static string Write(
            List<Plane> tcpWorldPlanes,
            RobotSystem robot,
            Plane robotBase,
            double feedRate = 1500.0,
            string programName = "PTPROBOT",
            int toolNumber = 1)
        {
            // ── 1) World ⇒ Robot‑Base に変換するトランスフォーム ───────────
            Transform toBase = Transform.PlaneToPlane(robotBase, Plane.WorldXY);

            // ── 2) まず理論角度をそのまま取得（連続化前の一次配列）─────────
            int n = tcpWorldPlanes.Count;
            // With an empty input list n is 0, so the program holds only the header lines and M30.
            Plane[] local = new Plane[n];
            for (int i = 0; i < n; i++)
                local[i] = ToLocal(tcpWorldPlanes[i], toBase);

            double[] rawA = new double[n];
            double[] rawB = new double[n];
            double[] rawC = new double[n];

            // ── 3) Robots が返す角度をそのまま読む（連続化しない）──────────
            for (int i = 0; i < n; i++)
            {
                // Only entries 3 to 5 are read. The X, Y and Z written later come from the local
                // plane origin, not from this array.
                var deg = robot.PlaneToNumbers(local[i]);   // Plane→Numbers(6)
                rawA[i] = deg[3];
                rawB[i] = deg[4];
                rawC[i] = deg[5];
            }

            // ── 4) ClosestAngle で “最短経路” になるよう 360° 補正 ───────
            for (int i = 1; i < n; i++)
            {
                // Index 0 keeps the angles exactly as returned. Each later value is compared with
                // its already adjusted predecessor, so any correction carries forward along the
                // whole path.
                rawA[i] = Utilities.PlaneUtility.ClosestAngle(rawA[i - 1], rawA[i]);
                rawB[i] = Utilities.PlaneUtility.ClosestAngle(rawB[i - 1], rawB[i]);
                rawC[i] = Utilities.PlaneUtility.ClosestAngle(rawC[i - 1], rawC[i]);
            }

            // ── 5) NC コード組み立て ───────────────────────────────────
            var sb = new StringBuilder();

            sb.AppendLine($"%{programName}");
            sb.AppendLine("G90 G94");
            sb.AppendLine($"T{toolNumber} M6");

            // Lines are formatted with the invariant culture, so the decimal mark is a period on
            // any system. For example, origin (10, 20, 30.5), angles 0, 90, -45 and feed 1500 give
            // "G01 X10.0000 Y20.0000 Z30.5000 A0.0000 B90.0000 C-45.0000 F1500". The same feed is
            // written on every line.
            for (int i = 0; i < n; i++)
                sb.AppendLine(G01Line(local[i], rawA[i], rawB[i], rawC[i], feedRate));

            sb.AppendLine("M30");

            return sb.ToString();
        }


        /*──────────────── Helper methods ───────────────*/

        /// <summary>World Plane を Base 座標系に変換して返す。</summary>
        static Plane ToLocal(Plane world, Transform xf)
        {
            // Plane is a struct, so only this copy is transformed and the caller's list is left
            // unchanged.
            var p = world;
            p.Transform(xf);
            return p;
        }

        /// <summary>単発の G01 行を整形して返す。</summary>
        static string G01Line(Plane p, double a, double b, double c, double feedRate) =>
            System.FormattableString.Invariant($"G01 X{p.OriginX:F4} Y{p.OriginY:F4} Z{p.OriginZ:F4} A{a:F4} B{b:F4} C{c:F4} F{feedRate}");
    }
}
