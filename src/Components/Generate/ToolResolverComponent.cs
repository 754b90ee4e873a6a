/*
 * Bundles the tool inputs into a single ToolSet for a later component named NestISO. A flat
 * ToolList is required and acts as the fallback, while four optional trees carry tools per cut
 * line, route, drill point and surface, stored as trees without any matching done here. After
 * building the set it checks which tool types the list covers and adds remarks for Saw, Endmill or
 * Drill if one is absent. The set goes out wrapped as goo with a text summary produced by the set
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using cyrolor.DataModels;
using cyrolor.Params;
using cyrolor.ToolDataModels;
using cyrolor.Types;

namespace cyrolor.Components.Generate
{
    /// <summary>
    /// Collects tool inputs and produces a ToolSet for NestISO.
    /// </summary>
    public class ToolResolverComponent : GH_Component
    {
        public ToolResolverComponent()
            : base("Tool Resolver", "ToolRes",
                "Collect tool inputs into a ToolSet for NestISO. ToolList provides fallback matching for all geometry types.",
                "TalvidorRobot", "04 Generate") { }

        /// <summary>
        /// Index 0 stays required; indices 1 to 4, the per-geometry trees, may be left unconnected.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_ToolDefinition(),
                "ToolList", "TL", "Fallback tool list (type auto-match + circle diameter matching)", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ToolDefinition(),
                "CutTools", "CT", "Tool per cut line (tree, broadcasts)", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ToolDefinition(),
                "RouteTools", "RT", "Tool per route curve (tree, broadcasts)", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ToolDefinition(),
                "DrillTools", "DT", "Tool per drill point (tree, broadcasts)", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ToolDefinition(),
                "SurfaceTools", "ST", "Tool per surface (tree, broadcasts)", GH_ParamAccess.tree);

            for (int i = 1; i <= 4; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_ToolSet(),
                "ToolSet", "TS", "Tool set for NestISO", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Tool summary", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads the list through DA but the four trees through GetTree, so the whole trees reach
        /// the ToolSet with their branch structure intact.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }

            var toolList = new List<ToolDefinition>();
            DA.GetDataList(0, toolList);

            // An empty ToolList stops the solve with a warning and no ToolSet output, even if
            // per-geometry trees are wired.
            if (toolList.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools in ToolList");
                return;
            }

            var toolSet = new ToolSet
            {
                ToolList = toolList,
                CutTools = GetTree<GH_ToolDefinition>(1),
                RouteTools = GetTree<GH_ToolDefinition>(2),
                DrillTools = GetTree<GH_ToolDefinition>(3),
                SurfaceTools = GetTree<GH_ToolDefinition>(4),
            };

            // Note missing tool types
            var toolTypes = toolList.Select(t => t.Physical.Type).Distinct().ToList();
            // These are remarks only: the ToolSet is still output, and whether a missing type
            // matters depends on the per-geometry trees.
            if (!toolTypes.Contains(ToolType.Saw))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No Saw tool in ToolList — CutLines will need CutTools");
            if (!toolTypes.Contains(ToolType.Endmill))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No Endmill in ToolList — Routes/Surfaces will need per-geometry tools");
            if (!toolTypes.Contains(ToolType.Drill))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No Drill in ToolList — circles may fall back to Endmill routing");

            DA.SetData(0, new GH_ToolSet(toolSet));
            DA.SetData(1, toolSet.GetSummary());
        }

        /// <summary>
        /// Returns an empty tree when the input has no data or its data is not a structure of T, so
        /// the ToolSet never receives a null tree.
        /// </summary>
        private GH_Structure<T> GetTree<T>(int index) where T : IGH_Goo
        {
            var param = Params.Input[index];
            if (param.VolatileDataCount == 0)
                return new GH_Structure<T>();
            return param.VolatileData as GH_Structure<T> ?? new GH_Structure<T>();
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon
        {
            get
            {
                // A missing embedded icon yields null rather than an exception.
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-toolresolver.png");
                if (stream == null) return null;
                return new Bitmap(stream);
            }
        }
        /// <summary>
        /// Fixed identifier Grasshopper uses to reconnect saved definitions to this component; it
        /// must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B2C3D4-E5F6-7890-ABCD-200000000003");
    }
}
