// Stand-in for Grasshopper's GH_Component: parameter registration, and one solution over the
// inputs (ComputeData), done the way Grasshopper does it for the cases cyrolor meets.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>The input and output parameters of a component.</summary>
    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    /// <summary>A canvas object that turns input data into output data in SolveInstance.</summary>
    public abstract class GH_Component : GH_ActiveObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        // Preview: Grasshopper's viewport calls these; no viewport exists here, so nothing does.
        public virtual bool IsPreviewCapable => false;
        /// <summary>
        /// The box here is always empty. In Grasshopper, the base property unions the clipping
        /// boxes of the preview-capable output parameters, so an override that grows the base
        /// result starts from nothing in this stub.
        /// </summary>
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        /// <summary>
        /// This method and the next one have empty bodies. In Grasshopper, the base methods draw
        /// the previews of the output parameters, so an override that calls the base adds nothing
        /// here.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        /// <summary>
        /// One solution. Outputs and messages are cleared and the inputs collect their data; a
        /// required input without data stops the solve with a warning. Item and list inputs are
        /// matched branch by branch (an input with fewer branches repeats its last one), and within
        /// a branch item inputs are iterated longest-list (a shorter list repeats its last item);
        /// a list input gets the whole branch, a tree input the whole tree.
        /// </summary>
        public void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var output in Params.Output) output.ClearData();
            foreach (var input in Params.Input) input.CollectData();
            foreach (var input in Params.Input)
            {
                if (!input.Optional && input.VolatileDataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    return;
                }
            }

            // Outputs go on the branch paths of the matched input with the most branches.
            var master = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            int branches = Math.Max(1, master?.VolatileData.PathCount ?? 0);
            int solved = 0;

            BeforeSolveInstance();
            for (int b = 0; b < branches; b++)
            {
                var path = master != null && master.VolatileData.PathCount > 0 ? master.VolatileData.Paths[b] : new GH_Path(0);
                int iterations = Params.Input
                    .Where(p => p.Access == GH_ParamAccess.item)
                    .Select(p => GH_DataAccess.Branch(p, b).Count)
                    .DefaultIfEmpty(1)
                    .Max();
                iterations = Math.Max(1, iterations);
                for (int i = 0; i < iterations; i++)
                {
                    try
                    {
                        SolveInstance(new GH_DataAccess(this, solved++, b, i, iterations, path));
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                    }
                }
            }
            AfterSolveInstance();
        }

        /// <summary>Registers parameters, on either side of a component.</summary>
        public abstract class GH_ParamManager
        {
            private readonly List<IGH_Param> m_list;

            internal GH_ParamManager(List<IGH_Param> list) { m_list = list; }

            public int ParamCount => m_list.Count;
            public IGH_Param this[int index] => m_list[index];

            /// <summary>Adds the parameter as it is, with its own name and access.</summary>
            public int AddParameter(IGH_Param param)
            {
                m_list.Add(param);
                return m_list.Count - 1;
            }

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name;
                param.NickName = nickname;
                param.Description = description;
                param.Access = access;
                m_list.Add(param);
                return m_list.Count - 1;
            }

            private int Add<T>(GH_PersistentParam<T> param, string name, string nickname, string description, GH_ParamAccess access, object[] defaults)
                where T : class, Types.IGH_Goo
            {
                int index = AddParameter(param, name, nickname, description, access);
                if (defaults.Length > 0) param.SetPersistentData(defaults);
                return index;
            }

            /// <summary>
            /// Only some of Grasshopper's typed registration methods exist here. Grasshopper also
            /// offers ones such as AddMeshParameter and AddColourParameter, which a component
            /// written against it would not find in this stub.
            /// </summary>
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access, new object[0]);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access, new object[0]);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access, new object[0]);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, new object[] { @default });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access, new object[0]);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, new object[] { @default });
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access, new object[0]);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access, new object[0]);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access, new object[0]);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add(new Param_Plane(), name, nickname, description, access, new object[] { @default });
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access, new object[0]);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add(new Param_Vector(), name, nickname, description, access, new object[] { @default });
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Line(), name, nickname, description, access, new object[0]);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access, new object[0]);
            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Circle(), name, nickname, description, access, new object[0]);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Rectangle(), name, nickname, description, access, new object[0]);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(), name, nickname, description, access, new object[0]);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access, new object[0]);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner.Params.Input) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner.Params.Output) { }
        }
    }
}
