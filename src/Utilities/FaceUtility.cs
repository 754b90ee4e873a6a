/*
 * Tests whether a Brep face bends in both principal directions, sampling curvature only at the
 * midpoint of its UV domain.
 */
using Rhino.Geometry;

namespace cyrolor.Utilities
{
    public static class FaceUtility
    {
        public static bool IsDoublyCurved(BrepFace face)
        {
            double u = face.Domain(0).Mid;
            double v = face.Domain(1).Mid;

            var curvature = face.CurvatureAt(u, v);
            if (curvature == null) return false;

            double kappaU = System.Math.Abs(curvature.Kappa(0));
            double kappaV = System.Math.Abs(curvature.Kappa(1));

            // Both absolute principal curvatures must exceed 1e-6, so a cylinder, with one
            // principal curvature near zero, returns false.
            return kappaU > 1e-6 && kappaV > 1e-6;
        }
    }
}
