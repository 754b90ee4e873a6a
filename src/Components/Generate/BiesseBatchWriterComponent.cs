/*
 * Builds one Biesse ISO program per nesting sheet from three bundles: per-sheet geometry trees,
 * per-sheet tool trees and a machine config. It can also write each program to disk, along with a
 * CSV of pad positions. Sheet paths are visited in sorted order. For each sheet, the first
 * rectangle sets the material size and a local origin. Every piece of geometry is copied and
 * shifted so that corner becomes XY zero, then turned into saw, route, five-axis, drill, surface,
 * circle or stop operations. The operations are sorted and handed to BiesseISOWriter, and the
 * results fill per-sheet output lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.Params;
using cyrolor.Types;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;
using cyrolor.Writers;

namespace cyrolor.Components.Generate
{
    using Path = System.IO.Path;

    /// <summary>
    /// Grasshopper component. All its work happens in one SolveInstance call, and it keeps no state
    /// between solutions.
    /// </summary>
    public class BiesseBatchWriterComponent : GH_Component
    {
        /// <summary>
        /// The base constructor arguments are the display name, nickname, description, category and
        /// subcategory.
        /// </summary>
        public BiesseBatchWriterComponent()
            : base("Nesting Batch ISO", "NestISO",
                   "Generate Biesse ISO files per nesting sheet. Connect GeometryCollector, ToolResolver, and MachineConfig.",
                   "TalvidorRobot", "04 Generate") { }

        /// <summary>
        /// SolveInstance reads these inputs by position (0 to 3), so reordering them means changing
        /// the DA.GetData indices too.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 carries the sheet rectangles and every geometry tree, all keyed by the same
            // sheet paths.
            pManager.AddParameter(new Param_GeometrySet(), "GeometrySet", "Geo", "Geometry collection from GeometryCollector", GH_ParamAccess.item);
            // Input 1's tool trees are looked up at the sheet path with the item's index inside
            // its branch.
            pManager.AddParameter(new Param_ToolSet(), "ToolSet", "TS", "Tool collection from ToolResolver", GH_ParamAccess.item);
            pManager.AddParameter(new Param_NestConfig(), "Config", "Cfg", "Machine config from MachineConfig", GH_ParamAccess.item);
            // Write defaults to false, so ISO text is produced without touching the disk unless it
            // is switched on.
            pManager.AddBooleanParameter("Write", "W", "Trigger write to disk", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// Output positions 0 to 5 match the DA.Set calls at the end of SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The ISO, FilePaths, Material and Status lists each get one entry per sheet that has
            // a rectangle, so equal indices describe the same sheet.
            pManager.AddTextParameter("ISO", "ISO", "Generated ISO text per sheet", GH_ParamAccess.list);
            pManager.AddTextParameter("FilePaths", "FP", "Written file paths", GH_ParamAccess.list);
            // The operations tree uses the sheet paths as branches, not the group sub-paths.
            pManager.AddParameter(new Param_FabOperation(), "Operations", "Ops", "Operations per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Material", "Mat", "MaterialDef per sheet (Width/Length from Sheet rect, Thickness/Origin from Config). Parallel to ISO list — feed into BiesseISOWriter to keep header values consistent when mixing with FabOp pipeline.", GH_ParamAccess.list);
            pManager.AddTextParameter("Status", "S", "Processing summary per sheet", GH_ParamAccess.list);
            pManager.AddTextParameter("PadCSV", "CSV", "Pad position CSV file path", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without a licence the component reports the reason and produces no outputs.
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }
            // --- Input ---
            GeometrySet geo = null;
            ToolSet toolSet = null;
            NestConfig config = null;
            bool write = false;

            // A missing GeometrySet, ToolSet or Config ends the solution silently, without a
            // runtime message.
            if (!DA.GetData(0, ref geo) || geo == null) return;
            if (!DA.GetData(1, ref toolSet) || toolSet == null) return;
            if (!DA.GetData(2, ref config) || config == null) return;
            // The return value is ignored, because Write already has a default of false.
            DA.GetData(3, ref write);

            // --- Unpack GeometrySet ---
            var sheets = geo.Sheets;
            var cutLines = geo.CutLines;
            var bottomCutLines = geo.BottomCutLines;
            var routeCurves = geo.RouteCurves;
            var drillPoints = geo.DrillPoints;
            var drillNormals = geo.DrillNormals;
            var surfaces = geo.Surfaces;
            var topCircles = geo.TopCircles;
            var bottomCircles = geo.BottomCircles;
            var padPositions = geo.PadPositions;

            // --- Unpack ToolSet ---
            var cutTools = toolSet.CutTools;
            var routeTools = toolSet.RouteTools;
            var drillTools = toolSet.DrillTools;
            var surfaceTools = toolSet.SurfaceTools;
            var toolList = toolSet.ToolList;

            // --- Unpack Config ---
            double thickness = config.Thickness;
            double jigThickness = config.JigThickness;
            double overcut = config.OvercutMm;
            double overrun = config.Overrun;
            int origin = config.Origin;
            double tol = config.ParallelTolerance;
            var profile = config.Profile;
            // The template string goes unchanged to BiesseISOWriter for every sheet.
            string attrezzaggioTemplate = config.AttrezzaggioTemplate;
            string exportDir = config.Directory;
            string prefix = config.Prefix;

            // --- Core logic ---
            if (sheets == null || sheets.PathCount == 0)
            {
                // With no sheets there is no origin and no material, so nothing downstream can be
                // built.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No sheet rectangles in GeometrySet");
                return;
            }

            // These four lists stay parallel. Every branch below adds exactly one entry to each
            // list for a processed sheet.
            var generatedISOs = new List<string>();
            var filePaths = new List<string>();
            var statusLines = new List<string>();
            var materials = new List<MaterialDef>();
            var opsTree = new GH_Structure<GH_FabOperation>();

            // Sheets are processed in path order, index by index, not the tree's insertion order,
            // so sheet {2} gets its file number before sheet {10}.
            var sheetPaths = sheets.Paths.OrderBy(p => p).ToList();
            // The counter goes up before the empty-branch check, so numbering follows each sheet's
            // sorted position. For example, if the second sheet is empty, the third is still
            // written as number 003.
            int fileIndex = 0;

            foreach (GH_Path sheetPath in sheetPaths)
            {
                fileIndex++;
                var rectBranch = sheets.get_Branch(sheetPath);
                // An empty sheet branch adds nothing to any output list.
                if (rectBranch == null || rectBranch.Count == 0) continue;

                // Only the first rectangle in the branch is used; any further rectangles are
                // ignored.
                Rectangle3d rect = rectBranch[0].Value;

                // MaterialDef from Sheet rect + Config
                // (Width/Length match the rect footprint, Thickness from NestConfig, Origin from NestConfig)
                var mat = new MaterialDef
                {
                    Width = rect.Width,
                    Length = rect.Height,
                    Thickness = thickness,
                    OriginNumber = origin
                };
                // The material is added before ISO generation, so it stays aligned even when that
                // generation throws.
                materials.Add(mat);

                // StockTop Z: sheet corner Z plus thickness
                Point3d localOrigin = rect.Corner(0);
                // The translation below moves only X and Y, so stockTopZ stays in the input Z
                // frame. For example, a corner at Z 0 with thickness 18 gives 18.
                double stockTopZ = localOrigin.Z + thickness;

                // Translation: move world coords to robot-local (origin at rect corner)
                var translation = new Vector3d(-localOrigin.X, -localOrigin.Y, 0);

                // opIdx numbers operation IDs from 0 within each sheet and runs on across all its
                // group sub-paths.
                var ops = new List<FabOperation>();
                var opCounts = new List<string>();
                int opIdx = 0;

                // === Group-aware processing: iterate group sub-paths when available ===
                var groupSubPaths = GetGroupSubPaths(geo, sheetPath);
                // Without groups, this loop runs once with the sheet path itself as dataPath.
                for (int subIdx = 0; subIdx < groupSubPaths.Count; subIdx++)
                {
                    GH_Path dataPath = groupSubPaths[subIdx];

                // --- CutLines → Saw or Route/FiveAxis ---
                var cutCurves = GetBranchValues(cutLines, dataPath, (GH_Curve g) => g.Value);
                // Top cut i is paired with bottom cut i by index. Bottom cuts beyond the top count
                // are ignored.
                if (cutCurves.Count > 0)
                {
                    int sawCount = 0, routeCount = 0, fiveAxisCount = 0;

                    // Pre-extract BottomCutLines for this sheet
                    var btmCutCurves = GetBranchValues(bottomCutLines, dataPath, g => g.Value);

                    // Each cut is handled in one of five ways. With no bottom cut, a straight top
                    // cut becomes a vertical saw cut and any other top cut becomes a route. Two
                    // straight, parallel lines become a tilted saw cut. Two straight lines that
                    // are not parallel become a five-axis cut. Two parallel curves become a route.
                    // Anything else becomes a five-axis curve cut.
                    for (int ci = 0; ci < cutCurves.Count; ci++)
                    {
                        // The curve is duplicated so that Translate, and the domain change in
                        // AreCurvesParallel, never alter the input geometry.
                        var topCurve = cutCurves[ci].DuplicateCurve();
                        topCurve.Translate(translation);

                        Curve btmCurve = null;
                        if (ci < btmCutCurves.Count)
                        {
                            btmCurve = btmCutCurves[ci].DuplicateCurve();
                            btmCurve.Translate(translation);
                        }

                        // The linearity check uses a fixed 0.1 tolerance, not the config's
                        // ParallelTolerance, which is an angle in degrees.
                        bool topIsLinear = topCurve.IsLinear(0.1);
                        bool btmIsLinear = btmCurve != null && btmCurve.IsLinear(0.1);

                        if (btmCurve == null)
                        {
                            if (topIsLinear)
                            {
                                // A tool found at this sheet path and index wins. Otherwise the
                                // first Saw in the flat tool list is used.
                                var sawTool = ResolveToolFromTree(cutTools, sheetPath, ci) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Saw);
                                // Skipping here uses up no opIdx, so IDs stay consecutive.
                                if (sawTool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Saw tool for CutLine[{ci}] at {sheetPath}"); continue; }

                                var line = new Line(topCurve.PointAtStart, topCurve.PointAtEnd);
                                // With no bottom curve, the saw gets a straight-down normal.
                                var normal = new Vector3d(0, 0, -1);
                                ops.Add(BatchFabOpFactory.CreateSawOp(line, normal, sawTool, thickness, overrun, opIdx++));
                                sawCount++;
                            }
                            else
                            {
                                var routeTool = ResolveToolFromTree(cutTools, sheetPath, ci) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Endmill);
                                if (routeTool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Endmill for CutCurve[{ci}] at {sheetPath}"); continue; }

                                ops.Add(BatchFabOpFactory.CreateRouteOp(topCurve, routeTool, thickness, opIdx++, jigThickness, stockTopZ, overcut));
                                routeCount++;
                            }
                        }
                        else if (topIsLinear && btmIsLinear)
                        {
                            var topLine = new Line(topCurve.PointAtStart, topCurve.PointAtEnd);
                            var btmLine = new Line(btmCurve.PointAtStart, btmCurve.PointAtEnd);

                            // tol is compared in degrees. Lines running in opposite directions
                            // also count as parallel.
                            if (AreLinesParallel(topLine, btmLine, tol))
                            {
                                var sawTool = ResolveToolFromTree(cutTools, sheetPath, ci) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Saw);
                                if (sawTool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Saw tool for CutLine[{ci}] at {sheetPath}"); continue; }

                                // For a tilted saw cut, the normal comes from how the bottom line
                                // is offset from the top line.
                                var normal = DeriveNormalFromCutLinePair(topLine, btmLine);
                                ops.Add(BatchFabOpFactory.CreateSawOp(topLine, normal, sawTool, thickness, overrun, opIdx++));
                                sawCount++;
                            }
                            else
                            {
                                var tool = ResolveToolFromTree(cutTools, sheetPath, ci) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Endmill);
                                if (tool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Endmill for 5-axis CutLine[{ci}] at {sheetPath}"); continue; }

                                // Only the top and bottom lines and the cut's own values vary
                                // here; 100 and 3 are passed as literals.
                                ops.Add(BatchFabOpFactory.CreateFiveAxisOp(topLine, btmLine, tool, thickness, overrun, opIdx++, 100, 3));
                                fiveAxisCount++;
                            }
                        }
                        else if (AreCurvesParallel(topCurve, btmCurve, tol))
                        {
                            // By now AreCurvesParallel has set both curves' domains to 0 to 1.
                            // Only the top curve is routed; the bottom curve serves just for the
                            // parallel test.
                            var routeTool = ResolveToolFromTree(cutTools, sheetPath, ci) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Endmill);
                            if (routeTool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Endmill for CutCurve[{ci}] at {sheetPath}"); continue; }

                            ops.Add(BatchFabOpFactory.CreateRouteOp(topCurve, routeTool, thickness, opIdx++, jigThickness, stockTopZ, overcut));
                            routeCount++;
                        }
                        else
                        {
                            var tool = ResolveToolFromTree(cutTools, sheetPath, ci) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Endmill);
                            if (tool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Endmill for 5-axis CutCurve[{ci}] at {sheetPath}"); continue; }

                            // Unlike the line case above, this call passes no overrun argument.
                            ops.Add(BatchFabOpFactory.CreateFiveAxisOp(topCurve, btmCurve, tool, thickness, opIdx++, 0, 3));
                            fiveAxisCount++;
                        }
                    }

                    // The status line lists only the kinds of operation that actually occurred.
                    if (sawCount > 0) opCounts.Add($"Saw:{sawCount}");
                    if (routeCount > 0) opCounts.Add($"Route(cut):{routeCount}");
                    if (fiveAxisCount > 0) opCounts.Add($"5Axis:{fiveAxisCount}");
                }

                // --- RouteCurves → Route ---
                var routeCrvs = GetBranchValues(routeCurves, dataPath, (GH_Curve g) => g.Value);
                if (routeCrvs.Count > 0)
                {
                    int rCount = 0;
                    for (int ri = 0; ri < routeCrvs.Count; ri++)
                    {
                        // Route tools use the same per-index lookup, falling back to the first
                        // Endmill in the tool list.
                        var tool = ResolveToolFromTree(routeTools, sheetPath, ri) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Endmill);
                        if (tool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Endmill for RouteCurve[{ri}] at {sheetPath}"); continue; }

                        var curve = routeCrvs[ri].DuplicateCurve();
                        curve.Translate(translation);
                        ops.Add(BatchFabOpFactory.CreateRouteOp(curve, tool, thickness, opIdx++, jigThickness, stockTopZ, overcut));
                        rCount++;
                    }
                    if (rCount > 0) opCounts.Add($"Route:{rCount}");
                }

                // --- DrillPoints → Drill ---
                var drillPts = GetBranchValues(drillPoints, dataPath, (GH_Point g) => g.Value);
                if (drillPts.Count > 0)
                {
                    int dCount = 0;
                    for (int di = 0; di < drillPts.Count; di++)
                    {
                        var tool = ResolveToolFromTree(drillTools, sheetPath, di) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Drill);
                        if (tool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Drill for DrillPoint[{di}] at {sheetPath}"); continue; }

                        // Normals are paired with points by index. A point with no matching normal
                        // gets a straight-down one.
                        var normals = GetBranchValues(drillNormals, dataPath, (GH_Vector g) => g.Value);
                        var normal = di < normals.Count ? normals[di] : new Vector3d(0, 0, -1);
                        // Adding the translation vector moves the point into sheet-local XY. The
                        // normal is a direction, so it needs no shift.
                        var point = drillPts[di] + translation;
                        // The depth is the thickness plus 2.0. For example, thickness 18 passes
                        // 20.
                        ops.Add(BatchFabOpFactory.CreateDrillOp(point, normal, tool, thickness + 2.0, opIdx++));
                        dCount++;
                    }
                    if (dCount > 0) opCounts.Add($"Drill:{dCount}");
                }

                // --- Surfaces → Surface ---
                var surfBreps = GetBranchValues(surfaces, dataPath, (GH_Brep g) => g.Value);
                if (surfBreps.Count > 0)
                {
                    int sCount = 0;
                    int s5Count = 0;
                    for (int si = 0; si < surfBreps.Count; si++)
                    {
                        var tool = ResolveToolFromTree(surfaceTools, sheetPath, si) ?? BatchFabOpFactory.FindToolByType(toolList, DataModels.ToolType.Endmill);
                        if (tool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No Endmill for Surface[{si}] at {sheetPath}"); continue; }

                        // The brep is copied so that translating it leaves the input surface
                        // unchanged.
                        var brep = surfBreps[si].DuplicateBrep();
                        brep.Translate(translation);

                        // Planar surfaces → SurfaceOp, others → SurfaceFiveAxisOp
                        bool isPlanar = false;
                        // Only the first face is tested, with a 0.5 tolerance. A multi-face brep
                        // whose first face is flat is treated as planar.
                        if (brep.Faces.Count > 0 && brep.Faces[0].TryGetPlane(out Plane _, 0.5))
                            isPlanar = true;

                        if (isPlanar)
                        {
                            ops.Add(BatchFabOpFactory.CreateSurfaceOp(brep, tool, thickness, opIdx++));
                            sCount++;
                        }
                        else
                        {
                            ops.Add(BatchFabOpFactory.CreateSurfaceFiveAxisOp(brep, tool, thickness, opIdx++, 1));
                            s5Count++;
                        }
                    }
                    if (sCount > 0) opCounts.Add($"Surface:{sCount}");
                    if (s5Count > 0) opCounts.Add($"Surface5Ax:{s5Count}");
                }

                // --- Circles → Drill or Route ---
                var topCircleValues = GetBranchValues(topCircles, dataPath, (GH_Circle g) => g.Value);
                if (topCircleValues.Count > 0)
                {
                    var bottomCircleValues = GetBranchValues(bottomCircles, dataPath, (GH_Circle g) => g.Value);
                    int cMatched = 0;
                    for (int ci = 0; ci < topCircleValues.Count; ci++)
                    {
                        var topCircle = topCircleValues[ci];
                        // Circle is a struct, so building a new one on a shifted plane leaves the
                        // input circle as it was.
                        var translatedCircle = new Circle(
                            new Plane(topCircle.Center + translation, topCircle.Normal), topCircle.Radius);

                        Circle? translatedBotCircle = null;
                        if (ci < bottomCircleValues.Count)
                        {
                            var bottomCircle = bottomCircleValues[ci];
                            translatedBotCircle = new Circle(
                                new Plane(bottomCircle.Center + translation, bottomCircle.Normal), bottomCircle.Radius);
                        }

                        // This factory picks its own tool from the flat list, because circles have
                        // no per-path tool tree. opIdx goes up before the null check, so a circle
                        // with no matching tool leaves a gap in the IDs.
                        var op = BatchFabOpFactory.CreateCircleDrillOrRouteOp(
                            translatedCircle, translatedBotCircle, toolList,
                            thickness, opIdx++, jigThickness, stockTopZ, overcut);
                        if (op == null)
                        {
                            // The message gives the diameter as twice the radius; for example, a
                            // radius of 4 shows as d=8.0mm.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"No matching tool for Circle[{ci}] (d={topCircle.Radius * 2:F1}mm) at {sheetPath}");
                            continue;
                        }
                        ops.Add(op);
                        cMatched++;
                    }
                    if (cMatched > 0) opCounts.Add($"Circle:{cMatched}");
                }
                // === StopOp: separate pieces in the same sheet ===
                // Insert between consecutive pieces (non-last).
                if (subIdx < groupSubPaths.Count - 1 && geo.InsertStops)
                {
                    // A stop is added after every group except the last, and only when the
                    // GeometrySet asks for stops. It gets its own ID from opIdx.
                    ops.Add(new StopOp { OperationId = $"stop_{opIdx++}" });
                    opCounts.Add("Stop");
                }
                } // end group sub-path loop

                // --- Sort operations ---
                var sorted = FabOperationSorter.Sort(ops);

                // --- Generate ISO ---
                var opList = new FabOperationList(mat);
                // The writer works from the sorted order, not from the order in which operations
                // were built.
                foreach (var op in sorted)
                    opList.Add(op);

                // Writer or file errors affect only this sheet. The loop goes on with the next
                // sheet.
                try
                {
                    var writer = new BiesseISOWriter(opList, config, attrezzaggioTemplate);
                    string iso = writer.Generate();
                    generatedISOs.Add(iso);

                    // Operations reach the output tree only after the ISO text is generated. A
                    // sheet that fails before this point has no branch in the tree.
                    foreach (var op in sorted)
                        opsTree.Append(new GH_FabOperation(op), sheetPath);

                    // Writing needs both Write set to true and a non-empty directory. The
                    // empty-directory case is warned about after the loop.
                    if (write && !string.IsNullOrEmpty(exportDir))
                    {
                        if (!Directory.Exists(exportDir))
                            Directory.CreateDirectory(exportDir);

                        // D3 pads the number to three digits; for example, prefix job and index 2
                        // give job_002.iso. Numbers from 1000 up get four digits.
                        string fileName = $"{prefix}_{fileIndex:D3}.iso";
                        string filePath = Path.Combine(exportDir, fileName);
                        // Any existing file of the same name is overwritten.
                        File.WriteAllText(filePath, iso);
                        filePaths.Add(filePath);
                        statusLines.Add($"Sheet {sheetPath}: {sorted.Count} ops ({string.Join(", ", opCounts)}) → {fileName}");
                    }
                    else
                    {
                        // An empty path keeps FilePaths aligned with the ISO list when nothing is
                        // written.
                        filePaths.Add("");
                        statusLines.Add($"Sheet {sheetPath}: {sorted.Count} ops ({string.Join(", ", opCounts)})");
                    }
                }
                catch (Exception ex)
                {
                    // On failure, empty ISO and path entries plus an error status keep the lists
                    // aligned with the materials already added.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Sheet {sheetPath}: {ex.Message}");
                    generatedISOs.Add("");
                    filePaths.Add("");
                    statusLines.Add($"Sheet {sheetPath}: ERROR - {ex.Message}");
                }
            }

            // --- PadCSV ---
            string padCsvPath = "";
            // The CSV is built whenever pads exist, but it is saved only under the same Write and
            // directory conditions as the ISO files.
            if (padPositions != null && padPositions.DataCount > 0)
            {
                var csv = new StringBuilder();
                csv.AppendLine("Sheet,ISOFile,Rail,Pad,X,Y");
                // The numbering is recomputed in the same way as fileIndex, so ISO file names in
                // the CSV match those produced in the loop above.
                int fIdx = 0;
                foreach (GH_Path sp in sheetPaths)
                {
                    fIdx++;
                    string isoFileName = $"{prefix}_{fIdx:D3}.iso";
                    // Pads are read at the sheet path itself, not at group sub-paths.
                    var pts = GetBranchValues(padPositions, sp, (GH_Point g) => g.Value);

                    var sheetBranch = sheets.get_Branch(sp);
                    Point3d localOrg = Point3d.Origin;
                    if (sheetBranch != null && sheetBranch.Count > 0)
                        localOrg = sheetBranch[0].Value.Corner(0);

                    for (int pi = 0; pi < pts.Count; pi++)
                    {
                        // Pads are taken to come four per rail in list order. For example, index 5
                        // gives rail 2, pad 2.
                        int rail = (pi / 4) + 1;
                        int pad = (pi % 4) + 1;
                        var p = pts[pi];
                        // Coordinates are made relative to the sheet's first rectangle corner, the
                        // same origin used for the operations. When the sheet branch is empty they
                        // stay in world coordinates.
                        // Invariant culture keeps '.' in the numbers, so the commas stay separators.
                        csv.AppendLine(FormattableString.Invariant($"{fIdx},{isoFileName},{rail},{pad},{p.X - localOrg.X:F2},{p.Y - localOrg.Y:F2}"));
                    }
                }

                // If the CSV is not written, the PadCSV output stays an empty string.
                if (write && !string.IsNullOrEmpty(exportDir))
                {
                    string csvFileName = $"{prefix}_pad_positions.csv";
                    padCsvPath = Path.Combine(exportDir, csvFileName);
                    File.WriteAllText(padCsvPath, csv.ToString());
                }
            }

            // --- Outputs ---
            DA.SetDataList(0, generatedISOs);
            DA.SetDataList(1, filePaths);
            DA.SetDataTree(2, opsTree);
            DA.SetDataList(3, materials);
            DA.SetDataList(4, statusLines);
            DA.SetData(5, padCsvPath);

            // The warning comes last, once the outputs are set, because writing was skipped
            // quietly inside the loop.
            if (write && string.IsNullOrEmpty(exportDir))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Write=true but no Directory in Config");
        }

        /// <summary>
        /// Get the sub-branch paths to iterate within a sheet.
        /// If GeometrySet has Groups, find which sub-path indices exist across all data trees
        /// under the given sheet path. Returns sheetPath itself if no sub-passes found.
        /// </summary>
        private static List<GH_Path> GetGroupSubPaths(GeometrySet geo, GH_Path sheetPath)
        {
            // Without groups, the sheet path is itself the only data path.
            if (!geo.HasGroups)
                return new List<GH_Path> { sheetPath };

            // Find all sub-path indices that exist across data trees under this sheet
            var subIndices = new SortedSet<int>();
            // Pad positions and sheets are not scanned, so they never add group indices.
            var trees = new IGH_Structure[]
            {
                geo.CutLines, geo.BottomCutLines, geo.RouteCurves, geo.DrillPoints,
                geo.DrillNormals, geo.Surfaces,
                geo.TopCircles, geo.BottomCircles
            };

            foreach (var tree in trees)
            {
                if (tree == null) continue;
                foreach (GH_Path p in tree.Paths)
                {
                    // Only direct children of the sheet path count. For example, under sheet {0},
                    // {0;3} adds 3 but {0;3;1} and {1;3} do not.
                    if (PathStartsWith(p, sheetPath) && p.Length == sheetPath.Length + 1)
                        subIndices.Add(p.Indices[p.Length - 1]);
                }
            }

            // With groups enabled, geometry stored directly at the sheet path is read only when
            // that sheet has no child paths at all.
            if (subIndices.Count == 0)
                return new List<GH_Path> { sheetPath };

            // SortedSet removes duplicates and sorts the indices. For example, {0;2}, {0;0} and
            // {0;2} give {0;0} then {0;2}.
            var result = new List<GH_Path>(subIndices.Count);
            foreach (int idx in subIndices)
                result.Add(sheetPath.AppendElement(idx));
            return result;
        }

        /// <summary>
        /// Compares each index of the prefix in turn. A path equal to the prefix also counts as
        /// starting with it.
        /// </summary>
        private static bool PathStartsWith(GH_Path p, GH_Path prefix)
        {
            if (p.Length < prefix.Length) return false;
            for (int j = 0; j < prefix.Length; j++)
                if (p.Indices[j] != prefix.Indices[j]) return false;
            return true;
        }

        /// <summary>
        /// Returns an empty list for a missing tree or path, so callers need no null checks.
        /// </summary>
        private static List<TOut> GetBranchValues<TGoo, TOut>(GH_Structure<TGoo> tree, GH_Path path, Func<TGoo, TOut> convert)
            where TGoo : IGH_Goo
        {
            var result = new List<TOut>();
            if (tree == null) return result;
            if (!tree.PathExists(path)) return result;

            foreach (var item in tree.get_Branch(path))
            {
                // Items that are null or of another type are skipped. That shifts later indices,
                // which changes which top and bottom items or normals get paired.
                if (item is TGoo goo)
                    result.Add(convert(goo));
            }
            return result;
        }

        /// <summary>
        /// Looks first for the tool at the same index in the branch, then falls back to the
        /// branch's first tool. For example, a branch holding one tool serves every item on that
        /// sheet. It returns null when the tree, path or branch is missing, so the caller falls
        /// back to the flat tool list.
        /// </summary>
        private static ToolDefinition ResolveToolFromTree(
            GH_Structure<GH_ToolDefinition> toolTree,
            GH_Path path,
            int index)
        {
            if (toolTree == null) return null;
            if (!toolTree.PathExists(path)) return null;

            var branch = toolTree.get_Branch(path);
            if (branch == null || branch.Count == 0) return null;

            // If the indexed item is missing or null, the first item is used instead.
            if (index < branch.Count && branch[index] is GH_ToolDefinition indexed)
                return indexed.Value;

            if (branch[0] is GH_ToolDefinition first)
                return first.Value;

            return null;
        }

        /// <summary>
        /// The normal is perpendicular to both the top line and the line from the top midpoint down
        /// to the bottom midpoint. Example: a top line along X, with the bottom midpoint offset by
        /// (0,5,-18), gives the unit vector (0,0.268,-0.963) as the down direction. The cross
        /// product is then (0,0.963,0.268), which is flipped to (0,-0.963,-0.268).
        /// </summary>
        internal static Vector3d DeriveNormalFromCutLinePair(Line topLine, Line? bottomLine)
        {
            // With no bottom line, straight down is returned.
            if (!bottomLine.HasValue)
                return new Vector3d(0, 0, -1);

            var topDir = topLine.Direction;
            topDir.Unitize();
            var midTop = (topLine.From + topLine.To) / 2.0;
            var midBtm = (bottomLine.Value.From + bottomLine.Value.To) / 2.0;
            var downDir = midBtm - midTop;
            downDir.Unitize();

            var normal = Vector3d.CrossProduct(topDir, downDir);
            normal.Unitize();

            // Flipping keeps the Z component zero or below, whichever way the top line runs.
            if (normal.Z > 0)
                normal = -normal;

            return normal;
        }

        private static Line TransformLine(Line line, Vector3d offset)
        {
            return new Line(line.From + offset, line.To + offset);
        }

        /// <summary>
        /// Check if two lines are parallel within a given tolerance (degrees).
        /// </summary>
        internal static bool AreLinesParallel(Line lineA, Line lineB, double toleranceDeg = 1.0)
        {
            var dirA = lineA.Direction; dirA.Unitize();
            var dirB = lineB.Direction; dirB.Unitize();
            double dot = Math.Abs(dirA * dirB);
            double angleDeg = Math.Acos(Math.Min(dot, 1.0)) * 180.0 / Math.PI;
            return angleDeg < toleranceDeg;
        }

        /// <summary>
        /// Check if two curves are parallel by sampling tangent directions at multiple points.
        /// </summary>
        internal static bool AreCurvesParallel(Curve curveA, Curve curveB, double toleranceDeg = 1.0)
        {
            // The tangents are checked at the start, middle and end of each curve's parameter
            // range.
            double[] tValues = { 0.0, 0.5, 1.0 };
            // Setting Domain changes the curves the caller passed in. Both curves are then sampled
            // at the same parameters, which need not be the same fraction of their length.
            curveA.Domain = new Interval(0, 1);
            curveB.Domain = new Interval(0, 1);

            foreach (double t in tValues)
            {
                var tanA = curveA.TangentAt(t); tanA.Unitize();
                var tanB = curveB.TangentAt(t); tanB.Unitize();
                double dot = Math.Abs(tanA * tanB);
                double angleDeg = Math.Acos(Math.Min(dot, 1.0)) * 180.0 / Math.PI;
                // One sample outside the tolerance is enough to make the curves count as not
                // parallel.
                if (angleDeg >= toleranceDeg) return false;
            }
            return true;
        }

        protected override Bitmap Icon
        {
            get
            {
                // The resource name must match the embedded file. If it is missing, the component
                // has no icon instead of failing.
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-biesseiso.png");
                if (stream == null) return null;
                return new Bitmap(stream);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// This GUID identifies the component in saved definitions, so changing it breaks existing
        /// files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a1b2c3d4-e5f6-7890-abcd-200000000004");
    }
}
