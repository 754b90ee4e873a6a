// Stand-in for RhinoCommon's Rhino.Geometry.Collections: the indexed lists of a Brep's parts.
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Collections
{
    /// <summary>A read-only indexed list.</summary>
    public abstract class BrepPartList<T> : IEnumerable<T>
    {
        private readonly List<T> m_items;

        internal BrepPartList(List<T> items) { m_items = items; }

        public int Count => m_items.Count;
        public T this[int index] => m_items[index];
        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
    }

    public class BrepFaceList : BrepPartList<BrepFace>
    {
        internal BrepFaceList(List<BrepFace> items) : base(items) { }

        /// <summary>The face as a Brep of its own; the Brep keeps its faces.</summary>
        public Brep ExtractFace(int faceIndex) => this[faceIndex].DuplicateFace(false);
    }

    public class BrepSurfaceList : BrepPartList<Surface> { internal BrepSurfaceList(List<Surface> items) : base(items) { } }
    public class BrepEdgeList : BrepPartList<BrepEdge> { internal BrepEdgeList(List<BrepEdge> items) : base(items) { } }
    public class BrepLoopList : BrepPartList<BrepLoop> { internal BrepLoopList(List<BrepLoop> items) : base(items) { } }
    public class BrepTrimList : BrepPartList<BrepTrim> { internal BrepTrimList(List<BrepTrim> items) : base(items) { } }
}
