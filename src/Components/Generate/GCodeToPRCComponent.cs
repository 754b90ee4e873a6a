/*
 * Parses NC text line by line and turns each recognised motion line into a KUKA|prc command for
 * downstream robot programming. ParseNCLines tries the SPTP pattern first, then the G01 pattern,
 * and skips every other line. Each match becomes a GCodeModel of six numbers, flagged as
 * point-to-point or linear. For each parsed motion, SolveInstance builds a plane from the X/Y/Z
 * position and the A/B/C angles via KukaAbcToPlane. It adds the same six values as Cartesian
 * values and wraps both in a PTP or LIN move. Commands keep the order of the lines in the NC text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using KUKAprcCore.Geometry;
using KUKAprcCore.PRC_Classes;
using KUKAprcGH.PRC_IOClasses;
using cyrolor.Utilities;

namespace cyrolor.Components.Generate
{
    public class GCodeToPRCComponent : GH_Component
    {
        /// <summary>
        /// Requires G01 followed by X, Y, Z, A, B, C in that fixed order, separated by whitespace;
        /// each value is a signed decimal such as -20.5, with no exponent and no leading-dot form
        /// like ".5". The match is not anchored, so text before G01 or after C is allowed, e.g.
        /// "N10 G01 X100 Y-20.5 Z3 A0 B90 C0". IgnoreCase also accepts "g01".
        /// </summary>
        private static readonly Regex LinRegex = new Regex(
            @"G01\s+X(?<x>[+-]?\d+(?:\.\d+)?)\s+Y(?<y>[+-]?\d+(?:\.\d+)?)\s+Z(?<z>[+-]?\d+(?:\.\d+)?)\s+A(?<a>[+-]?\d+(?:\.\d+)?)\s+B(?<b>[+-]?\d+(?:\.\d+)?)\s+C(?<c>[+-]?\d+(?:\.\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches forms like "SPTP {X 10, Y 0, Z 500, A 0, B 90, C 0}": fields in fixed order,
        /// comma-separated, with optional spaces. The closing brace must follow C directly, so any
        /// extra field inside the braces makes the line fail to match.
        /// </summary>
        private static readonly Regex SptpRegex = new Regex(
            @"SPTP\s*\{\s*X\s*(?<x>[+-]?\d+(?:\.\d+)?)\s*,\s*Y\s*(?<y>[+-]?\d+(?:\.\d+)?)\s*,\s*Z\s*(?<z>[+-]?\d+(?:\.\d+)?)\s*,\s*A\s*(?<a>[+-]?\d+(?:\.\d+)?)\s*,\s*B\s*(?<b>[+-]?\d+(?:\.\d+)?)\s*,\s*C\s*(?<c>[+-]?\d+(?:\.\d+)?)\s*\}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public GCodeToPRCComponent()
            : base("GCode to prc Command", "G2prc",
                "Converts KUKA NC GCode lines into KUKA|prc command objects.\n" +
                "G01 X Y Z A B C               → LIN command\n" +
                "SPTP {X Y Z A B C}            → PTP command (Cartesian)",
                "TalvidorRobot", "04 Generate") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("NCCode", "NC", "NC code string from NCGenerator", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("prcCommands", "CMD", "KUKA|prc LIN/PTP command objects, one per motion line", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            string ncCode = string.Empty;
            // With no NC input the solve ends silently; text with no motion lines gets the warning
            // below.
            if (!DA.GetData(0, ref ncCode)) return;

            var motions = ParseNCLines(ncCode);
            if (motions.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No G01 or SPTP motion lines found in NC code.");
                return;
            }

            var cmdList = new List<GH_PRC_CommandData>();
            foreach (var motion in motions)
            {
                PRC_CommandData cmd;
                var coords = motion.Model;

                // Both branches build the plane and the Cartesian values from the same six
                // numbers. Only the PTP branch passes BaseFrame and ToolFrame; the LIN branch
                // leaves them to the constructor's defaults.
                if (motion.IsPTP)
                {
                    var pos    = KukaAbcToPlane(coords.X, coords.Y, coords.Z, coords.A, coords.B, coords.C);
                    var target = new PRC_CartesianVals(coords.X, coords.Y, coords.Z, coords.A, coords.B, coords.C, configuration: 0);
                    var ptp = new PRC_LINPTPmove(
                        PTPmove: true,
                        pos: pos,
                        BaseFrame: "010",
                        ToolFrame: "",
                        NameAppendix: "C_PTP",
                        MotionSpeed: -1.0,
                        CartVals: target,
                        AxVals: new PRC_AxVals(0,0,0,0,0,0)
                    );
                    cmd = new PRC_CommandData(PRC_CommandType.PTPmove, ptp, -1024.0);
                }
                else
                {
                    var pos    = KukaAbcToPlane(coords.X, coords.Y, coords.Z, coords.A, coords.B, coords.C);
                    var target = new PRC_CartesianVals(coords.X, coords.Y, coords.Z, coords.A, coords.B, coords.C, configuration: 0);
                    var lin = new PRC_LINPTPmove(
                        PTPmove: false,
                        pos: pos,
                        NameAppendix: "C_DIS",
                        MotionSpeed: -1.0,
                        CartVals: target,
                        AxVals: new PRC_AxVals(0,0,0,0,0,0)
                    );
                    cmd = new PRC_CommandData(PRC_CommandType.LINmove, lin, -1024.0);
                }

                cmdList.Add(new GH_PRC_CommandData(cmd));
            }

            DA.SetDataList(0, cmdList);
        }

        /// <summary>
        /// Angles are in degrees and converted to radians. The terms match the columns of
        /// Rz(A)·Ry(B)·Rx(C): xAxis is the rotated Z direction and yAxis the rotated Y direction,
        /// so the plane normal (xAxis × yAxis) is the negated rotated X. Example: A=B=C=0 gives
        /// xAxis (0,0,1), yAxis (0,1,0) and normal (-1,0,0).
        /// </summary>
        internal static Plane KukaAbcToPlane(double x, double y, double z, double a, double b, double c)
        {
            double aR = a * Math.PI / 180.0, bR = b * Math.PI / 180.0, cR = c * Math.PI / 180.0;
            double ca = Math.Cos(aR), sa = Math.Sin(aR);
            double cb = Math.Cos(bR), sb = Math.Sin(bR);
            double cc = Math.Cos(cR), sc = Math.Sin(cR);
            var xAxis = new Vector3d(
                 ca*sb*cc + sa*sc,
                 sa*sb*cc - ca*sc,
                 cb*cc);
            var yAxis = new Vector3d(
                 ca*sb*sc - sa*cc,
                 sa*sb*sc + ca*cc,
                 cb*sc);
            return new Plane(new Point3d(x, y, z), xAxis, yAxis);
        }

        /// <summary>
        /// Pairs the six parsed values with the motion kind, so SolveInstance can choose PTP or LIN
        /// without re-reading the line.
        /// </summary>
        private struct ParsedMotion
        {
            public GCodeModel Model;
            public bool IsPTP;
            public ParsedMotion(GCodeModel model, bool isPTP) { Model = model; IsPTP = isPTP; }
        }

        private static List<ParsedMotion> ParseNCLines(string ncCode)
        {
            var list = new List<ParsedMotion>();
            // Splitting on '\n' alone still handles CRLF text, because Trim removes the trailing
            // '\r' before matching.
            string[] lines = ncCode.Split(new char[]{'\n'});

            foreach (var line in lines)
            {
                string trimmed = line.Trim();

                // SPTP is tested first, and a matching line skips the G01 test, so a line yields
                // at most one motion.
                var spMatch = SptpRegex.Match(trimmed);
                if (spMatch.Success)
                {
                    list.Add(new ParsedMotion(ParseMatch(spMatch), isPTP: true));
                    continue;
                }

                var linMatch = LinRegex.Match(trimmed);
                if (!linMatch.Success) continue;

                list.Add(new ParsedMotion(ParseMatch(linMatch), isPTP: false));
            }

            return list;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale; the
        /// regex groups contain only signs, digits and one optional fraction part.
        /// </summary>
        private static GCodeModel ParseMatch(Match m)
        {
            return new GCodeModel(
                double.Parse(m.Groups["x"].Value, System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(m.Groups["y"].Value, System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(m.Groups["z"].Value, System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(m.Groups["a"].Value, System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(m.Groups["b"].Value, System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(m.Groups["c"].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.GCodeToPRC.png");
                return stream != null ? new System.Drawing.Bitmap(stream) : null;
            }
        }
        /// <summary>
        /// Saved definitions identify the component by this GUID, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("89DBAEE7-1B6C-4750-9AA3-00811C0EBB91");
    }
}
