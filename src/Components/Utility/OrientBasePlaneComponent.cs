/*
 * Re-expresses world-coordinate data in the frame of a given base plane, inside Grasshopper.
 * SolveInstance builds one PlaneToPlane transform from the base plane to world XY. It applies that
 * transform to each non-null tool path plane, to each plane in the plane tree and, through
 * TransformNCCode, to the X/Y/Z words of the NC text. Tree paths and null items pass through in
 * place, so the outputs line up with the inputs. When Save is set, the rewritten NC text is also
 * written to a .nc file, named by ExtractFileNameFromNC from a leading %name line or the FileName
 * input.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using cyrolor.Helpers;
using cyrolor.Params;
using cyrolor.ToolPathGenerator;
using cyrolor.Types;

namespace cyrolor.Components.Utility
{
    using Path = System.IO.Path;

    public class OrientBasePlaneComponent : GH_Component
    {
        public OrientBasePlaneComponent()
            : base("Orient Base Plane",
                   "OBP",
                   "Converts world-coordinate planes to BASE[1]-relative coordinates. " +
                   "Supply the full BASE frame plane (origin + axes from 3-point teach) to correctly handle both translation and rotation.",
                   "TalvidorRobot", "05 Utility")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 is the only required input; without a plane, SolveInstance returns before
            // setting any output.
            pManager.AddPlaneParameter(
                "BASE Frame", "BF",
                "Full BASE[1] frame plane in world coordinates — origin = BASE_DATA[1].XYZ, " +
                "axes = work-table orientation from 3-point teach. Handles both translation and rotation " +
                "(X_base = R^-1 * (X_world - BASE.origin)).",
                GH_ParamAccess.item);

            // SolveInstance reads inputs by position 0 to 6, so reordering these calls needs
            // matching changes there and in the Optional loop below.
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
                "NC code — G0/G1 line X Y Z values will be transformed",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "FilePath", "FP",
                "Directory path to save the .nc file",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "FileName", "FN",
                "File name (without extension). If NC code starts with %name, that name is used instead.",
                GH_ParamAccess.item, "output");

            pManager.AddBooleanParameter(
                "Save", "S",
                "Press button to save the NC file",
                GH_ParamAccess.item, false);

            // Marks inputs 1 to 6 optional, leaving the base frame as the only one a solve cannot
            // skip; an unconnected tree input gives an empty output tree.
            for (int i = 1; i <= 6; i++)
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
                "Transformed NC code",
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

            Plane basePlane = Plane.WorldXY;
            if (!DA.GetData(0, ref basePlane)) return;

            GH_Structure<GH_ToolPathPlane> tppInput = new GH_Structure<GH_ToolPathPlane>();
            // The tree is read only when a wire is connected; otherwise the empty structure is
            // kept and the loop below yields an empty tree.
            if (Params.Input[1].SourceCount > 0 && DA.GetDataTree(1, out GH_Structure<GH_ToolPathPlane> tppTree) && tppTree != null)
                tppInput = tppTree;

            GH_Structure<GH_Plane> planeInput = new GH_Structure<GH_Plane>();
            if (Params.Input[2].SourceCount > 0 && DA.GetDataTree(2, out GH_Structure<GH_Plane> planeTree) && planeTree != null)
                planeInput = planeTree;

            string ncCode = string.Empty;
            // Return values are ignored for these optional inputs, so each keeps the value set
            // here when nothing is supplied.
            DA.GetData(3, ref ncCode);

            string folderPath  = string.Empty;
            string fileName    = "output";
            bool   save        = false;
            DA.GetData(4, ref folderPath);
            DA.GetData(5, ref fileName);
            DA.GetData(6, ref save);

            // Maps a point's coordinates in the base frame onto the same numbers in world XY, so a
            // world point comes out as base-relative coordinates. Example: base origin (100, 0, 0)
            // turned 90° about Z maps world point (100, 10, 0) to (10, 0, 0).
            Transform xform = Transform.PlaneToPlane(basePlane, Plane.WorldXY);

            GH_Structure<GH_ToolPathPlane> tppOut = new GH_Structure<GH_ToolPathPlane>();
            foreach (GH_Path path in tppInput.Paths)
            {
                foreach (GH_ToolPathPlane tppItem in tppInput.get_DataList(path))
                {
                    // Null items are appended as null so item indices in each branch stay aligned
                    // with the input.
                    if (tppItem?.Value == null) { tppOut.Append(null, path); continue; }
                    // The transform is applied to the object Clone returns, not to the input's own
                    // model.
                    ToolPathPlaneModel model = tppItem.Value.Clone() as ToolPathPlaneModel;
                    // Plane is a struct, so tp is a copy and the transformed value has to be
                    // assigned back to the model two lines down.
                    Plane tp = model.ToolPathPlane;
                    tp.Transform(xform);
                    model.ToolPathPlane = tp;
                    tppOut.Append(new GH_ToolPathPlane(model), path);
                }
            }

            GH_Structure<GH_Plane> planeOut = new GH_Structure<GH_Plane>();
            foreach (GH_Path path in planeInput.Paths)
            {
                foreach (GH_Plane ghPlane in planeInput.get_DataList(path))
                {
                    if (ghPlane == null) { planeOut.Append(null, path); continue; }
                    // Reading Value copies the struct, so transforming pl leaves the input
                    // GH_Plane as it was, and a new GH_Plane carries the result.
                    Plane pl = ghPlane.Value;
                    pl.Transform(xform);
                    planeOut.Append(new GH_Plane(pl), path);
                }
            }

            // Runs even when ncCode is empty; TransformNCCode then returns the empty string
            // unchanged, and nothing is saved.
            string ncOut = TransformNCCode(ncCode, xform);

            // Saving needs all three conditions: Save true, a folder and non-empty output. Each
            // solve with Save true writes the file again.
            if (save && !string.IsNullOrEmpty(folderPath) && !string.IsNullOrEmpty(ncOut))
            {
                // The name is taken from the rewritten text, whose first line is left as it is
                // unless it is a motion line.
                string fName = ExtractFileNameFromNC(ncOut, fileName);
                try
                {
                    // An existing file of that name is overwritten. Any I/O failure becomes an
                    // error message on the component, and the outputs below are still set.
                    File.WriteAllText(Path.Combine(folderPath, fName + ".nc"), ncOut, Encoding.ASCII);
                }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
            }

            DA.SetDataTree(0, tppOut);
            DA.SetDataTree(1, planeOut);
            DA.SetData(2, ncOut);
        }

        private static string ExtractFileNameFromNC(string ncCode, string fallback)
        {
            // Only the first line counts. Example: a first line "%PART7 " gives "PART7", while a
            // bare "%" or any other first line gives the fallback.
            string first = ncCode.Split('\n')[0].TrimEnd('\r').Trim();
            if (first.StartsWith("%"))
            {
                string name = first.Substring(1).Trim();
                if (name.Length > 0) return name;
            }
            return fallback;
        }

        /// <summary>
        /// Group 1 keeps an optional single space after the letter so the rewrite keeps the
        /// original "X 12.5" versus "X12.5" spacing. A trailing point, as in "X12.", is part of
        /// the number; numbers in exponent form or without a leading digit, such as ".5", are not
        /// matched. Either case of letter is read.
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

            // Splitting on '\n' and trimming '\r' means CRLF input comes back with LF endings.
            // Every line, including the empty one after a trailing newline, is followed by '\n'.
            string[]      lines = ncCode.Split('\n');
            StringBuilder sb    = new StringBuilder(ncCode.Length);
            // The last position read and the last one written: an axis a line leaves out keeps
            // its value, starting from 0. G0/G1 stay in force for coordinate lines until G2/G3.
            Point3d last = Point3d.Origin, lastOut = Point3d.Origin;
            // lastOut starts at the transformed origin, the output position of the unstated start
            // point, so the first line's added-axis check compares against it.
            lastOut.Transform(xform);
            bool linear = false;

            foreach (string raw in lines)
            {
                string line = raw.TrimEnd('\r');
                // Leading whitespace and an N block number are removed only for the tests; the
                // axis regexes below still run on the whole line.
                string trimmed = _blockRe.Replace(line.TrimStart(), "");

                // Lines beginning with G0, G1 or SPTP, after any block number, are rewritten, and
                // coordinate lines after them. The prefix test also admits G00, G01, G10 and
                // similar codes, because they start with the same characters.
                bool motion = trimmed.StartsWith("G0",  StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("G1",  StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("SPTP",StringComparison.OrdinalIgnoreCase);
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
                        // An axis missing from the line keeps the last value read, so a full point
                        // can be transformed.
                        double x = mx.Success ? double.Parse(mx.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : last.X;
                        double y = my.Success ? double.Parse(my.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : last.Y;
                        double z = mz.Success ? double.Parse(mz.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : last.Z;
                        last = new Point3d(x, y, z);

                        // Example with the base at the origin turned 90° about Z: "G1 X10" reads
                        // (10, 0, 0), which becomes (0, -10, 0). X is rewritten to X0.0000, and
                        // because Y moved from 0, " Y-10.0000" is added below.
                        Point3d pt = last;
                        pt.Transform(xform);

                        // Values are written with four decimals in invariant culture, and the
                        // group 1 space is put back after the letter.
                        if (mx.Success) line = _xRe.Replace(line, FormattableString.Invariant($"X{mx.Groups[1].Value}{pt.X:F4}"));
                        if (my.Success) line = _yRe.Replace(line, FormattableString.Invariant($"Y{my.Groups[1].Value}{pt.Y:F4}"));
                        if (mz.Success) line = _zRe.Replace(line, FormattableString.Invariant($"Z{mz.Groups[1].Value}{pt.Z:F4}"));
                        // A rotated base can move an axis the G-code line leaves out: its new
                        // value is written after the others.
                        if (!trimmed.StartsWith("SPTP", StringComparison.OrdinalIgnoreCase))
                        {
                            // The 1e-4 tolerance matches the four decimals written, so an omitted
                            // axis is added only when its written value would change.
                            if (!mx.Success && Math.Abs(pt.X - lastOut.X) > 1e-4) line += FormattableString.Invariant($" X{pt.X:F4}");
                            if (!my.Success && Math.Abs(pt.Y - lastOut.Y) > 1e-4) line += FormattableString.Invariant($" Y{pt.Y:F4}");
                            if (!mz.Success && Math.Abs(pt.Z - lastOut.Z) > 1e-4) line += FormattableString.Invariant($" Z{pt.Z:F4}");
                        }
                        // lastOut is updated on SPTP lines too, even though no axes are added to
                        // them.
                        lastOut = pt;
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

        /// <summary>
        /// The icon is read through EmbeddedResourceHelper by its resource name.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => EmbeddedResourceHelper.GetBitmap("OrientBasePlane.png");

        /// <summary>
        /// Grasshopper stores this GUID in saved definitions to find the component again, so it has
        /// to stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1309025f-f829-45e5-8aac-b474db2bbbfd");
    }
}
