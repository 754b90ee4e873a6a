/*
 * Turns a set of Grasshopper data trees into one folder per branch path, writing each geometry
 * kind found on that branch to its own STEP, JSON or CSV file. SolveInstance gathers the trees,
 * merges their paths into one sorted list, and walks it, naming folders by position in that list.
 * For each kind with items on the current branch it calls a writer and records the target path.
 * Breps and curves go through a headless Rhino document and FileStp, while the sheet rectangle,
 * drill points, circles and pads become hand-built text with invariant-culture numbers. With Write
 * false nothing touches the disk, yet the same paths and status lines are output, so a preview
 * matches a later write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;

namespace cyrolor.Components.Generate
{
    using Path = System.IO.Path;

    /// <summary>
    /// Writes per-sheet geometry to per-sheet directories using the filename convention
    /// that iso_generator v5/v6 reads (walls.stp, cut_lines.stp, routes.stp, pocket.stp,
    /// drill_points.json, top_circles.json, bottom_circles.json, pad_positions.csv,
    /// sheet.json). Each input is a DataTree → one sheet subfolder per branch.
    /// </summary>
    public class StepExporterComponent : GH_Component
    {
        /// <summary>
        /// The name, nickname, description, category and subcategory passed here are what
        /// Grasshopper shows for the component in its toolbar and tooltips.
        /// </summary>
        public StepExporterComponent()
            : base(
                "Geometry STEP Exporter",
                "GeoExp",
                "Write per-sheet geometry to STEP/JSON/CSV files for AGENT-16 ingestion. " +
                "Filenames map to the iso_generator v5/v6 convention " +
                "(walls.stp, cut_lines.stp, routes.stp, pocket.stp, drill_points.json, ...).",
                "TalvidorRobot",
                "04 Generate")
        { }

        /// <summary>
        /// Input order matters: SolveInstance and GetTree read every input by its numeric index, so
        /// inserting or reordering a parameter here shifts all of those indices.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Index 0 is the only input that stays required; the later loop marks indices 1 to 13
            // optional.
            pManager.AddTextParameter("OutputDir", "Dir", "Output base directory (e.g. .../Projects/{PJ}/CutPattern1). Each branch becomes a Sheet{N}/ subfolder.", GH_ParamAccess.item);
            // Only the first rectangle of each branch is used; any further rectangles in that
            // branch are ignored.
            pManager.AddRectangleParameter("Sheets", "Sh", "Sheet rectangle per branch (1 rect / branch).", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Walls", "W", "Wall shells (OPEN_SHELL Brep) per sheet → walls.stp", GH_ParamAccess.tree);
            pManager.AddCurveParameter("CutLines", "CL", "Top-edge cut curves per sheet → cut_lines.stp (v6.1)", GH_ParamAccess.tree);
            pManager.AddCurveParameter("CutLinesBottom", "CLb", "Bottom-edge cut curves per sheet → cut_lines_bottom.stp (v6.1, paired with CL)", GH_ParamAccess.tree);
            pManager.AddCurveParameter("RouteCurves", "RC", "Routing curves per sheet → routes.stp", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Surfaces", "Srf", "Pocket Brep surfaces per sheet → pocket.stp", GH_ParamAccess.tree);
            pManager.AddPointParameter("DrillPoints", "DP", "Drill positions per sheet → drill_points.json", GH_ParamAccess.tree);
            // Normals are matched to drill points by position within the same branch path; this
            // tree does not add branch paths of its own, so a normal branch with no matching point
            // branch is never read.
            pManager.AddVectorParameter("DrillNormals", "DN", "Drill normals per point (default vertical -Z)", GH_ParamAccess.tree);
            pManager.AddCircleParameter("TopCircles", "TC", "Top-face circles per sheet → top_circles.json", GH_ParamAccess.tree);
            pManager.AddCircleParameter("BottomCircles", "BC", "Bottom-face circles per sheet → bottom_circles.json", GH_ParamAccess.tree);
            // Points are written in the order given, and their index alone sets the rail and pad
            // numbers in the CSV.
            pManager.AddPointParameter("PadPositions", "PP", "Suction pad positions (max 32 / sheet, rail-major) → pad_positions.csv", GH_ParamAccess.tree);
            pManager.AddTextParameter("SheetPrefix", "P", "Sheet folder prefix (default \"Sheet\")", GH_ParamAccess.item, "Sheet");
            pManager.AddBooleanParameter("Write", "Wr", "Trigger write to disk", GH_ParamAccess.item, false);

            // Allow all geometry inputs to be left empty (write only the present types)
            for (int i = 1; i <= 13; i++) pManager[i].Optional = true;
        }

        /// <summary>
        /// Both outputs are lists built fresh on every solve, even when Write is false.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("WrittenFiles", "F", "All file paths written this run", GH_ParamAccess.list);
            pManager.AddTextParameter("Status", "S", "Per-sheet status / counts", GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs once per solve. Every tree input is read whole through GetTree rather than through
        /// DA, so this component iterates branches itself instead of letting Grasshopper loop it.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // An unlicensed run stops here with an error and sets no outputs.
            if (!License.LicenseManager.IsLicensed)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }

            string outputDir = "";
            // A missing or whitespace-only directory aborts before any tree is read, so the
            // outputs stay empty.
            if (!DA.GetData(0, ref outputDir) || string.IsNullOrWhiteSpace(outputDir))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "OutputDir is empty");
                return;
            }

            // Required-tree gather (allow empty trees on optional inputs)
            var sheets = GetTree<GH_Rectangle>(1);
            var walls = GetTree<GH_Brep>(2);
            var cutLines = GetTree<GH_Curve>(3);
            var cutLinesBottom = GetTree<GH_Curve>(4);
            var routeCurves = GetTree<GH_Curve>(5);
            var surfaces = GetTree<GH_Brep>(6);
            var drillPoints = GetTree<GH_Point>(7);
            var drillNormals = GetTree<GH_Vector>(8);
            var topCircles = GetTree<GH_Circle>(9);
            var bottomCircles = GetTree<GH_Circle>(10);
            var padPositions = GetTree<GH_Point>(11);
            var prefix = "Sheet";
            // If the prefix input yields nothing, prefix keeps its initial value "Sheet".
            DA.GetData(12, ref prefix);
            var write = false;
            // Write stays false unless the input supplies true; the default is a dry run.
            DA.GetData(13, ref write);

            // Branch union: SheetN branches across all trees
            var branchPaths = CollectPaths(sheets, walls, cutLines, cutLinesBottom, routeCurves,
                                            surfaces, drillPoints, topCircles, bottomCircles,
                                            padPositions);
            // Only reached when every tree passed to CollectPaths is empty; drill normals are not
            // passed in, so normals alone count as no input.
            if (branchPaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No tree paths to iterate — wire at least one geometry tree.");
                return;
            }

            var written = new List<string>();
            var statusLines = new List<string>();

            int sheetIdx = 0;
            foreach (var path in branchPaths)
            {
                sheetIdx++;
                // Folders are numbered 1-based by position in the sorted path list, not by the
                // path's own numbers: paths {0;3} and {0;7} become Sheet1 and Sheet2.
                var sheetDir = Path.Combine(outputDir, $"{prefix}{sheetIdx}");

                var status = new StringBuilder($"{prefix}{sheetIdx}: ");
                int countedFiles = 0;
                // Remembers how many paths were listed before this sheet, so the empty-sheet check
                // below can tell whether this sheet added any.
                int filesBefore = written.Count;

                // CreateDirectory does nothing if the folder exists, so rerunning into the same
                // directory overwrites files rather than failing.
                if (write) Directory.CreateDirectory(sheetDir);
                // Created even when no file for this sheet is written, so the folder gets an
                // output subfolder whenever Write is true.
                if (write) Directory.CreateDirectory(Path.Combine(sheetDir, "output"));   // pre-create output/

                // Sheet rect
                if (TryGetBranch(sheets, path, g => g.Value, out var rects) && rects.Count > 0)
                {
                    // Extra rectangles in the same branch are silently dropped.
                    var rect = rects[0];
                    var sheetJsonPath = Path.Combine(sheetDir, "sheet.json");
                    if (write) WriteSheetJson(sheetJsonPath, rect);
                    written.Add(sheetJsonPath);
                    status.Append($"sheet({rect.Width:F1}x{rect.Height:F1}) ");
                    countedFiles++;
                }

                // walls.stp (DataTree of Breps per branch → KeepAsBrep, no merge)
                if (TryGetBranch(walls, path, g => g.Value, out var wallsList) && wallsList.Count > 0)
                {
                    var p = Path.Combine(sheetDir, "walls.stp");
                    if (write) WriteStepBreps(p, wallsList);
                    written.Add(p);
                    status.Append($"walls({wallsList.Count}) ");
                    countedFiles++;
                }

                // cut_lines.stp / routes.stp / cut_lines_bottom.stp (curves)
                WriteStepCurvesIfAny(cutLines, path, sheetDir, "cut_lines.stp", write, written,
                    status, "cut_lines");
                WriteStepCurvesIfAny(cutLinesBottom, path, sheetDir, "cut_lines_bottom.stp", write, written,
                    status, "cut_lines_b");
                WriteStepCurvesIfAny(routeCurves, path, sheetDir, "routes.stp", write, written,
                    status, "routes");

                // pocket.stp
                if (TryGetBranch(surfaces, path, g => g.Value, out var pocketBreps) && pocketBreps.Count > 0)
                {
                    var p = Path.Combine(sheetDir, "pocket.stp");
                    if (write) WriteStepBreps(p, pocketBreps);
                    written.Add(p);
                    status.Append($"pocket({pocketBreps.Count}) ");
                    countedFiles++;
                }

                // drill_points.json
                if (TryGetBranch(drillPoints, path, g => g.Value, out var pts) && pts.Count > 0)
                {
                    // Its return value is ignored: with no normal branch nrms is an empty list and
                    // every point falls back to the default normal.
                    TryGetBranch(drillNormals, path, g => g.Value, out var nrms);
                    var p = Path.Combine(sheetDir, "drill_points.json");
                    if (write) WriteDrillJson(p, pts, nrms);
                    written.Add(p);
                    status.Append($"drill({pts.Count}) ");
                    countedFiles++;
                }

                // top_circles.json / bottom_circles.json
                if (TryGetBranch(topCircles, path, g => g.Value, out var topC) && topC.Count > 0)
                {
                    var p = Path.Combine(sheetDir, "top_circles.json");
                    if (write) WriteCirclesJson(p, topC);
                    written.Add(p);
                    status.Append($"topCir({topC.Count}) ");
                    countedFiles++;
                }
                if (TryGetBranch(bottomCircles, path, g => g.Value, out var botC) && botC.Count > 0)
                {
                    var p = Path.Combine(sheetDir, "bottom_circles.json");
                    if (write) WriteCirclesJson(p, botC);
                    written.Add(p);
                    status.Append($"botCir({botC.Count}) ");
                    countedFiles++;
                }

                // pad_positions.csv
                if (TryGetBranch(padPositions, path, g => g.Value, out var pads) && pads.Count > 0)
                {
                    var p = Path.Combine(sheetDir, "pad_positions.csv");
                    // The 1-based sheet index is passed so each CSV row carries the same number as
                    // its folder name.
                    if (write) WritePadCsv(p, pads, sheetIdx);
                    written.Add(p);
                    status.Append($"pads({pads.Count}) ");
                    countedFiles++;
                }

                // The curve files go through WriteStepCurvesIfAny, which does not bump
                // countedFiles, so the files listed for this sheet are counted too.
                if (countedFiles == 0 && written.Count == filesBefore)
                    status.Append("(no inputs)");

                // TrimEnd removes the trailing space left by the last appended item.
                statusLines.Add(status.ToString().TrimEnd());
            }

            // Paths are listed whether or not Write was true, so with Write false this shows what
            // would be written.
            DA.SetDataList(0, written);
            DA.SetDataList(1, statusLines);
        }

        // ---------- Helpers ----------

        private GH_Structure<T> GetTree<T>(int paramIndex) where T : IGH_Goo
        {
            var param = Params.Input[paramIndex];
            if (param.VolatileDataCount == 0)
                return new GH_Structure<T>();
            // If the parameter's stored data is a structure of another goo type, the cast fails
            // and an empty tree comes back, so that input is treated as absent.
            return param.VolatileData as GH_Structure<T> ?? new GH_Structure<T>();
        }

        /// <summary>
        /// Builds the list of sheets to process: a path present in any tree yields one sheet, even
        /// if only one kind of geometry lives there.
        /// </summary>
        private static List<GH_Path> CollectPaths(params IGH_Structure[] trees)
        {
            // Keying by the path sorts and deduplicates paths across trees, so sheet order is path
            // order, index by index: {2} sorts before {10}.
            var seen = new SortedDictionary<GH_Path, GH_Path>();
            foreach (var t in trees)
            {
                if (t == null) continue;
                foreach (var p in t.Paths)
                    seen[p] = p;
            }
            // Values come out in key order, so the returned list is sorted.
            return new List<GH_Path>(seen.Values);
        }

        /// <summary>
        /// Returns true only when the branch exists and at least one item is of type TGoo; items is
        /// never null, even on false, so callers can read it without checking.
        /// </summary>
        private static bool TryGetBranch<TGoo, TVal>(GH_Structure<TGoo> tree, GH_Path path,
            Func<TGoo, TVal> convert, out List<TVal> items)
            where TGoo : IGH_Goo
        {
            items = new List<TVal>();
            if (tree == null || !tree.PathExists(path))
                return false;
            var branch = tree.get_Branch(path);
            if (branch == null) return false;
            foreach (var o in branch)
            {
                // Items of another type, including nulls in the branch, are skipped without a
                // message.
                if (o is TGoo g)
                    items.Add(convert(g));
            }
            return items.Count > 0;
        }

        /// <summary>
        /// Same flow as the inline blocks in SolveInstance, for curve trees, but it does not touch
        /// their countedFiles counter; it reports only through written and the log.
        /// </summary>
        private static void WriteStepCurvesIfAny(GH_Structure<GH_Curve> tree, GH_Path path,
            string sheetDir, string filename, bool write, List<string> written, StringBuilder log,
            string label)
        {
            if (tree == null || !tree.PathExists(path)) return;
            var branch = tree.get_Branch(path);
            if (branch == null) return;
            var curves = new List<Curve>();
            foreach (var o in branch)
            {
                // Wrappers holding a null curve are dropped here, so a branch of only null curves
                // writes no file.
                if (o is GH_Curve gc && gc.Value != null)
                    curves.Add(gc.Value);
            }
            // An existing branch with no usable curves produces no file, no path and no status
            // entry.
            if (curves.Count == 0) return;
            var p = Path.Combine(sheetDir, filename);
            if (write) WriteStepCurves(p, curves);
            written.Add(p);
            log.Append($"{label}({curves.Count}) ");
        }

        /// <summary>
        /// Used for both walls.stp and pocket.stp; each Brep is added as its own object, so the
        /// STEP file keeps them separate.
        /// </summary>
        private static void WriteStepBreps(string filename, List<Brep> breps)
        {
            // A headless document gives FileStp a document to export without involving the open
            // Rhino document; the using block disposes it after the write.
            using (var doc = RhinoDoc.CreateHeadless(null))
            {
                foreach (var b in breps)
                {
                    // Null or invalid Breps are left out, and the file is still written even if
                    // none remain.
                    if (b != null && b.IsValid)
                        doc.Objects.AddBrep(b);
                }
                var opts = new FileStpWriteOptions();
                // Default write options are used; no schema or tolerance is set here.
                FileStp.Write(filename, doc, opts);
            }
        }

        private static void WriteStepCurves(string filename, List<Curve> curves)
        {
            using (var doc = RhinoDoc.CreateHeadless(null))
            {
                foreach (var c in curves)
                {
                    if (c != null && c.IsValid)
                        doc.Objects.AddCurve(c);
                }
                var opts = new FileStpWriteOptions();
                FileStp.Write(filename, doc, opts);
            }
        }

        /// <summary>
        /// Writes the rectangle's width as lx, height as ly, and its first corner as origin, each
        /// to three decimals.
        /// </summary>
        private static void WriteSheetJson(string filename, Rectangle3d rect)
        {
            // Corner(0) is the rectangle's first corner; the origin is written from this corner
            // rather than from the rectangle's centre.
            var p0 = rect.Corner(0);
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"lx\": " + F3(rect.Width) + ",");
            sb.AppendLine("  \"ly\": " + F3(rect.Height) + ",");
            sb.AppendLine("  \"origin\": { \"x\": " + F3(p0.X) + ", \"y\": " + F3(p0.Y) + ", \"z\": " + F3(p0.Z) + " }");
            sb.AppendLine("}");
            File.WriteAllText(filename, sb.ToString());
        }

        private static void WriteDrillJson(string filename, List<Point3d> pts, List<Vector3d> nrms)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"points\": [");
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // Normals pair with points by index; a point past the end of the normal list gets
                // straight down, (0,0,-1).
                var n = (nrms != null && i < nrms.Count) ? nrms[i] : new Vector3d(0, 0, -1);
                // A zero vector cannot be unitized, so it is replaced with the same downward
                // default.
                if (n.IsZero) n = new Vector3d(0, 0, -1);
                // Only direction is written: a supplied normal of (0,0,2) becomes (0,0,1).
                n.Unitize();
                // Commas are placed by hand between entries so the last element has none and the
                // JSON stays valid.
                var comma = i < pts.Count - 1 ? "," : "";
                sb.AppendLine(
                    "    { \"x\": " + F3(p.X) + ", \"y\": " + F3(p.Y) + ", \"z\": " + F3(p.Z) +
                    ", \"nx\": " + F4(n.X) + ", \"ny\": " + F4(n.Y) + ", \"nz\": " + F4(n.Z) + " }" + comma);
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            File.WriteAllText(filename, sb.ToString());
        }

        private static void WriteCirclesJson(string filename, List<Circle> circles)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"circles\": [");
            for (int i = 0; i < circles.Count; i++)
            {
                var c = circles[i];
                var ctr = c.Center;
                // Unitize alters n, a copy of the normal, so the circle passed in stays unchanged.
                var n = c.Normal; n.Unitize();
                var comma = i < circles.Count - 1 ? "," : "";
                // Each circle is written as centre, unit normal and radius; points on the circle
                // itself are not written.
                sb.AppendLine(
                    "    { \"x\": " + F3(ctr.X) + ", \"y\": " + F3(ctr.Y) + ", \"z\": " + F3(ctr.Z) +
                    ", \"nx\": " + F4(n.X) + ", \"ny\": " + F4(n.Y) + ", \"nz\": " + F4(n.Z) +
                    ", \"r\": " + F3(c.Radius) + " }" + comma);
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Writes every given point as a row, only X and Y to two decimals; Z is dropped.
        /// </summary>
        private static void WritePadCsv(string filename, List<Point3d> pads, int sheetNumber)
        {
            // 4 pads / rail, rail-major ordering
            var sb = new StringBuilder();
            sb.AppendLine("Sheet,Rail,Pad,X,Y");
            const int PADS_PER_RAIL = 4;
            for (int i = 0; i < pads.Count; i++)
            {
                // Rail-major numbering: index 5 gives rail 5/4+1 = 2 and pad 5%4+1 = 2, so indices
                // 0 to 3 fill rail 1 before rail 2 starts.
                int rail = (i / PADS_PER_RAIL) + 1;
                int pad  = (i % PADS_PER_RAIL) + 1;
                var p = pads[i];
                sb.AppendLine($"{sheetNumber},{rail},{pad},{F2(p.X)},{F2(p.Y)}");
            }
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// InvariantCulture forces a dot as decimal separator, so the JSON and CSV parse the same
        /// on machines set to comma-decimal locales.
        /// </summary>
        private static string F2(double v) => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        private static string F3(double v) => v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        private static string F4(double v) => v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon
        {
            get
            {
                // If the embedded resource is missing the component has no icon instead of
                // throwing.
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-geocollector.png");
                if (stream == null) return null;
                return new Bitmap(stream);
            }
        }
        /// <summary>
        /// Grasshopper uses this GUID to find the component in saved files, so changing it breaks
        /// existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AFB9A4C6-21DD-40D4-92A9-33A32F431C87");
    }
}
