// Stand-in for Grasshopper's IGH_DataAccess: what SolveInstance reads from its inputs and writes
// to its outputs during one iteration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Only part of Grasshopper's IGH_DataAccess is here. The library's interface also has members
    /// such as AbortComponentSolution and DisableGapLogic.
    /// </summary>
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetData(string paramName, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_owner;
        private readonly int m_branch, m_item, m_iterations;
        private readonly GH_Path m_path;

        /// <summary>Solve number iteration: item number item of iterations in branch number branch, whose outputs go on path.</summary>
        internal GH_DataAccess(GH_Component owner, int iteration, int branch, int item, int iterations, GH_Path path)
        {
            m_owner = owner;
            Iteration = iteration;
            m_branch = branch;
            m_item = item;
            m_iterations = iterations;
            m_path = path;
        }

        public int Iteration { get; }

        /// <summary>The input's branch matched to branch number branch: its last one when it has fewer.</summary>
        internal static IList Branch(IGH_Param input, int branch)
        {
            var data = input.VolatileData;
            return data.PathCount == 0 ? new object[0] : data.get_Branch(data.Paths[Math.Min(branch, data.PathCount - 1)]);
        }

        private int IndexOf(string name) => IndexOf(m_owner.Params.Input, name);

        private static int IndexOf(List<IGH_Param> list, string name)
        {
            int i = list.FindIndex(p => p.Name == name);
            if (i < 0) i = list.FindIndex(p => p.NickName == name);
            if (i < 0) throw new ArgumentException($"No input parameter named {name}");
            return i;
        }

        /// <summary>Goo to T: the goo itself when it is a T, else its CastTo, else a T goo cast from it.</summary>
        private bool Cast<T>(IGH_Goo goo, ref T destination)
        {
            if (goo == null) return false;
            if (goo is T same) { destination = same; return true; }
            T target = default(T);
            if (goo.CastTo(ref target)) { destination = target; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && !typeof(T).IsInterface)
            {
                var wrapped = (IGH_Goo)Activator.CreateInstance(typeof(T));
                if (wrapped.CastFrom(goo) || wrapped.CastFrom(goo.ScriptVariable())) { destination = (T)wrapped; return true; }
            }
            m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var items = Branch(m_owner.Params.Input[index], m_branch);
            if (items.Count == 0) return false;
            return Cast((IGH_Goo)items[Math.Min(m_item, items.Count - 1)], ref destination);
        }

        public bool GetData<T>(string name, ref T destination) => GetData(IndexOf(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (m_owner.Params.Input[index].VolatileData.PathCount == 0) return false;
            // An empty item stays in the list as a null (default) entry.
            foreach (var item in Branch(m_owner.Params.Input[index], m_branch))
            {
                T value = default(T);
                if (item == null || Cast((IGH_Goo)item, ref value)) list.Add(value);
            }
            return list.Count > 0;
        }

        public bool GetDataList<T>(string name, List<T> list) => GetDataList(IndexOf(name), list);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var data = m_owner.Params.Input[index].VolatileData;
            tree = data as GH_Structure<T>;
            if (tree != null) return true;
            tree = new GH_Structure<T>();
            foreach (var path in data.Paths)
                foreach (var item in data.get_Branch(path))
                {
                    T value = default(T);
                    if (Cast((IGH_Goo)item, ref value)) tree.Append(value, path);
                }
            return true;
        }

        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo => GetDataTree(IndexOf(name), out tree);

        /// <summary>Item outputs fill the branch's path; list outputs get a branch per iteration when there are several.</summary>
        private GH_Path OutputPath(IGH_Param param) =>
            param.Access != GH_ParamAccess.item && m_iterations > 1 ? m_path.AppendElement(m_item) : m_path;

        public bool SetData(int paramIndex, object data)
        {
            var param = m_owner.Params.Output[paramIndex];
            var path = OutputPath(param);
            param.AddVolatileData(path, param.VolatileData.get_Branch(path)?.Count ?? 0, data);
            return true;
        }

        public bool SetData(string paramName, object data) => SetData(IndexOf(m_owner.Params.Output, paramName), data);

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var param = m_owner.Params.Output[paramIndex];
            param.AddVolatileDataList(OutputPath(param), data ?? new object[0]);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            var param = m_owner.Params.Output[paramIndex];
            foreach (var path in tree.Paths) param.AddVolatileDataList(path, tree.get_Branch(path));
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            var param = m_owner.Params.Output[paramIndex];
            foreach (var path in tree.Paths) param.AddVolatileDataList(path, tree.Branch(path));
            return true;
        }
    }
}
