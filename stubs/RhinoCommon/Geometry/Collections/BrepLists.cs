// Stand-in for RhinoCommon's Rhino.Geometry.Collections: the indexed lists of a Brep's parts.
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Collections
{
    /// <summary>The faces of a Brep.</summary>
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> m_items;

        internal BrepFaceList(List<BrepFace> items) { m_items = items; }

        public int Count => m_items.Count;
        public BrepFace this[int index] => m_items[index];
        public IEnumerator<BrepFace> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
    }
}
