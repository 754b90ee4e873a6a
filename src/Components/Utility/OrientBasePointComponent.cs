/*
 * Moves world-coordinate data into a base frame whose axes are parallel to world, using one
 * translation that subtracts the base point. SolveInstance applies it to each non-null tool path
 * plane and plane, keeping tree paths and nulls, and then fills the NC output in one of two ways.
 * When tool path planes are connected and hold data, new NC code is generated from the translated
 * tree through NCCodeUtility and can be saved as test.zip. Otherwise, any NC text given is
 * rewritten by TransformNCCode and can be saved as a .nc file. Only one of the two runs in a
 * solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using cyrolor.Params;
using cyrolor.ToolDataModels;
using cyrolor.ToolPathGenerator;
using cyrolor.Types;
using cyrolor.Utilities;

namespace cyrolor.Components.Utility
{
    using Path = System.IO.Path;

    public class OrientBasePointComponent : GH_Component
    {
        public OrientBasePointComponent()
            : base("Orient Base Point",
                   "OBPt",
                   "Converts world-coordinate planes to BASE-relative coordinates assuming BASE axes are parallel to world axes (translation only). " +
                   "Use Orient Base Plane instead if the BASE has rotation.",
                   "TalvidorRobot", "05 Utility")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 is required; without a point, SolveInstance returns with no outputs set.
            pManager.AddPointParameter(
                "BASE Origin", "BP",
                "BASE_DATA[1] origin point in world coordinates (X/Y/Z). " +
                "Assumes BASE axes are parallel to world X/Y/Z — no rotation applied.",
                GH_ParamAccess.item);

            pManager.AddParameter(
                new Param_ToolPathPlane(),
                "ToolPathPlanes", "TPP",
                "Tool Path Planes",
                GH_ParamAccess.tree);

            pManager.AddPlaneParameter(
                "PlaneList", "PL",
                "Plane Lists",
                GH_ParamAccess.tree);

            pManager.AddTextParameter(
                "NCCode", "NC",
                "NC code — G01 and SPTP X/Y/Z values will be translated",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "FolderPath", "FP",
                "Folder path to save output (test.zip in Mode A, .nc file in Mode B)",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "FileName", "FN",
                "File name (without extension). Used when saving a single .nc from Mode B.",
                GH_ParamAccess.item, "output");

            pManager.AddBooleanParameter(
                "Save", "S",
                "Press button to save output (test.zip in Mode A, .nc file in Mode B)",
                GH_ParamAccess.item, false);

            // Tools and FixSingularities (inputs 7 and 8) are read only by the generating branch;
            // the rewriting branch ignores them.
            pManager.AddParameter(
                new Param_ToolDefinition(),
                "Tools", "T",
                "Tool definitions for NC code generation (Mode A only)",
                GH_ParamAccess.list);

            pManager.AddBooleanParameter(
                "FixSingularities", "Fix",
                "Fix gimbal-lock singularities in NC output (Mode A only)",
                GH_ParamAccess.item, false);

            // Inputs 1 to 8 are optional, and SolveInstance reads them by these positions, so
            // reordering needs matching changes there.
            for (int i = 1; i <= 8; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output order 0 to 2 matches the SetDataTree and SetData calls at the end of
            // SolveInstance.
            pManager.AddParameter(
                new Param_ToolPathPlane(),
                "ToolPathPlanes", "TPP",
                "Tool Path Planes",
                GH_ParamAccess.tree);

            pManager.AddPlaneParameter(
                "PlaneList", "PL",
                "Plane Lists",
                GH_ParamAccess.tree);

            pManager.AddTextParameter(
                "NCCode", "NC",
                "Translated / generated NC code",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // An unlicensed run reports the reason and sets no outputs.
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            Point3d basePoint = Point3d.Origin;
            if (!DA.GetData(0, ref basePoint)) return;

            GH_Structure<GH_ToolPathPlane> tppInput = new GH_Structure<GH_ToolPathPlane>();
            // The tree is read only when a wire is connected; otherwise the empty structure is
            // kept and gives an empty output tree.
            if (Params.Input[1].SourceCount > 0 && DA.GetDataTree(1, out GH_Structure<GH_ToolPathPlane> tppTree) && tppTree != null)
                tppInput = tppTree;

            GH_Structure<GH_Plane> planeInput = new GH_Structure<GH_Plane>();
            if (Params.Input[2].SourceCount > 0 && DA.GetDataTree(2, out GH_Structure<GH_Plane> planeTree) && planeTree != null)
                planeInput = planeTree;

            string      ncCode     = string.Empty;
            string      folderPath = string.Empty;
            string      fileName   = "output";
            bool        saveTrigger = false;
            // Return values are ignored here, so each input keeps the default set above when
            // nothing is supplied.
            DA.GetData(3, ref ncCode);
            DA.GetData(4, ref folderPath);
            DA.GetData(5, ref fileName);
            DA.GetData(6, ref saveTrigger);

            var tools = new List<ToolDefinition>();
            // With no tools connected, the list stays empty and is passed on as it is.
            DA.GetDataList(7, tools);

            bool fixSingularities = false;
            DA.GetData(8, ref fixSingularities);

            // Translates by the vector from the base point to the origin. Example: base (100, 50,
            // 0) turns world (120, 50, 10) into (20, 0, 10). Plane orientations are not changed.
            Transform xform = Transform.Translation(Point3d.Origin - basePoint);

            // ── Transform tool path plane tree ───────────────────────────────────
            GH_Structure<GH_ToolPathPlane> tppOut = new GH_Structure<GH_ToolPathPlane>();
            foreach (GH_Path path in tppInput.Paths)
            {
                foreach (GH_ToolPathPlane tppItem in tppInput.get_DataList(path))
                {
                    // Null items are appended as null so item indices in each branch stay aligned
                    // with the input.
                    if (tppItem?.Value == null) { tppOut.Append(null, path); continue; }
                    // The translation is applied to the object Clone returns, not to the input's
                    // own model.
                    ToolPathPlaneModel model = tppItem.Value.Clone() as ToolPathPlaneModel;
                    // Plane is a struct, so tp is a copy and must be assigned back to the model
                    // after transforming.
                    Plane tp = model.ToolPathPlane;
                    tp.Transform(xform);
                    model.ToolPathPlane = tp;
                    tppOut.Append(new GH_ToolPathPlane(model), path);
                }
            }

            // ── Transform plane list tree ─────────────────────────────────────────
            GH_Structure<GH_Plane> planeOut = new GH_Structure<GH_Plane>();
            foreach (GH_Path path in planeInput.Paths)
            {
                foreach (GH_Plane ghPlane in planeInput.get_DataList(path))
                {
                    if (ghPlane == null) { planeOut.Append(null, path); continue; }
                    // Reading Value copies the struct, so the input GH_Plane keeps its value and a
                    // new GH_Plane carries the result.
                    Plane pl = ghPlane.Value;
                    pl.Transform(xform);
                    planeOut.Append(new GH_Plane(pl), path);
                }
            }

            // ── Mode A: generate cut*.nc files from transformed TPP tree ─────────
            string ncOut = string.Empty;
            // Generation takes priority: when the tool path input is wired and has items, the
            // NCCode input is ignored even if it is set.
            if (Params.Input[1].SourceCount > 0 && tppInput.DataCount > 0)
            {
                // The split works on the translated tree, so the generated code is already in base
                // coordinates.
                var (cutPaths, ptpSegments) = NCCodeUtility.SplitByPtp(tppOut);

                // With no segments, one empty PtpSegment is added so that at least one cut file,
                // cut1.nc, is still generated.
                if (ptpSegments.Count == 0)
                    ptpSegments.Add(new PtpSegment());

                var cutNames    = new List<string>();
                var cutContents = new List<string>();
                // One index links each name, its content and its segment, giving cut1.nc, cut2.nc
                // and so on in segment order; the name without its extension goes to the
                // generator.
                for (int i = 0; i < ptpSegments.Count; i++)
                {
                    cutNames.Add($"cut{i + 1}.nc");
                    cutContents.Add(NCCodeUtility.GenerateCutFileContent(
                        ptpSegments[i], tools, $"cut{i + 1}", fixSingularities, 15000.0));
                }

                // The combined text becomes the NC output whether or not Save is set.
                ncOut = NCCodeUtility.BuildCombinedNCCode(cutPaths, ptpSegments, cutContents);

                // A folder and Save are enough here. The FileName input is not used, and the
                // archive name is always test.zip.
                if (saveTrigger && !string.IsNullOrEmpty(folderPath))
                {
                    var filesForZip = new List<(string Name, string Content)>();
                    for (int i = 0; i < cutNames.Count; i++)
                        filesForZip.Add((cutNames[i], cutContents[i]));

                    try
                    {
                        // The generated source and data texts are passed under the names test.src
                        // and test.dat, together with each cut file's name and content.
                        NCCodeUtility.SaveAsSrcZip(
                            folderPath, "test.zip",
                            NCCodeUtility.GenerateTestSrc(cutPaths, cutNames, ptpSegments),
                            NCCodeUtility.GetTestDatContent(),
                            filesForZip, "test.src", "test.dat");
                    }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
                }
            }
            // ── Mode B: regex-patch existing NC code X/Y/Z ───────────────────────
            else if (!string.IsNullOrEmpty(ncCode))
            {
                // This branch runs only when no tool path data was usable and NC text was given;
                // with neither, the NC output stays empty.
                ncOut = TransformNCCode(ncCode, xform);

                if (saveTrigger && !string.IsNullOrEmpty(folderPath) && !string.IsNullOrEmpty(ncOut))
                {
                    // The name comes from a leading %name line of the rewritten text, or else from
                    // FileName.
                    string fName = ExtractFileNameFromNC(ncOut, fileName);
                    try
                    {
                        // An existing file of that name is overwritten. An I/O failure becomes an
                        // error message, and the outputs are still set.
                        File.WriteAllText(Path.Combine(folderPath, fName + ".nc"), ncOut, Encoding.ASCII);
                    }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
                }
            }

            // All three outputs are set on every solve that gets past the license and base point
            // checks.
            DA.SetDataTree(0, tppOut);
            DA.SetDataTree(1, planeOut);
            DA.SetData(2, ncOut);
        }

        private static string ExtractFileNameFromNC(string ncCode, string fallback)
        {
            // Only the first line counts. Example: "%PART7 " gives "PART7", while a bare "%" gives
            // the fallback.
            string first = ncCode.Split('\n')[0].TrimEnd('\r').Trim();
            if (first.StartsWith("%"))
            {
                string name = first.Substring(1).Trim();
                if (name.Length > 0) return name;
            }
            return fallback;
        }

        /// <summary>
        /// Group 1 keeps the optional space after the axis letter so the rewritten numbers keep the
        /// original spacing. A trailing point, as in "X12.", is part of the number; either case
        /// of letter is read.
        /// </summary>
        private static readonly Regex _xRe = new Regex(@"X( ?)(-?\d+(?:\.\d*)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex _yRe = new Regex(@"Y( ?)(-?\d+(?:\.\d*)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex _zRe = new Regex(@"Z( ?)(-?\d+(?:\.\d*)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // A block number before the motion word; G2/G3, which end the linear motion mode.
        private static readonly Regex _blockRe = new Regex(@"^N\d+\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex _arcRe = new Regex(@"^G0?[23](?!\d)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static string TransformNCCode(string ncCode, Transform xform)
        {
            // Null or empty input comes back as it is.
            if (string.IsNullOrEmpty(ncCode)) return ncCode;

            // CRLF input comes back with LF endings, and every line, including the empty one after
            // a trailing newline, is followed by '\n'.
            string[]      lines = ncCode.Split('\n');
            StringBuilder sb    = new StringBuilder(ncCode.Length);
            // G0/G1 stay in force for the coordinate lines after them, until G2/G3.
            bool linear = false;

            foreach (string raw in lines)
            {
                string line    = raw.TrimEnd('\r');
                // The block number and leading whitespace are removed only for the tests; the axis
                // regexes run on the whole line.
                string trimmed = _blockRe.Replace(line.TrimStart(), "");

                // The prefix match, after any block number, also covers G00, G01 and G10, and
                // does not match case. Only these motion lines, and coordinate lines after them,
                // are rewritten.
                bool motion = trimmed.StartsWith("G0",  StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("G1",  StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("SPTP", StringComparison.OrdinalIgnoreCase);
                // Any other line, such as a comment or an M code, leaves the mode as it was.
                if (motion) linear = true;
                else if (_arcRe.IsMatch(trimmed)) linear = false;
                // A line is rewritten if it is a motion line, or if linear mode holds and the line
                // starts with an axis letter.
                if (motion || (linear && trimmed.Length > 0 && "XYZxyz".IndexOf(trimmed[0]) >= 0))
                {
                    Match mx = _xRe.Match(line);
                    Match my = _yRe.Match(line);
                    Match mz = _zRe.Match(line);

                    if (mx.Success || my.Success || mz.Success)
                    {
                        // An absent axis reads as 0, with no value carried from earlier lines.
                        // Under a translation each axis moves on its own, and only axes present on
                        // the line are written back, so that 0 never reaches the output.
                        double x = mx.Success ? double.Parse(mx.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                        double y = my.Success ? double.Parse(my.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                        double z = mz.Success ? double.Parse(mz.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;

                        // Example with base (100, 50, 0): "G1 X120 Z10" becomes "G1 X20.0000
                        // Z10.0000". The point's Y of -50 is discarded because Y was not on the
                        // line.
                        Point3d pt = new Point3d(x, y, z);
                        pt.Transform(xform);

                        // Values are written with four decimals in invariant culture, and the
                        // group 1 space is put back after the letter.
                        if (mx.Success) line = _xRe.Replace(line, FormattableString.Invariant($"X{mx.Groups[1].Value}{pt.X:F4}"));
                        if (my.Success) line = _yRe.Replace(line, FormattableString.Invariant($"Y{my.Groups[1].Value}{pt.Y:F4}"));
                        if (mz.Success) line = _zRe.Replace(line, FormattableString.Invariant($"Z{mz.Groups[1].Value}{pt.Z:F4}"));
                    }
                }

                sb.Append(line).Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Primary exposure places the component in the first group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The icon is read from the assembly's manifest resources by its full name. A
                // missing resource gives a null icon instead of an error, and each read builds a
                // new Bitmap.
                var stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.OrientBasePoint.png");
                return stream != null ? new System.Drawing.Bitmap(stream) : null;
            }
        }

        /// <summary>
        /// Grasshopper stores this GUID in saved definitions to find the component again, so it has
        /// to stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3a7f1c2e-84b0-4d91-b3e5-6f920da8c471");
    }
}
