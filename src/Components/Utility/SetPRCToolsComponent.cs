/*
 * Splices KUKA|prc set-tool commands into a tree of PRC commands, using a parallel tree of tool ID
 * strings. SolveInstance builds two lookups, one from tool ID to tool definition and one from tool
 * number to set-tool command object. It then visits each command branch and resolves the branch's
 * tool ID to a number through the definition's "kuka_kr210" machine entry. The matching command is
 * inserted into a copy of that branch. A resolved number carries forward in path order to branches
 * whose ID is empty or NONE, and IDs that cannot be resolved are reported as errors, each once,
 * after the loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using cyrolor.Types;

namespace cyrolor.Components.Utility
{
    public class SetPRCToolsComponent : GH_Component
    {
        public SetPRCToolsComponent()
            : base("Set PRC Tools", "SPT",
                  "Inject KUKA|prc set-tool commands into a PRC command tree",
                  "TalvidorRobot", "05 Utility")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("KUKA PRC Command", "KPC", "KUKA|prc command object tree to inject tool commands into", GH_ParamAccess.tree);
            pManager.AddTextParameter("TOOL ID List", "TID", "Tool ID string tree with the same structure as KUKA PRC Command", GH_ParamAccess.tree);
            pManager.AddParameter(new Params.Param_ToolDefinition(), "Tool Definition", "TD", "List of tool definitions used to resolve KUKA tool numbers", GH_ParamAccess.list);
            pManager.AddGenericParameter("KUKA Tool Command", "KTC", "List of KUKA|prc set-tool command objects (e.g. 'Set Tool 3')", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Kuka|prc Command", "Command", "KUKA|prc command tree with set-tool commands prepended to each branch", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            GH_Structure<IGH_Goo> commandTree;
            GH_Structure<GH_String> toolIdTree;
            var toolDefinitions = new List<GH_ToolDefinition>();
            var toolCommands = new List<IGH_Goo>();

            // If any input cannot be read, the solve returns without setting the output.
            if (!DA.GetDataTree(0, out commandTree)) return;
            if (!DA.GetDataTree(1, out toolIdTree)) return;
            if (!DA.GetDataList(2, toolDefinitions)) return;
            if (!DA.GetDataList(3, toolCommands)) return;

            // Lookup ignores case. A later definition with the same ToolId replaces an earlier
            // one.
            var toolDefinitionByToolId = new Dictionary<string, ToolDataModels.ToolDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var toolDefinition in toolDefinitions)
            {
                if (toolDefinition?.Value == null)
                {
                    continue;
                }
                toolDefinitionByToolId[toolDefinition.Value.ToolId] = toolDefinition.Value;
            }

            var toolCommandByNumber = new Dictionary<int, IGH_Goo>();
            foreach (var goo in toolCommands)
            {
                if (goo is null)
                {
                    continue;
                }

                string text = goo.ToString();
                // The tool number is the first run of digits in the object's text. For example,
                // "Set Tool 3" gives 3 and "Set Tool 12" gives 12. Objects whose text contains no
                // digits are ignored.
                var match = Regex.Match(text, @"\d+");
                if (!match.Success)
                {
                    continue;
                }
                int toolNumber;
                // A run of digits too large for an int fails to parse, and that command is
                // skipped.
                if (!int.TryParse(match.Value, out toolNumber))
                {
                    continue;
                }
                // If two command objects yield the same number, the later one wins.
                toolCommandByNumber[toolNumber] = goo;
            }

            var outputTree = new GH_Structure<IGH_Goo>();
            // This value persists across branches in the order of commandTree.Paths. It stays null
            // until the first ID resolves, so leading branches with no ID receive no command.
            int? lastToolNumber = null;
            var unresolvedToolIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in commandTree.Paths)
            {
                string toolId = null;
                // The ID is read from the first item of the branch with the same path. A missing
                // path or an empty branch leaves it null, which is handled like "NONE".
                if (toolIdTree.PathExists(path))
                {
                    var idBranch = toolIdTree.get_Branch(path);
                    if (idBranch != null && idBranch.Count > 0)
                    {
                        toolId = idBranch[0]?.Value;
                    }
                }

                int? toolNumber = null;
                // For example, branches with IDs "T1", "NONE" and "" all resolve to T1's number.
                if (string.IsNullOrEmpty(toolId) || toolId.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                {
                    toolNumber = lastToolNumber;
                }
                else if (toolDefinitionByToolId.TryGetValue(toolId, out ToolDataModels.ToolDefinition toolMatch)
                         && toolMatch.Machines.TryGetValue("kuka_kr210", out ToolDataModels.MachineToolRef machineRef))
                {
                    toolNumber = machineRef.ToolNumber;
                    lastToolNumber = toolNumber;
                }
                else if (!toolId.Contains("NONE"))
                {
                    // The set ignores case, so each unresolved ID is reported once, however many
                    // branches use it.
                    unresolvedToolIds.Add(toolId);
                }

                var pathItems = new List<IGH_Goo>();
                // Null items are dropped from the output branch.
                var branch = commandTree.get_Branch(path);
                if (branch != null)
                {
                    foreach (var goo in branch)
                    {
                        if (goo != null)
                        {
                            pathItems.Add(goo);
                        }
                    }
                }

                // Nothing is inserted when the number has no matching command object.
                if (toolNumber.HasValue && toolCommandByNumber.TryGetValue(toolNumber.Value, out IGH_Goo toolCommand))
                {
                    // A command is inserted only into branches with at least seven non-null items.
                    // For example, with ten items the command becomes the seventh, and the
                    // original items 7 to 10 move to positions 8 to 11. Branches of six or fewer
                    // items pass through unchanged.
                    if (pathItems.Count > 6)
                    {
                        pathItems.Insert(6, toolCommand);
                    }
                }

                outputTree.AppendRange(pathItems, path);
            }

            foreach (var unresolved in unresolvedToolIds)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Tool '{unresolved}' not found in Tool Definition list.");
            }

            DA.SetDataTree(0, outputTree);
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon => null;

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this fixed GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3f8a1c2b-d047-4e91-b856-7a3c5f9e0d12");
    }
}
