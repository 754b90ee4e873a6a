using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.License;
using cyrolor.Utilities;
using KUKAprcCore.PRC_Classes;
using KUKAprcGH.PRC_IOClasses;

namespace cyrolor.Components.Generate
{
    using Path = System.IO.Path;

    /// <summary>
    /// Reads a KUKA.CNC project folder and turns it into a KUKA|prc command
    /// list.
    ///
    /// A folder holds a .src program plus the .nc files it calls through
    /// gCodeExecute. The .src is read line by line: HOME moves and inline
    /// SPTP/SLIN targets become commands where they stand, and every called
    /// .nc file contributes its G0/G1 moves at that point of the program.
    /// </summary>
    public class KrlProjectToPRCComponent : GH_Component
    {
        public KrlProjectToPRCComponent()
          : base("KRL Project to prc", "KRL2prc",
                "Flatten a KUKA.CNC project folder (.src + the .nc files it calls) into a single ordered list of KUKA|prc commands.",
                "TalvidorRobot", "04 Generate")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("FolderPath", "FP",
                "Project folder holding the .src program and the sub-folder of .nc files",
                GH_ParamAccess.item);
            pManager.AddTextParameter("ProgramName", "PN",
                "Name of the .src to read, without extension. Leave empty when the folder holds exactly one .src.",
                GH_ParamAccess.item, string.Empty);
            pManager.AddPlaneParameter("HomePlane", "HP",
                "Pose substituted for 'SPTP $H_POS'. XHOME is an axis-space position that the files do not carry, so without this the HOME moves are skipped and reported.",
                GH_ParamAccess.item);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("prcCommands", "CMD",
                "KUKA|prc LIN/PTP commands for the whole program, in execution order",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info",
                "Which files were read, how many commands each contributed, and what was skipped",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Target of an inline move or an NC line. Axes a line does not name stay at their current
        /// value, which starts at zero.
        /// </summary>
        struct Pose
        {
            public double X, Y, Z, A, B, C;
        }

        // 'SPTP $H_POS' — move to the home axis position.
        static readonly Regex HomeRegex = new Regex(
            @"^S?PTP\s+\$H_POS\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // 'SPTP {X ..., A ..., ..., C ...}' — an inline Cartesian move.
        static readonly Regex KrlMoveRegex = new Regex(
            @"^(?<kw>SPTP|SLIN|LIN|PTP)\s*\{(?<body>[^}]*)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Each .nc file the .src calls, in order.
        static readonly Regex GCodeExecuteRegex = new Regex(
            @"gCodeExecute\s*\(\s*""(?<path>[^""]+)""\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A motion word G0 to G3 (G00 to G03), after a block number if there is one and with or
        /// without a space before the axes. (?!\d) stops it at G10 or G100, so other G words and
        /// M or T lines are not motion.
        /// </summary>
        static readonly Regex NcMotionRegex = new Regex(
            @"^(?:N\d+\s*)?G0?(?<g>[0-3])(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // A line of coordinates alone, which moves in the motion mode in force.
        static readonly Regex NcCoordinatesRegex = new Regex(
            @"^(?:N\d+\s*)?[XYZABC]\s*[+-]?\.?\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // One axis word at a time — NC lines are loose about commas and spacing.
        static readonly Regex AxisRegex = new Regex(
            @"(?<k>[XYZABC])\s*(?<v>[+-]?(?:\d+\.?\d*|\.\d+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            string folderPath = string.Empty;
            string programName = string.Empty;
            // Stays Plane.Unset when HomePlane is not wired, so IsValid below is false and HOME
            // moves are counted instead of emitted.
            Plane homePlane = Plane.Unset;

            // FolderPath is the only required input. Without it the component does nothing and
            // adds no message.
            if (!DA.GetData(0, ref folderPath)) return;
            DA.GetData(1, ref programName);
            DA.GetData(2, ref homePlane);

            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Folder not found: " + folderPath);
                return;
            }

            // ResolveSrcPath has already reported why when it returns null.
            string srcPath = ResolveSrcPath(folderPath, programName);
            if (srcPath == null)
                return;

            var info = new StringBuilder();
            info.AppendLine("Program: " + Path.GetFileName(srcPath));

            var commands = new List<GH_PRC_CommandData>();
            int skippedHomes = 0;
            // Every .nc file the .src references that is not in the folder.
            var missingFiles = new List<string>();

            // Home is converted once, so every SPTP $H_POS in the program gives the same PTP
            // command.
            bool haveHome = homePlane.IsValid;
            Pose home = default(Pose);
            if (haveHome)
            {
                double a, b, c;
                PlaneUtility.PlaneToKukaABC(homePlane, out a, out b, out c);
                home = new Pose
                {
                    X = homePlane.OriginX,
                    Y = homePlane.OriginY,
                    Z = homePlane.OriginZ,
                    A = a, B = b, C = c
                };
            }

            // Walk the .src line by line. KRL comments run from ';' to end of
            // line, so cut those before looking for statements.
            foreach (string rawLine in File.ReadAllLines(srcPath))
            {
                string noComment = rawLine;
                int semi = noComment.IndexOf(';');
                // Any ';' cuts the line, including one inside a quoted gCodeExecute path. Such a
                // call is then lost or mis-read.
                if (semi >= 0) noComment = noComment.Substring(0, semi);

                string line = noComment.Trim();
                if (line.Length == 0) continue;

                // SPTP $H_POS — goes to the XHOME axis position. That axis
                // position is not written down anywhere in these files, so the
                // home pose has to come in as a Plane.
                if (HomeRegex.IsMatch(line))
                {
                    // HOME is emitted as PTP, in the same way an SPTP inline target is.
                    if (haveHome)
                        commands.Add(MakeCommand(home, true));
                    else
                        skippedHomes++;
                    continue;
                }

                // SPTP {X ..., A ..., ..., C ...} — an absolute Cartesian move.
                Match moveMatch = KrlMoveRegex.Match(line);
                if (moveMatch.Success)
                {
                    // An inline move starts from a zeroed pose each time and does not inherit axes
                    // from the line before. A target that leaves out Z therefore gets Z = 0.
                    Pose pose = default(Pose);
                    ApplyAxisWords(moveMatch.Groups["body"].Value, ref pose);

                    string keyword = moveMatch.Groups["kw"].Value.ToUpperInvariant();
                    // SPTP and PTP are point-to-point; SLIN and LIN are linear.
                    bool isPtp = keyword == "SPTP" || keyword == "PTP";
                    commands.Add(MakeCommand(pose, isPtp));
                    continue;
                }

                // gCodeExecute("Postprocess_workpieces/UntitledProgram11-001.nc")
                Match execMatch = GCodeExecuteRegex.Match(line);
                if (execMatch.Success)
                {
                    string relative = execMatch.Groups["path"].Value
                        .Replace('/', Path.DirectorySeparatorChar);
                    // The path in the call is taken as relative to the project folder. Forward
                    // slashes are mapped so Path.Combine works on Windows.
                    string ncPath = Path.Combine(folderPath, relative);

                    if (!File.Exists(ncPath))
                    {
                        missingFiles.Add(execMatch.Groups["path"].Value);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "gCodeExecute references a file that is not in the folder: " + execMatch.Groups["path"].Value);
                        // Carry on rather than abort: the .nc files are independent,
                        // so one that is not there should not cost the others.
                        continue;
                    }

                    // The count is taken before and after so the Info line gives this file's own
                    // number of LIN moves.
                    int before = commands.Count;
                    AppendNcFile(ncPath, commands);
                    info.AppendLine(string.Format("  {0}: {1} LIN",
                        execMatch.Groups["path"].Value, commands.Count - before));
                    continue;
                }
                // Everything else has no bearing on the point sequence.
            }

            if (skippedHomes > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Skipped {skippedHomes} 'SPTP $H_POS' move(s). XHOME is an axis-space " +
                    "position the files do not carry — supply HomePlane to include them.");

            // With no motion at all, neither output is set. Info is lost too, even when files were
            // read or reported missing.
            if (commands.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No motion found in the program.");
                return;
            }

            info.AppendLine();
            info.AppendLine(string.Format("Commands:      {0}", commands.Count));
            // This reports "included" whenever HomePlane is valid, even if the program had no HOME
            // move.
            info.AppendLine("HOME moves:    " + (haveHome ? "included" : skippedHomes + " skipped"));
            if (missingFiles.Count > 0)
                info.AppendLine("Missing files: " + string.Join(", ", missingFiles));

            DA.SetDataList(0, commands);
            DA.SetData(1, info.ToString());
        }

        /// <summary>
        /// Pick the .src to run. One folder can hold several programs, so a
        /// specific one may be named; with a single .src the name can be left
        /// empty.
        /// </summary>
        string ResolveSrcPath(string folderPath, string programName)
        {
            if (!string.IsNullOrWhiteSpace(programName))
            {
                // The given name is stripped of any extension and has ".src" added. "Main",
                // "Main.src" and "Main.txt" all resolve to Main.src.
                string named = Path.Combine(folderPath,
                    Path.GetFileNameWithoutExtension(programName.Trim()) + ".src");
                if (File.Exists(named))
                    return named;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    Path.GetFileName(named) + " not found in " + folderPath);
                return null;
            }

            // Only the top folder is searched. The .nc sub-folder is never scanned for programs.
            string[] srcFiles = Directory.GetFiles(folderPath, "*.src", SearchOption.TopDirectoryOnly);
            if (srcFiles.Length == 1)
                return srcFiles[0];

            if (srcFiles.Length == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No .src file in " + folderPath);
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"{srcFiles.Length} .src files in the folder — set ProgramName to pick one: " +
                    string.Join(", ", System.Linq.Enumerable.Select(srcFiles, Path.GetFileNameWithoutExtension)));
            return null;
        }

        /// <summary>
        /// Read one .nc file's motion words and append them as commands.
        /// A line only changes the axes it names, the rest carry straight on
        /// — the same behaviour G-code gives.
        /// </summary>
        static void AppendNcFile(string ncPath, List<GH_PRC_CommandData> commands)
        {
            // Each .nc file starts from a zero pose and does not carry on from the previous file
            // or the .src. Axes the file has not yet named are 0 in its first moves.
            var pose = default(Pose);
            // G0 and G1 stay in force for the coordinate lines after them, until G2 or G3.
            bool linear = false;
            foreach (string raw in File.ReadAllLines(ncPath))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // '%' tape markers, '#' lines and lines starting with a '(' comment are skipped
                // before the motion test.
                if (line.StartsWith("%") || line.StartsWith("#")) continue;
                if (line.StartsWith("(")) continue;
                Match motion = NcMotionRegex.Match(line);
                if (motion.Success) linear = motion.Groups["g"].Value == "0" || motion.Groups["g"].Value == "1";
                else if (!NcCoordinatesRegex.IsMatch(line)) continue;
                if (!linear) continue;

                // The whole line is scanned, so an axis letter inside a trailing "(...)" comment
                // would also be applied.
                ApplyAxisWords(line, ref pose);
                // G0 rapids come out as LIN as well, just like G1. Every NC motion becomes a
                // linear command.
                commands.Add(MakeCommand(pose, false));
            }
        }

        /// <summary>Overwrite only the axes the text names, leaving the rest of the pose alone.</summary>
        static void ApplyAxisWords(string text, ref Pose pose)
        {
            foreach (Match m in AxisRegex.Matches(text))
            {
                double v;
                // A match that does not parse leaves that axis unchanged. Invariant culture keeps
                // '.' as the decimal point whatever the machine locale.
                if (!double.TryParse(m.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    continue;

                switch (char.ToUpperInvariant(m.Groups["k"].Value[0]))
                {
                    case 'X': pose.X = v; break;
                    case 'Y': pose.Y = v; break;
                    case 'Z': pose.Z = v; break;
                    case 'A': pose.A = v; break;
                    case 'B': pose.B = v; break;
                    case 'C': pose.C = v; break;
                }
            }
        }

        // Build one KUKA|prc LIN or PTP command from a pose.
        static GH_PRC_CommandData MakeCommand(Pose p, bool isPtp)
        {
            var frame = GCodeToPRCComponent.KukaAbcToPlane(p.X, p.Y, p.Z, p.A, p.B, p.C);
            // The plane and the Cartesian values are built from the same six numbers, so both
            // describe the same target.
            var cartesian = new PRC_CartesianVals(p.X, p.Y, p.Z, p.A, p.B, p.C, 0);
            // Axis values are placeholders. The target is defined only by the Cartesian frame.
            var axVals = new PRC_AxVals(0, 0, 0, 0, 0, 0, double.NaN, double.NaN, double.NaN, double.NaN, 0);

            PRC_LINPTPmove move;
            PRC_CommandData cmd;

            if (isPtp)
            {
                move = new PRC_LINPTPmove(
                    true,
                    frame,
                    "010",
                    "",
                    "C_PTP",
                    -1,
                    cartesian,
                    axVals);
                cmd = new PRC_CommandData(PRC_CommandType.PTPmove, move, -1024);
            }
            else
            {
                move = new PRC_LINPTPmove(
                    false,
                    frame,
                    "C_DIS",
                    -1,
                    cartesian,
                    axVals);
                cmd = new PRC_CommandData(PRC_CommandType.LINmove, move, -1024);
            }

            return new GH_PRC_CommandData(cmd);
        }

        protected override System.Drawing.Bitmap Icon => null;

        public override Guid ComponentGuid =>
            new Guid("3D5C1A47-9E62-4B08-BF31-6A0D2E77C914");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
