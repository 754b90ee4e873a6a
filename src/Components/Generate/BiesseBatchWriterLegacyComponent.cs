/*
 * Turns per-sheet nesting geometry into Biesse ISO programs, one per sheet branch, and can save
 * each program to disk. SolveInstance reads every input tree once and then walks the sheet paths
 * in sorted order. For each path it gathers the matching branches of cut lines, route curves,
 * drill points, surfaces and circles. It resolves a tool for each item from the parallel tool tree
 * or the fallback list, and builds operations through BatchFabOpFactory. The operations are
 * sorted, wrapped in a FabOperationList with the sheet's material, and passed to BiesseISOWriter
 * with a NestConfig built from the same inputs for every sheet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using cyrolor.DataModels;
using cyrolor.ToolDataModels;
using cyrolor.Types;
using cyrolor.Utilities;

namespace cyrolor.Components.Generate
{
    using Path = System.IO.Path;

    /// <summary>
    /// Unified batch ISO writer: accepts per-sheet geometry trees + shared tool definitions.
    /// Uses standard FabOperationSorter + BiesseISOWriter pipeline.
    /// </summary>
    [System.Obsolete("Use the new 4-pin NestISO with GeometryCollector + ToolResolver + MachineConfig")]
    public class BiesseBatchWriterLegacyComponent : GH_Component
    {
        /// <summary>
        /// Sets the display name, nickname, description, tab and panel under which the component
        /// appears.
        /// </summary>
        public BiesseBatchWriterLegacyComponent()
            : base("Nesting Batch ISO (Legacy)", "NestISO_v1",
                   "[Deprecated] 22-pin legacy version. Use GeoColl + ToolRes + MCfg + NestISO instead.",
                   "TalvidorRobot", "04 Generate")
        {
        }

        /// <summary>
        /// SolveInstance reads inputs by number, so the registration order fixes every index.
        /// Inserting or reordering a parameter here shifts the indices used below, in the Optional
        /// settings and in SolveInstance.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // === Geometry (per-sheet trees, branch{i} = sheet i) ===
            pManager.AddRectangleParameter("Sheets", "Sh", "Nesting sheet rectangles (tree: branches=sheets)", GH_ParamAccess.tree);
            // Geometry trees are matched to sheets by path: a branch is used only when its path
            // equals a sheet path exactly.
            pManager.AddLineParameter("CutLines", "CL", "Saw cut lines per sheet (tree)", GH_ParamAccess.tree);
            // Each tool tree sits beside its geometry tree. Within a sheet path, tool item j
            // serves geometry item j, and a shorter branch falls back to its first tool.
            pManager.AddParameter(new Params.Param_ToolDefinition(), "CutTools", "CT", "Tool per cut line (tree, broadcasts)", GH_ParamAccess.tree);
            pManager.AddCurveParameter("RouteCurves", "RC", "Routing curves per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddParameter(new Params.Param_ToolDefinition(), "RouteTools", "RT", "Tool per route curve (tree)", GH_ParamAccess.tree);
            pManager.AddPointParameter("DrillPoints", "DP", "Drill positions per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddParameter(new Params.Param_ToolDefinition(), "DrillTools", "DT", "Tool per drill point (tree)", GH_ParamAccess.tree);

            // === Tools (shared definitions) ===
            pManager.AddParameter(new Params.Param_ToolDefinition(), "ToolList", "TL", "Fallback tool list", GH_ParamAccess.list);

            // === Config ===
            pManager.AddGenericParameter("Profile", "Prof", "Machine profile", GH_ParamAccess.item);
            // Thickness, Overrun, Origin, Prefix and Write carry defaults, so they still resolve
            // when left unconnected. Sheets and Profile have no default and are not made optional.
            pManager.AddTextParameter("Directory", "Dir", "Output directory path", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddNumberParameter("Overrun", "OR", "Saw overrun distance (mm)", GH_ParamAccess.item, 150.0);
            pManager.AddIntegerParameter("Origin", "O", "Biesse origin PUOS (1 or 5)", GH_ParamAccess.item, 5);
            pManager.AddTextParameter("Prefix", "Pre", "Filename prefix", GH_ParamAccess.item, "sheet");
            pManager.AddBooleanParameter("Write", "W", "Trigger write to disk", GH_ParamAccess.item, false);
            pManager.AddTextParameter("Attrezzaggio", "Attr", "Path to ATTREZZAGGIO template file (optional, machine-specific)", GH_ParamAccess.item);

            // === Z-strategy extensions ===
            pManager.AddVectorParameter("SawNormals", "SN", "Saw cut normals per line (tree, default vertical)", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Surfaces", "Srf", "Pocket surfaces per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddParameter(new Params.Param_ToolDefinition(), "SurfaceTools", "ST", "Tool per surface (tree)", GH_ParamAccess.tree);

            // === Circle z-strategy ===
            pManager.AddCircleParameter("TopCircles", "TC", "Top-face circles per sheet (tree, auto diameter match)", GH_ParamAccess.tree);
            pManager.AddCircleParameter("BottomCircles", "BC", "Bottom-face circles per sheet (tree, depth+normal from top-bottom pair)", GH_ParamAccess.tree);

            // === DrillPoint normal ===
            pManager.AddVectorParameter("DrillNormals", "DN", "Drill normals per DrillPoint (tree, default vertical)", GH_ParamAccess.tree);

            // Make geometry and tool inputs optional
            for (int i = 1; i <= 7; i++) pManager[i].Optional = true;
            // Together with the loop above, indices 1 to 7 (CutLines through ToolList) become
            // optional, while Sheets at 0 and Profile at 8 stay required.
            pManager[9].Optional = true; // Directory
            pManager[15].Optional = true; // Attrezzaggio
            // Z-strategy extensions optional
            pManager[16].Optional = true; // SawNormals
            pManager[17].Optional = true; // Surfaces
            pManager[18].Optional = true; // SurfaceTools
            pManager[19].Optional = true; // TopCircles
            pManager[20].Optional = true; // BottomCircles
            pManager[21].Optional = true; // DrillNormals
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // ISO, FilePaths and Status get one entry per sheet that reaches the writer, in sorted
            // path order, so their items line up index for index.
            pManager.AddTextParameter("ISO", "ISO", "Generated ISO text per sheet", GH_ParamAccess.list);
            pManager.AddTextParameter("FilePaths", "FP", "Written file paths", GH_ParamAccess.list);
            // Operation branches reuse each sheet's path, so the results can be matched back to
            // the input sheet tree.
            pManager.AddParameter(new Params.Param_FabOperation(), "Operations", "Ops", "Operations per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddTextParameter("Status", "S", "Processing summary per sheet", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license check runs before any input is read, so an unlicensed run sets no
            // outputs.
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            // === Read geometry trees ===
            var sheetTree = GetInputTree<GH_Rectangle>(0);
            var cutLineTree = GetInputTree<GH_Line>(1);
            var cutToolTree = GetInputTree<GH_ToolDefinition>(2);
            var routeCurveTree = GetInputTree<GH_Curve>(3);
            var routeToolTree = GetInputTree<GH_ToolDefinition>(4);
            var drillPointTree = GetInputTree<GH_Point>(5);
            var drillToolTree = GetInputTree<GH_ToolDefinition>(6);

            var toolDefs = new List<ToolDefinition>();
            // ToolList is the fallback pool. FindToolByType picks from it when a tool tree yields
            // nothing for an item, and the circle factory receives it directly.
            DA.GetDataList(7, toolDefs);

            MachineProfile profile = null;
            // Without a profile the solve stops here, before any sheet is processed and without
            // setting outputs.
            if (!DA.GetData(8, ref profile)) return;

            string directory = null;
            DA.GetData(9, ref directory);

            double thickness = 24.0;
            DA.GetData(10, ref thickness);

            double overrun = 150.0;
            DA.GetData(11, ref overrun);

            int originInt = 5;
            DA.GetData(12, ref originInt);

            string prefix = "sheet";
            DA.GetData(13, ref prefix);

            bool write = false;
            DA.GetData(14, ref write);

            // === Attrezzaggio template (read once, pass to every sheet) ===
            string attrezzaggioPath = null;
            DA.GetData(15, ref attrezzaggioPath);
            string attrezzaggioTemplate = null;
            // An empty path, or one that names no existing file, leaves the template null without
            // a message. Otherwise the text is read once and the same string goes to every sheet's
            // writer.
            if (!string.IsNullOrEmpty(attrezzaggioPath) && System.IO.File.Exists(attrezzaggioPath))
                attrezzaggioTemplate = System.IO.File.ReadAllText(attrezzaggioPath);

            // === Read Z-strategy extension trees (optional, may be empty) ===
            var sawNormTree = GetInputTree<GH_Vector>(16);
            var surfaceTree = GetInputTree<GH_Brep>(17);
            var surfaceToolTree = GetInputTree<GH_ToolDefinition>(18);
            // === Circle z-strategy + DrillPoint normal ===
            var topCircleTree = GetInputTree<GH_Circle>(19);
            var bottomCircleTree = GetInputTree<GH_Circle>(20);
            var drillNormTree = GetInputTree<GH_Vector>(21);

            // === Validate ===
            if (sheetTree.PathCount == 0)
            {
                // An empty sheet tree returns before any output is set, so downstream components
                // get no data rather than empty lists.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No sheet rectangles provided");
                return;
            }

            // === Per-sheet processing ===
            var isoTexts = new List<string>();
            var filePaths = new List<string>();
            var statusMessages = new List<string>();
            var allOps = new GH_Structure<GH_FabOperation>();

            // Sort paths for deterministic sheet numbering
            var sheetPaths = sheetTree.Paths.OrderBy(p => p).ToList();
            // Paths are ordered by GH_Path comparison, for example {0;0} before {0;1} before {1}.
            // The counter advances for every sorted path, including skipped empty branches, so
            // with an empty second branch the files are numbered _001 and _003.
            int fileCounter = 0;

            foreach (var sheetPath in sheetPaths)
            {
                fileCounter++;
                var sheetBranch = sheetTree.get_Branch(sheetPath);
                // An empty sheet branch is skipped entirely. It adds no ISO, path or status entry
                // and no operations.
                if (sheetBranch == null || sheetBranch.Count == 0) continue;

                // Only the first rectangle in the branch is used; any others are ignored.
                var rect = sheetBranch[0].Value;

                // The rectangle's X extent becomes Width and its Y extent becomes Length.
                // Thickness and origin come from the shared inputs, so all sheets use one
                // thickness.
                var matDef = new MaterialDef
                {
                    Width = rect.Width,
                    Length = rect.Height,
                    Thickness = thickness,
                    OriginNumber = originInt
                };

                var ops = new List<FabOperation>();
                var opsCounts = new List<string>();
                // Order numbers follow creation order across categories (saw, route, drill,
                // surface, circle) and restart at zero for each sheet.
                int orderCounter = 0;

                // --- Saw ops ---
                var cutLines = GetBranchValues(cutLineTree, sheetPath, g => g.Value);
                if (cutLines.Count > 0)
                {
                    int sawCount = 0;
                    for (int j = 0; j < cutLines.Count; j++)
                    {
                        // The lookup chain for each line is: tool tree item j, else that branch's
                        // first tool, else the first Saw in ToolList. A line with no tool is
                        // skipped with a warning and uses no order number.
                        var tool = ResolveToolFromTree(cutToolTree, sheetPath, j)
                                  ?? BatchFabOpFactory.FindToolByType(toolDefs, ToolType.Saw);
                        if (tool == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"No Saw tool for CutLine[{j}] at {sheetPath}");
                            continue;
                        }
                        var normals = GetBranchValues(sawNormTree, sheetPath, g => g.Value);
                        // Normals pair with lines by index. A line beyond the end of the normal
                        // branch gets (0,0,-1), a straight downward cut.
                        Rhino.Geometry.Vector3d sawNormal = j < normals.Count ? normals[j] : new Rhino.Geometry.Vector3d(0, 0, -1);
                        ops.Add(BatchFabOpFactory.CreateSawOp(cutLines[j], sawNormal, tool, thickness, overrun, orderCounter++));
                        sawCount++;
                    }
                    if (sawCount > 0) opsCounts.Add($"Saw:{sawCount}");
                }

                // --- Route ops ---
                var routeCurves = GetBranchValues(routeCurveTree, sheetPath, g => g.Value);
                if (routeCurves.Count > 0)
                {
                    int routeCount = 0;
                    for (int j = 0; j < routeCurves.Count; j++)
                    {
                        // Route curves use the same lookup chain, falling back to the first
                        // Endmill in ToolList.
                        var tool = ResolveToolFromTree(routeToolTree, sheetPath, j)
                                  ?? BatchFabOpFactory.FindToolByType(toolDefs, ToolType.Endmill);
                        if (tool == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"No Endmill for RouteCurve[{j}] at {sheetPath}");
                            continue;
                        }
                        ops.Add(BatchFabOpFactory.CreateRouteOp(routeCurves[j], tool, thickness, orderCounter++));
                        routeCount++;
                    }
                    if (routeCount > 0) opsCounts.Add($"Route:{routeCount}");
                }

                // --- Drill ops ---
                var drillPoints = GetBranchValues(drillPointTree, sheetPath, g => g.Value);
                if (drillPoints.Count > 0)
                {
                    int drillCount = 0;
                    for (int j = 0; j < drillPoints.Count; j++)
                    {
                        var tool = ResolveToolFromTree(drillToolTree, sheetPath, j)
                                  ?? BatchFabOpFactory.FindToolByType(toolDefs, ToolType.Drill);
                        if (tool == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"No Drill tool for DrillPoint[{j}] at {sheetPath}");
                            continue;
                        }
                        var dpNormals = GetBranchValues(drillNormTree, sheetPath, g => g.Value);
                        // Drill normals pair with points by index, with the same downward default
                        // as saw normals.
                        Rhino.Geometry.Vector3d drillNormal = j < dpNormals.Count ? dpNormals[j] : new Rhino.Geometry.Vector3d(0, 0, -1);
                        // Drill depth is always 2 mm beyond the panel thickness, whatever the
                        // tool; for example, 24 mm thickness gives 26 mm.
                        double drillDepth = thickness + 2.0;
                        ops.Add(BatchFabOpFactory.CreateDrillOp(drillPoints[j], drillNormal, tool, drillDepth, orderCounter++));
                        drillCount++;
                    }
                    if (drillCount > 0) opsCounts.Add($"Drill:{drillCount}");
                }

                // --- Surface ops ---
                var surfaces = GetBranchValues(surfaceTree, sheetPath, g => g.Value);
                if (surfaces.Count > 0)
                {
                    int surfCount = 0;
                    for (int j = 0; j < surfaces.Count; j++)
                    {
                        // Surfaces share the Endmill fallback with route curves, so one ToolList
                        // entry serves both when their tool trees are empty.
                        var tool = ResolveToolFromTree(surfaceToolTree, sheetPath, j)
                                  ?? BatchFabOpFactory.FindToolByType(toolDefs, ToolType.Endmill);
                        if (tool == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"No Endmill for Surface[{j}] at {sheetPath}");
                            continue;
                        }
                        ops.Add(BatchFabOpFactory.CreateSurfaceOp(surfaces[j], tool, thickness, orderCounter++));
                        surfCount++;
                    }
                    if (surfCount > 0) opsCounts.Add($"Surface:{surfCount}");
                }

                // --- Circle ops ---
                var topCircles = GetBranchValues(topCircleTree, sheetPath, g => g.Value);
                if (topCircles.Count > 0)
                {
                    // Bottom circles pair with top circles by index only. Extra bottom circles are
                    // ignored, and a top circle with no partner passes null.
                    var bottomCircles = GetBranchValues(bottomCircleTree, sheetPath, g => g.Value);
                    int circleCount = 0;
                    for (int j = 0; j < topCircles.Count; j++)
                    {
                        Rhino.Geometry.Circle? bottomCircle = j < bottomCircles.Count ? bottomCircles[j] : null;
                        // The circle factory chooses the tool from ToolList itself; there is no
                        // per-circle tool tree. orderCounter advances when the argument is
                        // evaluated, so a circle that returns null still uses up an order number.
                        var circleOp = BatchFabOpFactory.CreateCircleDrillOrRouteOp(
                            topCircles[j],
                            bottomCircle,
                            toolDefs,
                            thickness,
                            orderCounter++);
                        if (circleOp == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"No matching tool for Circle[{j}] (d={topCircles[j].Radius * 2:F1}mm) at {sheetPath}");
                            continue;
                        }
                        ops.Add(circleOp);
                        circleCount++;
                    }
                    if (circleCount > 0) opsCounts.Add($"Circle:{circleCount}");
                }

                // Sort by operation priority
                var sortedOps = FabOperationSorter.Sort(ops);

                // Build FabOperationList
                var opList = new FabOperationList(matDef);
                // Operations enter the list in the sorter's order, so their position no longer
                // follows orderCounter's creation order.
                foreach (var op in sortedOps)
                    opList.Add(op);

                // Write ISO
                try
                {
                    // A new NestConfig is built for each sheet from the same inputs, so the
                    // operation list is the only thing that differs between sheets.
                    var cfg = new NestConfig
                    {
                        Thickness = thickness,
                        Overrun = overrun,
                        Origin = originInt,
                        Profile = profile,
                        Prefix = prefix,
                        Directory = directory,
                    };
                    var writer = new Writers.BiesseISOWriter(opList, cfg, attrezzaggioTemplate);
                    // If Generate throws, the catch below records the error for this sheet and the
                    // loop moves on to the next one.
                    string iso = writer.Generate();
                    isoTexts.Add(iso);

                    // Tree structure
                    foreach (var op in sortedOps)
                        allOps.Append(new GH_FabOperation(op), sheetPath);

                    // Write to file if requested
                    if (write && !string.IsNullOrEmpty(directory))
                    {
                        // The directory, with any missing parent folders, is created the first
                        // time a file is written into it.
                        if (!Directory.Exists(directory))
                            Directory.CreateDirectory(directory);

                        // D3 pads the counter to three digits: prefix sheet with counter 7 gives
                        // sheet_007.iso, and counts above 999 get more digits. WriteAllText
                        // replaces any existing file of that name.
                        string filename = $"{prefix}_{fileCounter:D3}.iso";
                        string fullPath = Path.Combine(directory, filename);
                        File.WriteAllText(fullPath, iso);
                        filePaths.Add(fullPath);

                        statusMessages.Add(
                            $"Sheet {sheetPath}: {sortedOps.Count} ops ({string.Join(", ", opsCounts)}) → {filename}");
                    }
                    else
                    {
                        // When nothing is written, an empty string keeps FilePaths aligned with
                        // ISO.
                        filePaths.Add("");
                        statusMessages.Add(
                            $"Sheet {sheetPath}: {sortedOps.Count} ops ({string.Join(", ", opsCounts)})");
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the writer or from file access appear as component errors but do
                    // not stop later sheets.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Sheet {sheetPath}: {ex.Message}");
                    isoTexts.Add("");
                    filePaths.Add("");
                    statusMessages.Add($"Sheet {sheetPath}: ERROR - {ex.Message}");
                }
            }

            // === Set outputs ===
            DA.SetDataList(0, isoTexts);
            DA.SetDataList(1, filePaths);
            // The operation tree holds only sheets whose ISO text was generated without an
            // exception.
            DA.SetDataTree(2, allOps);
            DA.SetDataList(3, statusMessages);

            // This warning comes after the outputs are set, so ISO text is still delivered when
            // Write is on but no directory is given.
            if (write && string.IsNullOrEmpty(directory))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Write=true but no Directory specified");
        }

        // === Helpers ===

        private GH_Structure<T> GetInputTree<T>(int index) where T : IGH_Goo
        {
            // Reads the parameter's volatile data directly rather than through DA, so the whole
            // tree is available. If that data is not a GH_Structure of exactly T, an empty tree
            // comes back instead of null.
            var param = Params.Input[index];
            if (param.VolatileDataCount == 0)
                return new GH_Structure<T>();
            return param.VolatileData as GH_Structure<T> ?? new GH_Structure<T>();
        }

        /// <summary>
        /// Copies one branch into plain values. A missing path gives an empty list. Items that are
        /// not TGoo, including null entries, are dropped, which shifts later indices relative to
        /// the source branch and so changes index pairing with normals or circles.
        /// </summary>
        private static List<TOut> GetBranchValues<TGoo, TOut>(GH_Structure<TGoo> tree, GH_Path path, Func<TGoo, TOut> convert) where TGoo : IGH_Goo
        {
            var result = new List<TOut>();
            if (tree == null || !tree.PathExists(path))
                return result;
            foreach (var item in tree.get_Branch(path))
            {
                if (item is TGoo typed)
                    result.Add(convert(typed));
            }
            return result;
        }

        /// <summary>
        /// Returns the tool at index, or the branch's first tool when the index is past the end or
        /// that item is not a tool. For example, a branch holding one tool serves all five lines of
        /// a sheet. Null tells the caller to try ToolList.
        /// </summary>
        private static ToolDefinition ResolveToolFromTree(GH_Structure<GH_ToolDefinition> toolTree, GH_Path path, int index)
        {
            if (toolTree == null || !toolTree.PathExists(path))
                return null;
            var branch = toolTree.get_Branch(path);
            if (branch == null || branch.Count == 0)
                return null;
            // Try matching by index first
            if (index < branch.Count)
            {
                if (branch[index] is GH_ToolDefinition gt)
                    return gt.Value;
            }
            // Fallback: first tool in branch
            if (branch[0] is GH_ToolDefinition first)
                return first.Value;
            return null;
        }

        /// <summary>
        /// Loads the icon from an embedded resource; if the resource is missing, the component
        /// shows no icon.
        /// </summary>
        protected override Bitmap Icon =>
            GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-biesseiso.png") is { } stream
                ? new Bitmap(stream)
                : null;
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar, while documents that already
        /// contain it still load.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Saved documents locate this component by its GUID, so a changed value would break
        /// existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f7a3b1c2-d4e5-6f78-9a0b-c1d2e3f4a5b6");
    }
}
