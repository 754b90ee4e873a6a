// Stand-in for Grasshopper's data trees: IGH_Structure and GH_Structure<T> (branches of goo, kept
// sorted by path as Grasshopper keeps them).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>The untyped view of a data tree.</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    /// <summary>A tree of goo: an ordered map from paths to lists.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> m_data = new SortedList<GH_Path, List<T>>();

        public GH_Structure() { }

        public IList<GH_Path> Paths => m_data.Keys.ToList();
        public IList<List<T>> Branches => m_data.Values.ToList();
        public int PathCount => m_data.Count;
        public int DataCount => m_data.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public bool PathExists(GH_Path path) => m_data.ContainsKey(path);

        /// <summary>The branch at path, or null when there is none.</summary>
        public List<T> get_Branch(GH_Path path) => m_data.TryGetValue(path, out var b) ? b : null;
        public List<T> get_Branch(int index) => m_data.Values[index];
        public List<T> Branch(GH_Path path) => get_Branch(path);
        public List<T> get_DataList(GH_Path path) => get_Branch(path);
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var b)) { b = new List<T>(); m_data.Add(path, b); }
            return b;
        }

        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));

        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void Insert(T data, GH_Path path, int index)
        {
            var b = EnsurePath(path);
            while (b.Count < index) b.Add(default(T));
            b.Insert(index, data);
        }

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            m_data.Values.SelectMany(b => b).Cast<IGH_Goo>().Where(g => !skipNulls || g != null);

        public void Clear() => m_data.Clear();

        /// <summary>A deep copy: every item is duplicated.</summary>
        public GH_Structure<T> Duplicate()
        {
            var copy = new GH_Structure<T>();
            foreach (var kv in m_data)
                copy.AppendRange(kv.Value.Select(g => g == null ? g : (T)g.Duplicate()), kv.Key);
            return copy;
        }

        public override string ToString() => $"Tree ({PathCount} branches, {DataCount} items)";
    }
}
