using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// Face normals and edge convexity shared by the feature classes.
    /// </summary>
    public static class GeometryCalculations
    {
        /// <summary>
        /// The unit outward normal of a one-face Brep, at the middle of its domain. Unset when
        /// there is no face, so callers can test IsValid.
        /// </summary>
        public static Vector3d GetFaceNormal(Brep face)
        {
            if (face == null || face.Faces.Count == 0) return Vector3d.Unset;
            var f = face.Faces[0];
            var normal = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid);
            return normal.Unitize() ? normal : Vector3d.Unset;
        }

        /// <summary>
        /// True when the two faces meet at the edge in an inner corner, so the material angle there
        /// is above 180°: from the edge, faceB runs toward the side faceA's outward normal points
        /// to. A face lies to the left of its trims about its surface normal.
        /// </summary>
        public static bool IsConcaveEdge(BrepEdge edge, BrepFace faceA, BrepFace faceB, List<string> logs, bool verbose)
        {
            var mid = edge.PointAtNormalizedLength(0.5);
            faceA.ClosestPoint(mid, out double ua, out double va);
            var normalA = faceA.NormalAt(ua, va);
            var trim = faceB.Loops.SelectMany(l => l.Trims).FirstOrDefault(t => t.Edge?.EdgeIndex == edge.EdgeIndex);
            if (trim == null) return false;
            var tangent = edge.TangentAt(edge.Domain.Mid);
            if (trim.IsReversed()) tangent = -tangent;
            faceB.ClosestPoint(mid, out double ub, out double vb);
            var surfaceNormalB = faceB.NormalAt(ub, vb);
            if (faceB.OrientationIsReversed) surfaceNormalB = -surfaceNormalB;
            bool concave = Vector3d.CrossProduct(surfaceNormalB, tangent) * normalA > 1e-9;
            if (verbose) logs?.Add($"Edge {edge.EdgeIndex}: {(concave ? "concave" : "convex")}");
            return concave;
        }
    }
}
