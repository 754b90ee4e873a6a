// Stand-in for RhinoCommon's Rhino.RhinoMath: constants and angle helpers.
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386962890625e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double DefaultAngleTolerance = Math.PI / 180.0;
        /// <summary>Rhino's millimetre model tolerance.</summary>
        public const double DefaultTolerance = 0.001;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
    }
}
