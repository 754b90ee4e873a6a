/*
 * Tool inventory made of four Grasshopper trees of tool definitions plus a flat ToolList, with
 * copy and text-summary helpers. The copy constructor, used by Clone, duplicates each tree and
 * clones each list item. GetSummary writes a header for the list, one line per tool, and then a
 * section per tree from DescribeTree. ToString wraps the compact summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Grasshopper.Kernel.Data;
using cyrolor.ToolDataModels;
using cyrolor.Types;

namespace cyrolor.DataModels
{
    /// <summary>
    /// Tool inventory. Four trees:
    ///   CutTools     — saws
    ///   RouteTools   — millers
    ///   DrillTools   — drills
    ///   SurfaceTools — surface cutters
    /// Plus the flat ToolList.
    /// </summary>
    public class ToolSet : ICloneable
    {
        public GH_Structure<GH_ToolDefinition> CutTools { get; set; } = new GH_Structure<GH_ToolDefinition>();
        public GH_Structure<GH_ToolDefinition> RouteTools { get; set; } = new GH_Structure<GH_ToolDefinition>();
        public GH_Structure<GH_ToolDefinition> DrillTools { get; set; } = new GH_Structure<GH_ToolDefinition>();
        public GH_Structure<GH_ToolDefinition> SurfaceTools { get; set; } = new GH_Structure<GH_ToolDefinition>();
        public List<ToolDefinition> ToolList { get; set; } = new List<ToolDefinition>();

        public ToolSet() { }

        public ToolSet(ToolSet other)
        {
            // Duplicate copies each tree, and a null tree or list in the source becomes an empty
            // one in the copy.
            CutTools = other.CutTools?.Duplicate() ?? new GH_Structure<GH_ToolDefinition>();
            RouteTools = other.RouteTools?.Duplicate() ?? new GH_Structure<GH_ToolDefinition>();
            DrillTools = other.DrillTools?.Duplicate() ?? new GH_Structure<GH_ToolDefinition>();
            SurfaceTools = other.SurfaceTools?.Duplicate() ?? new GH_Structure<GH_ToolDefinition>();
            ToolList = other.ToolList?.Select(t => (ToolDefinition)t.Clone()).ToList() ?? new List<ToolDefinition>();
        }

        public object Clone() { return new ToolSet(this); }

        /// <summary>Compact one-line summary.</summary>
        public string GetCompactSummary()
        {
            int total = ToolList?.Count ?? 0;
            // Each physical type appears once, in order of first appearance. For example, tools of
            // types A, A, B give "3 tools (A, B)".
            var types = ToolList?.Select(t => t.Physical.Type.ToString()).Distinct() ?? Enumerable.Empty<string>();
            return string.Format("{0} tools ({1})", total, string.Join(", ", types));
        }

        /// <summary>Detailed multi-line summary.</summary>
        public string GetSummary()
        {
            var sb = new StringBuilder();
            int totalValues = ToolList?.Count ?? 0;
            sb.Append(string.Format("ToolList: {0} tool(s)", totalValues));
            if (totalValues > 0)
            {
                // Both branches end the header with a line break, so the tree sections always
                // start on a new line.
                sb.AppendLine();
                foreach (var t in ToolList)
                    sb.AppendLine("  - " + DescribeTool(t));
            }
            else
            {
                sb.AppendLine(" (empty — fallback matching disabled)");
            }

            sb.Append(DescribeTree("CutTools  (CT)", CutTools));
            sb.Append(DescribeTree("RouteTools(RT)", RouteTools));
            sb.Append(DescribeTree("DrillTools(DT)", DrillTools));
            sb.Append(DescribeTree("SurfaceTools(ST)", SurfaceTools));

            // TrimEnd removes the line break left by the last tree section.
            return sb.ToString().TrimEnd();
        }

        private static string DescribeTool(ToolDefinition t)
        {
            if (t == null) return "(null)";
            // A missing id prints "?". A null Physical prints type "?" and diameter 0. For
            // example, id T1 with diameter 12 gives "T1 [type, d=12.0mm]".
            string id = string.IsNullOrEmpty(t.ToolId) ? "?" : t.ToolId;
            string type = t.Physical?.Type.ToString() ?? "?";
            double dia = t.Physical?.Diameter ?? 0;
            return string.Format("{0} [{1}, d={2:F1}mm]", id, type, dia);
        }

        private static string DescribeTree(string label, GH_Structure<GH_ToolDefinition> tree)
        {
            var sb = new StringBuilder();
            // A null tree reads as zero items and is reported like an empty one.
            int total = tree?.DataCount ?? 0;
            int branches = tree?.PathCount ?? 0;
            sb.Append(label + ": ");
            if (total == 0)
            {
                sb.AppendLine("(empty — falls back to ToolList by type)");
                return sb.ToString();
            }
            sb.AppendLine(string.Format("{0} tool(s) over {1} branch(es)", total, branches));
            foreach (var path in tree.Paths)
            {
                var branch = tree.Branch(path);
                // Empty branches are left out of the listing, though PathCount above still counts
                // them.
                if (branch == null || branch.Count == 0) continue;
                var ids = new List<string>();
                foreach (var item in branch)
                {
                    // Items with no value print "(null)", and a null ToolId prints "?".
                    if (item is GH_ToolDefinition gh && gh.Value != null) ids.Add(gh.Value.ToolId ?? "?");
                    else ids.Add("(null)");
                }
                // Each branch line shows the path in Grasshopper's braced form, for example
                // "{0;1}", followed by its tool ids.
                sb.AppendLine(string.Format("  {0}: [{1}]", path, string.Join(", ", ids)));
            }
            return sb.ToString();
        }

        public override string ToString() { return "ToolSet(" + GetCompactSummary() + ")"; }
    }
}
