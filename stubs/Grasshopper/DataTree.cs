// Stand-in for Grasshopper's Grasshopper.DataTree<T>: a tree of plain values that a component
// hands to SetDataTree, where the output param wraps each value in its goo.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;

namespace Grasshopper
{
    /// <summary>The untyped view of a DataTree.</summary>
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList Branch(GH_Path path);
    }

    /// <summary>A tree of values, ordered by path.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedList<GH_Path, List<T>> m_data = new SortedList<GH_Path, List<T>>();

        public IList<GH_Path> Paths => m_data.Keys.ToList();
        public int DataCount => m_data.Values.Sum(b => b.Count);

        public bool PathExists(GH_Path path) => m_data.ContainsKey(path);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var b)) { b = new List<T>(); m_data.Add(path, b); }
            return b;
        }

        public List<T> Branch(GH_Path path) => m_data.TryGetValue(path, out var b) ? b : null;
        IList IGH_DataTree.Branch(GH_Path path) => Branch(path);

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public List<T> AllData() => m_data.Values.SelectMany(b => b).ToList();
    }
}
