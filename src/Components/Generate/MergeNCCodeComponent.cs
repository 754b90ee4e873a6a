/*
 * Turns a list of NC code strings into a KRL batch program. Each string is parsed into a cut
 * program and rewritten as a normalised .nc cut file. A generated .src then calls every cut file
 * in order, wrapping each call in an approach, a plunge and a retract. SolveInstance drives the
 * flow: it cleans the inputs, calls ParseProgram per item, BuildCutFile per kept program and
 * BuildProgramSrc once, and takes the .dat text from NCCodeUtility. The parsed CutProgram objects
 * are the state shared between these steps, and their first and last motion poses become the
 * Cartesian targets of the wrapper moves. When at least one program survives parsing, every text
 * is set on the outputs. Files are written under <FolderPath>/<name>/ only when Save is true and
 * FolderPath is non-empty, after path checks keep each file inside the program folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using cyrolor.Utilities;

namespace cyrolor.Components.Generate
{
    using Path = System.IO.Path;

    /// <summary>
    /// Grasshopper component whose SolveInstance runs once per solution; every helper is static
    /// except ParseProgram, which needs the instance to raise runtime warnings.
    /// </summary>
    public class MergeNCCodeComponent : GH_Component
    {
        // Cartesian speed limits [m/s].
        private const double RapidVelCp = 0.025;   // 25 mm/s, set before the HOME move.
        private const double CutVelCp   = 0.1;     // 100 mm/s, set before the approach moves and CNC mode.

        // A "T<n> M6" tool-change line.
        private static readonly Regex ToolChangeRegex = new Regex(
            @"^T(\d+)\s+M6\s*$", RegexOptions.Compiled);

        // A line that only restates modal G90 / G94.
        private static readonly Regex ModalGRegex = new Regex(
            @"^G9[04](\s+G9[04])?\s*$", RegexOptions.Compiled);

        // A leading "%name" program-name line.
        private static readonly Regex ProgramNameRegex = new Regex(
            @"^%\s*(?<name>\S+)\s*$", RegexOptions.Compiled);

        // A motion word after a block number if there is one, with or without a space before the
        // axes; a line of coordinates alone moves in the motion mode in force.
        private static readonly Regex MotionRegex = new Regex(
            @"^(?:N\d+\s*)?G0?[0123](?!\d)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a line whose first word is an axis letter with a number, such as "X10", "N20
        /// Y-.5" or "z 3"; ParseProgram treats such a line as motion only once a motion word has
        /// already been seen.
        /// </summary>
        private static readonly Regex CoordinatesRegex = new Regex(
            @"^(?:N\d+\s*)?[XYZABC]\s*[+-]?\.?\d", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Finds each axis word anywhere on a line, in either case; the value part accepts forms
        /// such as 10, 10., -2.5 and .5.
        /// </summary>
        private static readonly Regex AxisRegex = new Regex(
            @"(?<k>[XYZABC])\s*(?<v>[+-]?(?:\d+\.?\d*|\.\d+))",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // KRL identifiers hard-cap at 24 characters.
        private static readonly Regex KrlIdentRegex = new Regex(
            @"^[A-Za-z_][A-Za-z0-9_]{0,23}$", RegexOptions.Compiled);

        /// <summary>
        /// Mutable record that ParseProgram fills for one input; Body excludes the header, a
        /// trailing bare M30 and dropped SPTP/SLIN lines, and First/Last mean something only when
        /// HasMotion is true.
        /// </summary>
        private sealed class CutProgram
        {
            public string Name;                 // program name, for the file name
            public int    Tool;                 // T<n> written at the top of the .nc
            public List<string> Body = new List<string>();   // program body only
            public Pose First;                  // first motion point, drives approach
            public Pose Last;                   // last motion point
            /// <summary>
            /// Set on the first line recognised as motion; until then coordinate-only lines are not
            /// tracked, and programs left false are skipped by SolveInstance.
            /// </summary>
            public bool HasMotion;
        }

        /// <summary>
        /// Value type, so assigning the running pose to First or Last stores a snapshot that later
        /// axis words do not change; axes never named in the code stay at 0.
        /// </summary>
        private struct Pose
        {
            public double X, Y, Z, A, B, C;
        }

        /// <summary>
        /// Registers the name, nickname, description, and the category and subcategory under which
        /// the component appears on the Grasshopper ribbon.
        /// </summary>
        public MergeNCCodeComponent()
            : base("Merge NC Code", "MergeNC",
                "Assemble a KUKA.CNC batch program (.src + .dat + cut files) from a list of NC code strings. One item becomes one cut file, called in list order. Approach and retract moves are generated from each file's own first and last G01 point.",
                "TalvidorRobot", "04 Generate") { }

        /// <summary>
        /// Declares twelve inputs whose indices 0 to 11 must match the GetData calls in
        /// SolveInstance; reordering them here alone would feed values into the wrong variables.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("NCCodes", "NC",
                "NC code strings. One item becomes one cut file, in list order.", GH_ParamAccess.list);
            pManager.AddTextParameter("FolderPath", "FP", "Parent folder. Save creates <FolderPath>/<FileName>/ beneath it.", GH_ParamAccess.item);
            pManager.AddTextParameter("FileName", "FN", "Program name, used for the output folder, the .src/.dat file names and the KRL DEF / DEFDAT identifiers.", GH_ParamAccess.item, "merged");
            pManager.AddBooleanParameter("Save", "S", "Press to write the program folder", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("ToolNumber", "T", "Cutting tool: $TOOL = TOOL_DATA[N], set after the HOME move. Default 2.", GH_ParamAccess.item, 2);
            pManager.AddIntegerParameter("BaseNumber", "B", "Cutting base: $BASE = BASE_DATA[N], set after the HOME move. Default 2.", GH_ParamAccess.item, 2);
            pManager.AddIntegerParameter("HomeToolNumber", "HT", "Start-up tool: $TOOL = TOOL_DATA[N], set before the HOME move. Default 13.", GH_ParamAccess.item, 13);
            pManager.AddIntegerParameter("HomeBaseNumber", "HB", "Start-up base: $BASE = BASE_DATA[N], set before the HOME move. Default 1.", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("SpindleRPM", "RPM", "Spindle speed for SPINDLE_FWD_START(rpm). 0 omits both the start and the trailing SPINDLE_STOP(). Default 3000.", GH_ParamAccess.item, 3000);
            pManager.AddNumberParameter("ApproachZ", "AZ", "Absolute Z (mm) of the SPTP move above each cut. Not an offset. Default 700.", GH_ParamAccess.item, 700.0);
            pManager.AddNumberParameter("PlungeZ", "PZ", "Absolute Z (mm) of the SLIN move that descends before entering CNC mode. Not an offset. Default 600.", GH_ParamAccess.item, 600.0);
            pManager.AddTextParameter("CutFolder", "CF", "Sub-folder holding the .nc files, and the prefix used in gCodeExecute(\"<CutFolder>/<program>.nc\"). Default \"Cut\".", GH_ParamAccess.item, "Cut");

            // Every input except NCCodes has a default, so all of them are optional.
            for (int i = 1; i < pManager.ParamCount; i++)
            {
                pManager[i].Optional = true;
            }
        }

        /// <summary>
        /// Output indices 0 to 3 are the ones SolveInstance writes with SetDataList and SetData.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("CutFiles", "CUT", "Cut file contents, one item per input, in call order", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Summary: per-input program name, tool, body line count, first/last point", GH_ParamAccess.item);
            pManager.AddTextParameter("SrcText", "SRC", "KRL .src file text. Always emitted so the program can be reviewed without enabling Save.", GH_ParamAccess.item);
            pManager.AddTextParameter("DatText", "DAT", "KRL .dat file text. Same content that Save writes.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Validates inputs, parses each NC item, builds all file texts, sets the outputs and then
        /// optionally writes files; any early return before the outputs are set leaves them empty.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // License gate.
            if (!License.LicenseManager.IsLicensed)
            {
                // Stops before any input is read, so no outputs are produced.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            // These locals mirror the registered defaults; GetData leaves a variable unchanged
            // when it collects nothing, so these values apply to unconnected optional inputs.
            var ncCodes      = new List<string>();
            var folderPath   = string.Empty;
            var fileName     = "merged";
            var save         = false;
            var toolNumber     = 2;
            var baseNumber     = 2;
            var homeToolNumber = 13;
            var homeBaseNumber = 1;
            var spindleRpm     = 3000;
            var approachZ    = 700.0;
            var plungeZ      = 600.0;
            var cutFolder    = "Cut";

            // Without a list there is nothing to merge, so the solve ends with no outputs.
            if (!DA.GetDataList(0, ncCodes)) return;
            DA.GetData(1, ref folderPath);
            DA.GetData(2, ref fileName);
            DA.GetData(3, ref save);
            DA.GetData(4, ref toolNumber);
            DA.GetData(5, ref baseNumber);
            DA.GetData(6, ref homeToolNumber);
            DA.GetData(7, ref homeBaseNumber);
            DA.GetData(8, ref spindleRpm);
            DA.GetData(9, ref approachZ);
            DA.GetData(10, ref plungeZ);
            DA.GetData(11, ref cutFolder);

            // One canonical program name. It is the KRL DEF / DEFDAT identifier,
            // the .src/.dat file stem and the output folder.
            var defName = fileName ?? string.Empty;
            // Only the last extension is cut, and only when the dot is not the first character:
            // "job.src" becomes "job", "a.b.c" becomes "a.b" and then fails the identifier check,
            // and ".src" is kept whole and fails it too.
            int dot = defName.LastIndexOf('.');
            if (dot > 0) defName = defName.Substring(0, dot);
            // The pattern needs 1 to 24 characters, so an empty or null FileName also takes the
            // fallback.
            if (!KrlIdentRegex.IsMatch(defName))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"FileName '{fileName}' is not a valid KRL identifier (letter/underscore start, alnum or underscore, max 24 chars). Falling back to 'test'.");
                // The fallback replaces defName entirely, so the folder, the .src/.dat stems and
                // the DEF names all switch to it together.
                defName = NCCodeUtility.DefaultDefName;
            }
            // "Cut/" and "Cut" name the same sub-folder; the wire format carries no
            // trailing slash, so strip it before it lands inside the gCodeExecute() path.
            cutFolder = (cutFolder ?? "Cut").Trim().Trim('/', '\\');
            // Example: " /Cut/ " trims to "Cut", while "\\" trims to empty and is reset to the
            // default.
            if (cutFolder.Length == 0) cutFolder = "Cut";

            // Checked after the name and folder clean-up, so those warnings can appear alongside
            // this one.
            if (ncCodes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No NC codes provided.");
                return;
            }

            var programs = new List<CutProgram>();
            // Case-insensitive because cut file names that differ only by case would land on the
            // same file on Windows.
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects the Info text: one line per input in list order, then a summary appended
            // after the loop.
            var sb = new StringBuilder();

            for (int i = 0; i < ncCodes.Count; i++)
            {
                // Blank items are noted in Info only, with no runtime warning, and do not use up
                // an ordinal.
                if (string.IsNullOrWhiteSpace(ncCodes[i]))
                {
                    sb.AppendLine($"  [SKIP] NC #{i}: empty");
                    continue;
                }

                // The ordinal is programs.Count + 1, so unnamed items are numbered by kept
                // programs rather than list position: with FileName "job", a blank item 0 and
                // unnamed items 1 and 2 become job1 and job2.
                CutProgram prog = ParseProgram(ncCodes[i], defName, programs.Count + 1);
                // A program without motion has no First pose to approach; it is dropped before it
                // reaches seenNames.
                if (!prog.HasMotion)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"NC #{i} ('{prog.Name}') has no G00/G01 motion line, so no " +
                        $"approach move can be derived. It is skipped.");
                    continue;
                }

                // Duplicates only warn and are still kept, so the .src calls the same file twice
                // and Save writes the later cut file over the earlier one.
                if (!seenNames.Add(prog.Name))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Duplicate program name '{prog.Name}' — the later cut file would overwrite the earlier one. Rename it upstream (the %name header drives the file name).");
                }
                // Only a warning; the .src keeps ToolNumber, and the cut file keeps the T word
                // from the NC, or 1 when it had none.
                if (prog.Tool != toolNumber)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"'{prog.Name}' declares T{prog.Tool} M6 but ToolNumber is " +
                        $"{toolNumber}, so $TOOL = TOOL_DATA[{toolNumber}] does not " +
                        $"match the tool the cut file selects.");
                }

                programs.Add(prog);
                sb.AppendLine($"  {prog.Name}: T{prog.Tool}, {prog.Body.Count} body lines, " +
                              $"first Z={Fmt(prog.First.Z)}, last Z={Fmt(prog.Last.Z)}");
            }

            // Reached when every item was blank or had no motion.
            if (programs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No usable NC code after parsing.");
                return;
            }

            var cutFiles  = new List<string>(programs.Count);
            // cutFiles stays index-aligned with programs, which the save loop relies on when it
            // pairs names with contents.
            foreach (var p in programs) cutFiles.Add(BuildCutFile(p));

            var src = BuildProgramSrc(programs, defName, cutFolder, toolNumber, baseNumber,
                homeToolNumber, homeBaseNumber, spindleRpm, approachZ, plungeZ);
            var dat = NCCodeUtility.BuildDatContent(defName);

            sb.AppendLine();
            sb.AppendLine($"Inputs:        {ncCodes.Count}");
            sb.AppendLine($"Cut files:     {programs.Count}");
            // Mirrors BuildProgramSrc: only a positive rpm emits SPINDLE_FWD_START and
            // SPINDLE_STOP, so 0 or a negative value reads as not driven.
            sb.AppendLine($"Spindle:       {(spindleRpm > 0 ? spindleRpm + " rpm" : "not driven")}");
            sb.AppendLine($"ApproachZ:     {Fmt(approachZ)} (absolute)");
            sb.AppendLine($"PlungeZ:       {Fmt(plungeZ)} (absolute)");
            sb.AppendLine($"gCodeExecute:  {cutFolder}/<program>.nc");
            sb.AppendLine("Program end:   SPINDLE_STOP() — no retract, no HOME. The last cut must end at a safe height");

            // Outputs are set before any disk write, so a skipped or failed save still leaves the
            // texts on the outputs.
            DA.SetDataList(0, cutFiles);
            DA.SetData(1, sb.ToString());
            // Always emitted, so the program can be reviewed without saving.
            DA.SetData(2, src);
            DA.SetData(3, dat);

            // An empty FolderPath skips writing without any message, even with Save on.
            if (save && !string.IsNullOrEmpty(folderPath))
            {
                try
                {
                    // Layout on disk: <FolderPath>/<defName>/ holds the .src and .dat, and
                    // <cutFolder>/ beneath it holds one .nc per program, matching the relative
                    // path passed to gCodeExecute().
                    var parent = Path.Combine(folderPath, defName);
                    var progDir = Path.Combine(parent, cutFolder);
                    // Stops before anything is created if cutFolder, such as "../other", resolves
                    // outside the program folder; "." is rejected too, because it resolves to the
                    // program folder itself and the root comparison needs a trailing separator.
                    if (!IsWithinFolder(parent, progDir))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"CutFolder '{cutFolder}' resolves outside the program folder '{parent}'. Nothing was written.");
                        return;
                    }
                    // CreateDirectory also creates the program folder above it and does nothing
                    // for folders that already exist.
                    Directory.CreateDirectory(progDir);

                    // The .src/.dat stay at the program root, one level above <cutFolder>/.
                    WriteAscii(Path.Combine(parent, defName + ".src"), src);
                    WriteAscii(Path.Combine(parent, defName + ".dat"), dat);
                    // Program names come from %name headers, so each cut path is checked on its
                    // own; a failing name skips only its own file, and the rest are still written.
                    for (int i = 0; i < programs.Count; i++)
                    {
                        var cutPath = Path.Combine(progDir, programs[i].Name + ".nc");
                        if (!IsWithinFolder(progDir, cutPath))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                $"Program name '{programs[i].Name}' resolves outside the cut folder '{progDir}'. The file was not written.");
                            continue;
                        }
                        // An existing file at this path is overwritten.
                        WriteAscii(cutPath, cutFiles[i]);
                    }
                }
                catch (Exception ex)
                {
                    // Any I/O failure ends the save at that point: files already written stay,
                    // later ones are not written, and the outputs set earlier remain.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                }
            }
        }

        /// <summary>
        /// Split a <c>.nc</c> payload into its program body and the first and
        /// last motion points.
        /// </summary>
        /// <remarks>
        /// The leading header block is consumed:
        /// <list type="bullet">
        ///   <item><c>%name</c> — sets the program name.</item>
        ///   <item><c>G90</c>/<c>G94</c> modal lines.</item>
        ///   <item><c>T&lt;n&gt; M6</c> — sets the tool number.</item>
        /// </list>
        /// Stray <c>SPTP</c>/<c>SLIN</c> lines in the body are dropped, and so is
        /// a trailing <c>M30</c>; <see cref="BuildCutFile"/> writes its own.
        /// </remarks>
        private CutProgram ParseProgram(string nc, string defName, int ordinal)
        {
            // Tool defaults to 1 when no T M6 line is found; Name stays null until a %name line or
            // the fallback below sets it.
            var prog = new CutProgram { Name = null, Tool = 1 };

            // All three line-ending styles are split, and StringSplitOptions.None keeps empty
            // lines so the indices stay valid as bodyStart and bodyEnd bounds.
            var rawLines = nc.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            // bodyStart and bodyEnd form the half-open range [bodyStart, bodyEnd) over rawLines.
            int bodyStart = 0;
            int bodyEnd = rawLines.Length;

            // Consume the one-off header block: %name, modal G90/G94, leading T M6.
            for (int i = 0; i < rawLines.Length; i++)
            {
                // Header lines may come in any order and may repeat, with a later %name or T M6
                // overwriting the earlier value; the loop stops at the first other line, and
                // everything from there on is body, even a later %name or T M6.
                string trimmed = rawLines[i].Trim();
                if (trimmed.Length == 0) { bodyStart = i + 1; continue; }

                var name = ProgramNameRegex.Match(trimmed);
                if (name.Success)
                {
                    prog.Name = name.Groups["name"].Value;
                    bodyStart = i + 1;
                    continue;
                }
                // Matches G90, G94 or a pair such as "G90 G94"; these lines are dropped because
                // BuildCutFile always writes its own G90 G94 line.
                if (ModalGRegex.IsMatch(trimmed)) { bodyStart = i + 1; continue; }

                var tool = ToolChangeRegex.Match(trimmed);
                if (tool.Success)
                {
                    // Example: "T3 M6" sets Tool to 3, while "T3 M06" does not match, ends the
                    // header and stays in the body.
                    prog.Tool = int.Parse(tool.Groups[1].Value, CultureInfo.InvariantCulture);
                    bodyStart = i + 1;
                    continue;
                }
                break;
            }

            // Consume the trailing M30.
            for (int i = rawLines.Length - 1; i >= bodyStart; i--)
            {
                // Walks back over trailing blank lines and removes at most one final M30; only a
                // bare "M30" counts, so "N100 M30" stays in the body and BuildCutFile still
                // appends its own.
                string trimmed = rawLines[i].Trim();
                if (trimmed.Length == 0) { bodyEnd = i; continue; }
                if (trimmed == "M30") { bodyEnd = i; break; }
                break;
            }

            if (string.IsNullOrEmpty(prog.Name))
            {
                // Example: defName "job" and ordinal 3 give "job3".
                prog.Name = defName + ordinal.ToString();
            }

            // Body, with approach/retract geometry captured from the G00/G01 lines.
            var current = new Pose();
            // Counts the SPTP/SLIN lines removed, reported once per program in a single warning.
            int dropped = 0;
            for (int i = bodyStart; i < bodyEnd; i++)
            {
                var raw = rawLines[i];
                if (string.IsNullOrWhiteSpace(raw)) continue;

                // Only trailing whitespace is removed, so the body keeps its original indentation
                // in the cut file.
                var line = raw.TrimEnd();

                var trimmedStart = line.TrimStart();
                // The prefix test runs on the line without its indentation and ignores case, so an
                // indented "slin ..." is dropped as well.
                if (trimmedStart.StartsWith("SPTP", StringComparison.OrdinalIgnoreCase) ||
                    trimmedStart.StartsWith("SLIN", StringComparison.OrdinalIgnoreCase))
                {
                    dropped++;
                    continue;
                }

                // Feeds, spindle words, comments and other non-motion lines are kept verbatim;
                // only the pose tracking below looks at motion.
                prog.Body.Add(line);

                // Lines starting with G0, G1, G2 or G3 (G00 to G03), or with coordinates after one
                // of them, move the pose. Axis words on any other line are ignored. Arc end points
                // count as motion, so First or Last can be an arc end.
                if (MotionRegex.IsMatch(trimmedStart) || (prog.HasMotion && CoordinatesRegex.IsMatch(trimmedStart)))
                {
                    // Example: after "G01 X10 Y20 Z5", a later line "Z2" matches CoordinatesRegex
                    // and moves only Z, so the pose becomes X10 Y20 Z2 with A, B and C still 0; a
                    // leading "X10" before any G word is kept in the body but not tracked.
                    ApplyAxisWords(line, ref current);
                    if (!prog.HasMotion)
                    {
                        // First is taken after the axis words of the first motion line are
                        // applied, so it holds that line's end point.
                        prog.First = current;
                        prog.HasMotion = true;
                    }
                    // Last is overwritten on every motion line and ends as the final tracked pose.
                    prog.Last = current;
                }
            }

            if (dropped > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"'{prog.Name}': dropped {dropped} SPTP/SLIN line(s). KRL motion " +
                    $"cannot live inside a .nc file; the approach and retract moves are " +
                    $"generated from ApproachZ / PlungeZ instead.");
            }

            return prog;
        }

        /// <summary>Accumulate the modal X/Y/Z/A/B/C target from one G00/G01 line.</summary>
        private static void ApplyAxisWords(string line, ref Pose pose)
        {
            // Every axis word on the line is applied in order, so a repeated letter keeps its last
            // value; a value that fails to parse leaves that axis unchanged.
            foreach (Match m in AxisRegex.Matches(line))
            {
                double v;
                if (!double.TryParse(m.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    continue;

                // Lower-case letters are folded to upper case, matching the IgnoreCase option on
                // AxisRegex.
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

        /// <summary>
        /// Rebuild a cut file in a fixed layout: <c>%name</c>, modal
        /// <c>G90</c>/<c>G94</c>, then the tool change, then the body, then <c>M30</c>.
        /// </summary>
        private static string BuildCutFile(CutProgram prog)
        {
            // Every line ends in CRLF, whatever line endings the input used.
            var sb = new StringBuilder();
            // Name and Tool come from the parse, so input with no header still gets a complete
            // one, for example "%job2", "G90 G94", "T1 M6".
            sb.Append('%').Append(prog.Name).Append("\r\n");
            sb.Append("G90 G94\r\n");
            sb.Append("T").Append(prog.Tool.ToString(CultureInfo.InvariantCulture)).Append(" M6\r\n");

            for (int i = 0; i < prog.Body.Count; i++)
            {
                sb.Append(prog.Body[i]).Append("\r\n");
            }
            // M30 is always appended once here, since ParseProgram removed any trailing bare M30.
            sb.Append("M30\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Build the KRL .src wrapper: INI fold, HOME move, spindle start, cutting
        /// tool and base, then an approach, a plunge, a gCodeExecute() and a retract per cut.
        /// </summary>
        /// <remarks>
        /// The program ends with <c>SPINDLE_STOP()</c> and nothing else: no HOME move, so
        /// the robot stays above the last cut at ApproachZ.
        /// </remarks>
        private static string BuildProgramSrc(
            List<CutProgram> programs,
            string defName,
            string cutFolder,
            int toolNumber,
            int baseNumber,
            int homeToolNumber,
            int homeBaseNumber,
            int spindleRpm,
            double approachZ,
            double plungeZ)
        {
            // The sequence is fixed: header and INI fold, start-up tool and base, slow speed
            // block, HOME, optional spindle start, cutting tool and base, faster speed block, then
            // one move group per program in list order.
            var sb = new StringBuilder();

            // ----- File header ---------------------------------------------
            sb.Append("&ACCESS RVP\r\n");
            sb.Append("&REL 1\r\n");
            sb.Append("&PARAM EDITMASK = *\r\n");
            sb.Append("&PARAM TEMPLATE = C:\\KRC\\Roboter\\Template\\vorgabe\r\n");
            // defName has either passed the identifier check or been replaced by the fallback, so
            // it can stand as the DEF name.
            sb.Append("DEF " + defName + "( )\r\n");
            sb.Append("\r\n");

            // INI fold
            sb.Append(";FOLD INI;%{PE}\r\n");
            sb.Append("  ;FOLD BASISTECH INI\r\n");
            sb.Append("    GLOBAL INTERRUPT DECL 3 WHEN $STOPMESS==TRUE DO IR_STOPM ( )\r\n");
            sb.Append("    INTERRUPT ON 3\r\n");
            sb.Append("    BAS (#INITMOV,0 )\r\n");
            sb.Append("  ;ENDFOLD (BASISTECH INI)\r\n");
            sb.Append("  ;FOLD USER INI\r\n");
            sb.Append("    ;Make your modifications here\r\n");
            sb.Append("  ;ENDFOLD (USER INI)\r\n");
            sb.Append(";ENDFOLD (INI)\r\n");
            sb.Append("\r\n");

            sb.Append("  ; ----- Coordinate system & tool ------------------------------\r\n");
            // $H_POS is set before SPTP $H_POS, so the HOME move goes to XHOME with the start-up
            // tool and base.
            sb.Append("  $H_POS = XHOME\r\n");
            sb.Append($"  $TOOL = TOOL_DATA[{homeToolNumber}] ; Active tool\r\n");
            sb.Append($"  $BASE = BASE_DATA[{homeBaseNumber}] ; Active base\r\n");
            sb.Append("\r\n");

            // Fmt writes RapidVelCp as "0.025"; the annotated block differs from the plain one
            // only in its comments.
            AppendAnnotatedSpeedBlock(sb, RapidVelCp);

            // ----- HOME move -------------------------------------------------
            sb.Append("  ; HOME\r\n");
            sb.Append("  SPTP $H_POS\r\n");
            sb.Append("\r\n");

            // ----- Spindle --------------------------------------------------
            if (spindleRpm > 0)
            {
                sb.Append("  SPINDLE_FWD_START(" + spindleRpm.ToString(CultureInfo.InvariantCulture) + ")\r\n");
                sb.Append("\r\n");
            }

            // The cutting tool and base take effect after HOME, so every approach, plunge and
            // retract below uses them.
            sb.Append($"  $TOOL = TOOL_DATA[{toolNumber}] ; Active tool\r\n");
            sb.Append($"  $BASE = BASE_DATA[{baseNumber}] ; Active base\r\n");
            sb.Append("\r\n");

            // Fmt writes CutVelCp as "0.1"; this block raises the Cartesian limit for all the
            // moves that follow.
            AppendPlainSpeedBlock(sb, CutVelCp);

            // ----- Per cut: SPTP approach from First, SLIN plunge, gCodeExecute ---
            foreach (var prog in programs)
            {
                // The approach uses the cut's first X, Y, A, B and C with Z set to ApproachZ, and
                // the plunge descends to PlungeZ at the same XY and orientation; the pose's own Z
                // is never written here.
                AppendMove(sb, "SPTP", prog.First, approachZ);
                AppendMove(sb, "SLIN", prog.First, plungeZ);
                sb.Append("\r\n");

                sb.Append("  ; CNCMode\r\n");
                // Example: CutFolder "Cut" and name "job1" give gCodeExecute("Cut/job1.nc"), the
                // same relative path that Save writes under the program folder.
                sb.Append("  gCodeExecute(\"" + cutFolder + "/" + prog.Name + ".nc\")\r\n");
                // Straight up from the cut's last point to ApproachZ, clear of the work before
                // the next approach.
                AppendMove(sb, "SLIN", prog.Last, approachZ);
                sb.Append("\r\n");
            }

            // ----- Program end ---------------------------------------------------
            // SPINDLE_STOP() and nothing else: no HOME move.
            if (spindleRpm > 0)
            {
                sb.Append("  SPINDLE_STOP()\r\n");
                sb.Append("\r\n");
            }
            sb.Append("END\r\n");

            return sb.ToString();
        }

        /// <summary>One Cartesian move at the pose's X/Y/A/B/C and the given absolute Z.</summary>
        private static void AppendMove(StringBuilder sb, string keyword, Pose p, double z)
        {
            // Example: a pose with X 100, Y 50.25, A 0, B 90, C 0 and z 700 gives "  SPTP {X 100,
            // Y 50.25, Z 700, A 0, B 90, C 0}".
            sb.Append("  " + keyword + " {X " + Fmt(p.X) + ", Y " + Fmt(p.Y) +
                      ", Z " + Fmt(z) +
                      ", A " + Fmt(p.A) + ", B " + Fmt(p.B) + ", C " + Fmt(p.C) + "}\r\n");
        }

        /// <summary>
        /// Speed/accel block with per-line annotations.
        /// </summary>
        private static void AppendAnnotatedSpeedBlock(StringBuilder sb, double velCp)
        {
            // Only $VEL.CP takes the argument; the orientation, acceleration and axis values are
            // fixed, and AppendPlainSpeedBlock writes the same values without comments.
            sb.Append("  ; ----- Speeds for LIN / SLIN / CIRC (Cartesian interp) -------\r\n");
            sb.Append("  $VEL.CP = " + Fmt(velCp) + " ; TCP linear speed limit [m/s]. 0.01 = 10 mm/s. T1-safe value. AUT production: 0.1-0.5 (100-500 mm/s)\r\n");
            sb.Append("  $VEL.ORI1 = 30 ; ORI1 swivel speed limit [deg/s]. Tool tilt (A4/A5). For 5-axis cuts with large pose change: 60-90\r\n");
            sb.Append("  $VEL.ORI2 = 30 ; ORI2 rotation speed limit [deg/s]. Tool spin about its own Z axis (A6)\r\n");
            sb.Append("\r\n");
            sb.Append("  ; ----- Accelerations for LIN / SLIN / CIRC -------------------\r\n");
            sb.Append("  $ACC.ORI1 = 50 ; ORI1 acceleration [deg/s^2]. Limits jerk on rapid tilt changes\r\n");
            sb.Append("  $ACC.ORI2 = 50 ; ORI2 acceleration [deg/s^2]. Same as above for rotation\r\n");
            sb.Append("\r\n");
            sb.Append("  ; ----- Axis speed ratios for PTP / SPTP (joint-space) --------\r\n");
            sb.Append("  ; Each value is percentage of max axis speed. 10 = 10% (T1-safe). AUT production: 100\r\n");
            sb.Append("  $VEL_AXIS[1] = 10 ; A1 base swing. KR210 max 100 deg/s -> 10 deg/s\r\n");
            sb.Append("  $VEL_AXIS[2] = 10 ; A2 shoulder (fwd/back tilt). Max 102 deg/s -> 10.2 deg/s\r\n");
            sb.Append("  $VEL_AXIS[3] = 10 ; A3 elbow (up/down flex). Max 100 deg/s -> 10 deg/s\r\n");
            sb.Append("  $VEL_AXIS[4] = 10 ; A4 forearm roll. Max 190 deg/s -> 19 deg/s\r\n");
            sb.Append("  $VEL_AXIS[5] = 10 ; A5 wrist pitch. Max 120 deg/s -> 12 deg/s\r\n");
            sb.Append("  $VEL_AXIS[6] = 10 ; A6 wrist roll (tool axis). Max 190 deg/s -> 19 deg/s\r\n");
            sb.Append("\r\n");
        }

        /// <summary>
        /// Writes the same assignments as the annotated block with velCp as the only variable, so
        /// the two blocks stay equal unless one is edited alone.
        /// </summary>
        private static void AppendPlainSpeedBlock(StringBuilder sb, double velCp)
        {
            sb.Append("  $VEL.CP = " + Fmt(velCp) + "\r\n");
            sb.Append("  $VEL.ORI1 = 30\r\n");
            sb.Append("  $VEL.ORI2 = 30\r\n");
            sb.Append("  $ACC.ORI1 = 50\r\n");
            sb.Append("  $ACC.ORI2 = 50\r\n");
            for (int i = 1; i <= 6; i++)
            {
                sb.Append("  $VEL_AXIS[" + i + "] = 10\r\n");
            }
            sb.Append("\r\n");
        }

        /// <summary>
        /// KRL numeric formatting. Integer-valued doubles are written without a
        /// decimal point.
        /// </summary>
        private static string Fmt(double v)
        {
            // Values within 1e-9 of a whole number print as integers, so 700.0 gives "700" and
            // 2.0000000001 gives "2"; others keep at most four decimals with trailing zeros
            // dropped, so 0.12346 gives "0.1235" and 0.5 gives "0.5".
            if (Math.Abs(v - Math.Round(v)) < 1e-9)
                return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            // InvariantCulture keeps the decimal separator a point whatever the machine's locale.
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static bool IsWithinFolder(string baseDir, string path)
        {
            // Both paths go through GetFullPath so ".." segments are collapsed before comparing;
            // the root gets exactly one trailing separator, so "C:\p\Cut2\x.nc" is not taken as
            // inside "C:\p\Cut".
            var root = Path.GetFullPath(baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Case-insensitive to match Windows paths; a path equal to the root itself returns
            // false because it lacks the trailing separator.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void WriteAscii(string path, string content)
        {
            // ASCIIEncoding writes no byte-order mark and replaces any non-ASCII character, such
            // as an accented letter in a comment, with '?'; an existing file is overwritten.
            File.WriteAllText(path, content, new ASCIIEncoding());
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => null;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7f3e4a92-1b8c-4d6e-9a52-3c8f7e0b1d4a");
    }
}
