/*
 * Turns a curve's height into the list of Z levels for successive cutting passes. The cut depth is
 * how far the curve's start lies below boardTopZ. It falls back to a through-cut plus overcut when
 * the curve is not below the board top, and is clamped to board plus jig; the warn callback, when
 * given, reports each adjustment.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace cyrolor.Utilities
{
    public static class DepthFromCurveZ
    {
        public static List<double> Compute(
            Curve curve,
            double thickness,
            double jigThickness,
            double stepDown,
            double boardTopZ = 0.0,
            double overcut = 2.0,
            Action<string> warn = null)
        {
            // A non-positive step would keep the pass loop below from ever reaching the bottom, so
            // it is replaced by 6.5.
            if (stepDown <= 0) stepDown = 6.5;
            if (overcut < 0) overcut = 0;

            // 用 boardTopZ 与曲线起点 Z 之差反推所需切削深 cutMax；曲线不低于板面时按铣穿处理。
            double crvZ = curve != null ? curve.PointAtStart.Z : 0.0;
            double cutMax = boardTopZ - crvZ;
            if (cutMax <= 0.001)
            {
                // A curve lying exactly on the board top takes the through-cut silently; only a
                // curve above it triggers the warning.
                if (warn != null && Math.Abs(crvZ - boardTopZ) > 0.001)
                    warn.Invoke(string.Format(
                        "Curve Z ({0:F2}mm) is at or above board top ({1:F2}mm); defaulting to through-cut.",
                        crvZ,
                        boardTopZ));
                cutMax = thickness + overcut;
            }

            double maxTravel = thickness + jigThickness;
            if (cutMax > maxTravel + 0.001)
            {
                if (warn != null)
                    warn.Invoke(
                        string.Format("Cut depth {0:F1}mm exceeds board+jig {1:F1}mm ", cutMax, maxTravel)
                        + string.Format("(thickness={0:F1} jig={1:F1}); clamping to {2:F1}mm.", thickness, jigThickness, maxTravel));
                cutMax = maxTravel;
            }
            else if (cutMax > thickness + 0.001 && jigThickness < cutMax - thickness - 0.001 && warn != null)
            {
                warn.Invoke(
                    string.Format("Cut depth {0:F1}mm > thickness {1:F1}mm but jig only {2:F1}mm; ", cutMax, thickness, jigThickness)
                    + "verify spoilboard before running.");
            }

            // Levels count down from thickness as the board top. Example: thickness 18, jig 5,
            // stepDown 6.5, and a curve on the board top give cutMax 20 and bottomZ -2, so the
            // loop yields 11.5, 5 and -1.5, and the floor -2 is appended.
            double bottomZ = thickness - cutMax;
            var steps = new List<double>();
            for (double z = thickness - stepDown; z > bottomZ + 0.001; z -= stepDown)
                steps.Add(z);
            steps.Add(bottomZ);

            return steps;
        }
    }
}
