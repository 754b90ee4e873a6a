// Stand-in for RhinoCommon's Rhino.Geometry.Brep: a boundary representation of faces.
using System;
using System.Collections.Generic;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>A boundary representation solid or surface.</summary>
    [Serializable]
    public class Brep : GeometryBase
    {
        private readonly List<BrepFace> m_faces = new List<BrepFace>();

        public BrepFaceList Faces => new BrepFaceList(m_faces);

        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep() => new Brep();
        public override bool Transform(Transform xform) => true;
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
    }

    /// <summary>A face of a Brep.</summary>
    [Serializable]
    public class BrepFace
    {
    }
}
