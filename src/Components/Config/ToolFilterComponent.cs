/*
 * Narrows a tool list to the IDs named on the Filter input and reports a summary, with warnings
 * for IDs that match nothing; when no filter IDs arrive, every tool is passed through. Each solve
 * that receives tools records their distinct IDs in _cachedToolIds. The context-menu command
 * builds a checklist ValueList from that cache and wires it to the Filter input. After each solve,
 * any checklist already feeding that input is rebuilt to match the cache while keeping its ticks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using cyrolor.Params;
using cyrolor.ToolDataModels;
using cyrolor.Types;

namespace cyrolor.Components.Config
{
    /// <summary>
    /// Filters a list of ToolDefinitions by tool IDs, returning only mounted/available tools.
    /// Uses case-insensitive ID matching. Returns empty list with warning if no tools match.
    /// Right-click component → "Create Tool Selector" to auto-populate a ValueList with tool IDs.
    /// </summary>
    public class ToolFilterComponent : GH_Component
    {
        /// <summary>
        /// Holds the distinct IDs from the last solve that received tools, and is read by the menu
        /// command and by AfterSolveInstance. An early return for missing tools leaves the previous
        /// IDs in place.
        /// </summary>
        private List<string> _cachedToolIds = new List<string>();

        public ToolFilterComponent()
            : base("Tool Filter", "ToolFilt",
                   "Filter tool list by tool IDs to select currently mounted tools. Double-click Filter input or connect a ValueList to select tools.",
                   "TalvidorRobot", "02 Config") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_ToolDefinition(), "Tools", "T", "Full tool list from ToolLoader", GH_ParamAccess.list);
            pManager.AddTextParameter("Filter", "F", "Tool IDs to keep. Unconnected = pass all. Right-click component -> Create Tool Selector to auto-populate.", GH_ParamAccess.list);

            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_ToolDefinition(), "Tools", "T", "Filtered tool definitions", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Filter summary", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }

            var toolsWrapped = new List<GH_ToolDefinition>();
            if (!DA.GetDataList(0, toolsWrapped) || toolsWrapped.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools provided");
                return;
            }

            // Distinct is case-sensitive, so IDs that differ only in case stay separate entries
            // here, even though the filtering below ignores case.
            _cachedToolIds = toolsWrapped
                .Where(t => t.Value != null)
                .Select(t => t.Value.ToolId)
                .Distinct()
                .ToList();

            var filterIds = new List<string>();
            DA.GetDataList(1, filterIds);

            // With no filter IDs, every wrapped tool is forwarded unchanged, including entries
            // whose Value is null, and the summary lists the cached IDs.
            if (filterIds.Count == 0)
            {
                DA.SetDataList(0, toolsWrapped);
                string allIds = string.Join(", ", _cachedToolIds);
                DA.SetData(1, $"{toolsWrapped.Count} tools (no filter): {allIds}");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No filter applied - all tools passed through");
                return;
            }

            // Matching ignores case, so a filter of "r10" keeps a tool whose ID is "R10".
            var filterSet = new HashSet<string>(filterIds, StringComparer.OrdinalIgnoreCase);

            var matched = new List<GH_ToolDefinition>();
            var matchedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The output keeps the input order, and a tool ID that appears twice in the tool list
            // yields both tools.
            foreach (var t in toolsWrapped)
            {
                if (t.Value != null && filterSet.Contains(t.Value.ToolId))
                {
                    matched.Add(t);
                    matchedIds.Add(t.Value.ToolId);
                }
            }

            // Each filter ID without a match gets its own warning, so an unmatched ID that is
            // repeated warns once per repetition.
            foreach (var filterId in filterIds)
            {
                if (!matchedIds.Contains(filterId))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Filter ID '{filterId}' not found in tool list");
            }

            // An empty result still sets both outputs, so downstream nodes receive an empty list
            // rather than nothing.
            if (matched.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools matched the filter");

            DA.SetDataList(0, matched);

            var matchedNames = string.Join(", ", matched.Where(m => m.Value != null).Select(m => m.Value.ToolId));
            DA.SetData(1, $"{matched.Count} of {toolsWrapped.Count} tools: {matchedNames}");
        }

        public override bool AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            Menu_AppendSeparator(menu);
            // The command stays greyed out until a solve has cached at least one tool ID.
            Menu_AppendItem(menu, "Create Tool Selector", OnCreateValueList, _cachedToolIds.Count > 0);
            return true;
        }

        private void OnCreateValueList(object sender, EventArgs e)
        {
            if (_cachedToolIds.Count == 0)
                return;

            var doc = OnPingDocument();
            if (doc == null)
                return;

            // Each item's expression is the ID in double quotes, so the list outputs it as text.
            // Every item starts ticked, so the new list initially keeps all tools.
            var valueList = new GH_ValueList();
            valueList.CreateAttributes();
            valueList.Name = "Mounted Tools";
            valueList.NickName = "Tools";
            valueList.ListMode = GH_ValueListMode.CheckList;

            valueList.ListItems.Clear();
            foreach (var id in _cachedToolIds)
            {
                var item = new GH_ValueListItem(id, $"\"{id}\"");
                item.Selected = true;
                valueList.ListItems.Add(item);
            }

            var filterInput = Params.Input[1];
            // The list is placed 250 units left of this component and level with the Filter
            // input's grip.
            float x = Attributes.Pivot.X - 250.0f;
            float y = filterInput.Attributes.Pivot.Y - 10.0f;
            valueList.Attributes.Pivot = new PointF(x, y);

            // The list is added to the document before it is wired as a source; a new solution
            // then runs so the filter takes effect at once.
            doc.AddObject(valueList, false, int.MaxValue);
            filterInput.AddSource(valueList);
            doc.NewSolution(false);
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();

            if (_cachedToolIds.Count == 0)
                return;

            var filterInput = Params.Input[1];
            foreach (var source in filterInput.Sources)
            {
                if (source is GH_ValueList vl && vl.ListMode == GH_ValueListMode.CheckList)
                {
                    // Both sets compare by Name and are case-sensitive, so a change of case in a
                    // tool ID also triggers a rebuild.
                    var currentIds = new HashSet<string>(vl.ListItems.Select(i => i.Name));
                    var cachedIds = new HashSet<string>(_cachedToolIds);

                    // Rebuilt only when the ID set differs, which avoids expiring the list every
                    // solve and looping. The rebuild waits for the end of this solution, as
                    // nothing may expire during one; the scheduled solution then applies it.
                    if (!currentIds.SetEquals(cachedIds))
                    {
                        OnPingDocument()?.ScheduleSolution(1, d =>
                        {
                            // Ticks carry over by name. IDs new to the cache start unticked, and
                            // IDs no longer present are dropped.
                            var selectedNames = new HashSet<string>(vl.SelectedItems.Select(i => i.Name));

                            vl.ListItems.Clear();
                            foreach (var id in _cachedToolIds)
                            {
                                var item = new GH_ValueListItem(id, $"\"{id}\"");
                                item.Selected = selectedNames.Contains(id);
                                vl.ListItems.Add(item);
                            }
                            vl.ExpireSolution(false);
                        });
                    }
                }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-toolfilter.png");
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        public override Guid ComponentGuid =>
            new Guid("f7a3b1c2-d4e5-6789-abcd-300000000001");
    }
}
