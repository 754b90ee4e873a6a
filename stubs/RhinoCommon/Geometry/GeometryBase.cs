// Stand-in for RhinoCommon's Rhino.Geometry.GeometryBase, Curve and Brep. Curves and B-reps are
// filled in as the issues that need them bring their callers into the build.
using System;

namespace Rhino.Geometry
{
    /// <summary>Base of all geometry objects that live on the heap.</summary>
    [Serializable]
    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract GeometryBase Duplicate();
    }
}
