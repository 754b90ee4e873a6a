// Stand-in for Grasshopper's Grasshopper.Kernel.Data.GH_Path: the address of a branch in a data tree.
using System;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    /// <summary>An immutable sequence of integers, printed as {0;1;2}.</summary>
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] m_indices;

        public GH_Path() : this(new int[0]) { }
        public GH_Path(params int[] indices) { m_indices = (int[])(indices ?? new int[0]).Clone(); }
        public GH_Path(GH_Path other) : this(other.m_indices) { }

        public int[] Indices => (int[])m_indices.Clone();
        public int Length => m_indices.Length;
        public int this[int index] => m_indices[index];

        /// <summary>A new path with one more index at the end.</summary>
        public GH_Path AppendElement(int element) => new GH_Path(m_indices.Concat(new[] { element }).ToArray());

        public override string ToString() => "{" + string.Join(";", m_indices) + "}";

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (m_indices[i] != other.m_indices[i]) return m_indices[i].CompareTo(other.m_indices[i]);
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => !(other is null) && m_indices.SequenceEqual(other.m_indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => m_indices.Aggregate(17, (h, i) => h * 31 + i);
        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);
    }
}
