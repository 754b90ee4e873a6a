// Stand-in for Grasshopper's parameters: IGH_Param, GH_Param<T> (volatile data, sources, the
// conversion of incoming values to the parameter's goo) and GH_PersistentParam<T> (default data).
using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_DocumentObject
    {
        Type Type { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable list);
        void ClearData();
        void CollectData();
    }

    /// <summary>A parameter holding a tree of T.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();

        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory) { Access = access; }

        protected GH_Param(IGH_InstanceDescription tag) : base(tag) { }

        protected GH_Param(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag) { Access = access; }

        public Type Type => typeof(T);
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }

        public IList<IGH_Param> Sources => m_sources;
        public int SourceCount => m_sources.Count;
        public void AddSource(IGH_Param source) { if (!m_sources.Contains(source)) m_sources.Add(source); }

        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public void AddVolatileData(GH_Path path, int index, object data) => m_data.Insert(Convert(data), path, index);

        public void AddVolatileDataList(GH_Path path, IEnumerable list)
        {
            foreach (var item in list) m_data.Append(Convert(item), path);
        }

        public virtual void ClearData() => m_data.Clear();

        /// <summary>
        /// Before a solution: a wired parameter takes a copy of its sources' data, converted to T;
        /// an unwired one keeps what it holds.
        /// </summary>
        public virtual void CollectData()
        {
            if (m_sources.Count == 0) return;
            m_data.Clear();
            foreach (var source in m_sources)
            {
                source.CollectData();
                var tree = source.VolatileData;
                foreach (var path in tree.Paths)
                    foreach (var item in tree.get_Branch(path))
                        m_data.Append(Convert(item), path);
            }
        }

        /// <summary>
        /// Wraps a value in this parameter's goo, as Grasshopper does: goo of the right type is kept,
        /// anything else goes through CastFrom. A value that does not convert is reported and dropped.
        /// </summary>
        internal T Convert(object data)
        {
            if (data == null || data is T) return (T)data;
            var goo = GH_Convert.ToGoo<T>(data);
            if (goo == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Data conversion failed from {(data as IGH_Goo)?.TypeName ?? data.GetType().Name} to {typeof(T).Name}");
            return goo;
        }
    }

    /// <summary>A parameter that can hold default (persistent) data, used when nothing else is there.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory, access) { }

        public override Guid ComponentGuid => GetType().GUID;

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values) PersistentData.Append(Convert(v), new GH_Path(0));
        }

        public override void CollectData()
        {
            base.CollectData();
            if (SourceCount == 0 && m_data.IsEmpty && !PersistentData.IsEmpty)
                foreach (var path in PersistentData.Paths)
                    m_data.AppendRange(PersistentData.get_Branch(path), path);
        }
    }
}
