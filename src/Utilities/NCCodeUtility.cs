/*
 * Converts Grasshopper tool-path plane trees into KUKA robot programs and packs them into a zip.
 * The outputs are a .src main program, a matching .dat, and one NC cut file per cutting segment.
 * Planes become GCodeModel rows through PlaneToKukaABC and NormalizeKukaAngles, then optionally
 * FixSingularities and UnwrapAngleContinuity in that order. SplitByPtp divides a plane tree into
 * leading PTP planes and segments, each a run of cutting planes followed by PTP planes.
 * GenerateCutFileContent writes one file per segment, and GenerateTestSrc emits gCodeExecute calls
 * for those files interleaved with SPTP lines. No static field holds state between calls; only
 * SaveAsSrcZip writes to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using cyrolor.ToolDataModels;
using cyrolor.ToolPathGenerator;
using cyrolor.Types;
using ToolPathPlaneModel = cyrolor.ToolPathGenerator.ToolPathPlaneModel;

namespace cyrolor.Utilities
{
    /// <summary>
    /// 将 Grasshopper 路径输出模型转换为 KUKA .src NC 程序并保存。
    /// </summary>
    public static class NCCodeUtility
    {

        #region SRC header constants

        /// <summary>
        /// Default header values: the tool and base indices go into TOOL_DATA[...] and
        /// BASE_DATA[...], and the work-base X to C values form the pose the header moves to before
        /// cutting.
        /// </summary>
        public const int DefaultToolNumber = 3;
        public const int DefaultBaseNumber = 4;
        public const double DefaultWorkBaseX = 0.0;
        public const double DefaultWorkBaseY = 0.0;
        public const double DefaultWorkBaseZ = 1000.0;
        public const double DefaultWorkBaseA = 0.0;
        public const double DefaultWorkBaseB = 0.0;
        public const double DefaultWorkBaseC = -90.0;
        /// <summary>
        /// BuildSrcHeader adds this to the work-base Z for the SLIN target, so with the defaults
        /// the SPTP goes to Z 1000 and the SLIN to Z 650.
        /// </summary>
        public const double DefaultAddBaseDeltaZ = -350.0;
        /// <summary>
        /// Used both as the DEF name in the .src header and as the DEFDAT name in the .dat, so the
        /// two default to the same name.
        /// </summary>
        public const string DefaultDefName = "test";

        /// <summary>
        /// Formats a header coordinate with the invariant culture. Values within 1e-9 of a whole
        /// number print as integers: 1000.0 gives "1000" and -90.0 gives "-90". Other values get up
        /// to three decimals with no trailing zeros: 12.34567 gives "12.346" and 2.5 gives "2.5".
        /// </summary>
        private static string FmtCoord(double v)
        {
            if (Math.Abs(v - Math.Round(v)) < 1e-9)
            {
                // Casting the rounded value to long prints a negative zero as "0".
                return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            }
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the .src preamble with CRLF line endings. It holds the file attributes, the DEF
        /// line, the INI fold, tool and base selection, motion limits, a move home, an SPTP to the
        /// work-base pose and an SLIN along Z. It ends after the "; CNCMode" line, so callers
        /// append their moves directly after it. defName is inserted as given; pass the same value
        /// to BuildDatContent so DEF and DEFDAT agree.
        /// </summary>
        public static string BuildSrcHeader(
            int toolNumber = DefaultToolNumber,
            int baseNumber = DefaultBaseNumber,
            double wbX = DefaultWorkBaseX,
            double wbY = DefaultWorkBaseY,
            double wbZ = DefaultWorkBaseZ,
            double wbA = DefaultWorkBaseA,
            double wbB = DefaultWorkBaseB,
            double wbC = DefaultWorkBaseC,
            double addBaseDeltaZ = DefaultAddBaseDeltaZ,
            string defName = DefaultDefName
        )
        {
            // Only Z differs between the SPTP and SLIN targets, so the SLIN is a straight move
            // along base Z by addBaseDeltaZ (1000 + -350 = 650 with the defaults).
            double addBaseZ = wbZ + addBaseDeltaZ;
            return ""
                + "&ACCESS RVP\r\n"
                + "&REL 1\r\n"
                + "&PARAM EDITMASK = *\r\n"
                + "&PARAM TEMPLATE = C:\\KRC\\Roboter\\Template\\vorgabe\r\n"
                + "DEF " + defName + "( )\r\n"
                + "\r\n"
                + ";FOLD INI;%{PE}\r\n"
                + "  ;FOLD BASISTECH INI\r\n"
                + "    GLOBAL INTERRUPT DECL 3 WHEN $STOPMESS==TRUE DO IR_STOPM ( )\r\n"
                + "    INTERRUPT ON 3\r\n"
                + "    BAS (#INITMOV,0 )\r\n"
                + "  ;ENDFOLD (BASISTECH INI)\r\n"
                + "  ;FOLD USER INI\r\n"
                + "    ;Make your modifications here\r\n"
                + "  ;ENDFOLD (USER INI)\r\n"
                + ";ENDFOLD (INI)\r\n"
                + "\r\n"
                + "  $H_POS = XHOME\r\n"
                + string.Format("  $TOOL = TOOL_DATA[{0}]\r\n", toolNumber)
                + string.Format("  $BASE = BASE_DATA[{0}]\r\n", baseNumber)
                + "  $VEL.CP = 0.01\r\n"
                + "  $VEL.ORI1 = 30\r\n"
                + "  $VEL.ORI2 = 30\r\n"
                + "  $ACC.ORI1 = 50\r\n"
                + "  $ACC.ORI2 = 50\r\n"
                + "  $VEL_AXIS[1] = 10\r\n"
                + "  $VEL_AXIS[2] = 10\r\n"
                + "  $VEL_AXIS[3] = 10\r\n"
                + "  $VEL_AXIS[4] = 10\r\n"
                + "  $VEL_AXIS[5] = 10\r\n"
                + "  $VEL_AXIS[6] = 10\r\n"
                + "\r\n"
                + "  ; HOME\r\n"
                + "  SPTP $H_POS\r\n"
                + "\r\n"
                + "  ; MoveWorkBasseTop\r\n"
                + "  SPTP {X " + FmtCoord(wbX) + ", Y " + FmtCoord(wbY) + ", Z " + FmtCoord(wbZ)
                + ", A " + FmtCoord(wbA) + ", B " + FmtCoord(wbB) + ", C " + FmtCoord(wbC) + "}\r\n"
                + "\r\n"
                + "  ; AddBaseToCNC\r\n"
                + "  SLIN {X " + FmtCoord(wbX) + ", Y " + FmtCoord(wbY) + ", Z " + FmtCoord(addBaseZ)
                + ", A " + FmtCoord(wbA) + ", B " + FmtCoord(wbB) + ", C " + FmtCoord(wbC) + "}\r\n"
                + "\r\n"
                + "  ; CNCMode\r\n";
        }

        /// <summary>
        /// Header built with every default value; the ToolPathPlaneModel overload of
        /// GenerateTestSrc uses it, so that overload cannot change the tool, base or work-base
        /// values.
        /// </summary>
        private static string SrcHeader
        {
            get { return BuildSrcHeader(); }
        }

        /// <summary>
        /// Fixed .dat text whose only variable part is the DEFDAT name. It declares BAS and SUCCESS
        /// and holds no points, since the .src writes its SPTP and SLIN targets inline.
        /// </summary>
        public static string BuildDatContent(string defName = DefaultDefName)
        {
            return ""
                + "&ACCESS RV\r\n"
                + "&PARAM EDITMASK = *\r\n"
                + "&PARAM TEMPLATE = C:\\KRC\\Roboter\\Template\\vorgabe\r\n"
                + "DEFDAT " + defName + "\r\n"
                + ";FOLD EXTERNAL DECLARATIONS;%{PE}%MKUKATPBASIS,%CEXT,%VCOMMON,%P\r\n"
                + ";FOLD BASISTECH EXT;%{PE}%MKUKATPBASIS,%CEXT,%VEXT,%P\r\n"
                + "EXT  BAS (BAS_COMMAND  :IN,REAL  :IN )\r\n"
                + "DECL INT SUCCESS\r\n"
                + ";ENDFOLD (BASISTECH EXT)\r\n"
                + ";FOLD USER EXT;%{E}%MKUKATPUSER,%CEXT,%VEXT,%P\r\n"
                + ";Make your modifications here\r\n"
                + "\r\n"
                + ";ENDFOLD (USER EXT)\r\n"
                + ";ENDFOLD (EXTERNAL DECLARATIONS)\r\n"
                + "ENDDAT\r\n";
        }

        #endregion

        #region Code generation

        /// <summary>
        /// Converts a plane's orientation to KUKA A, B, C in degrees. The direction s is the
        /// negated unit Z axis: B is its elevation, A is its heading in the XY plane, and C comes
        /// from the Z components of the plane's Y and X axes. For example, a Z axis of (-0.6, 0,
        /// 0.8) gives s = (0.6, 0, -0.8), so B = atan2(0.8, 0.6) ≈ 53.13 and A = atan2(0, 0.6) = 0.
        /// </summary>
        public static void PlaneToKukaABC(Plane plane, out double a, out double b, out double c)
        {
            Vector3d x = plane.XAxis;
            Vector3d y = plane.YAxis;
            Vector3d z = plane.ZAxis;
            // The axes are unitized first so the atan2 arguments depend only on direction, and a
            // plane with scaled axes gives the same angles.
            x.Unitize(); y.Unitize(); z.Unitize();

            double sx = -z.X, sy = -z.Y, sz = -z.Z;
            double ny_x = y.X, ny_y = y.Y, ny_z = y.Z;
            double nx_x = x.X, nx_y = x.Y, nx_z = x.Z;

            b = Math.Atan2(-sz, Math.Sqrt(sx * sx + sy * sy));
            a = Math.Atan2(sy, sx);
            c = Math.Atan2(ny_z, nx_z);

            a = a * 180.0 / Math.PI;
            b = b * 180.0 / Math.PI;
            c = c * 180.0 / Math.PI;

            if (b > 90.0) { a = a + 180.0; b = 180.0 - b; c = c + 180.0; }
            else if (b < -90.0) { a = a + 180.0; b = -180.0 - b; c = c + 180.0; }

            // Each angle is wrapped into -180..180 before it is returned, for example 280 becomes
            // -80.
            a = NormalizeAngle180(a);
            b = NormalizeAngle180(b);
            c = NormalizeAngle180(c);
        }

        /// <summary>
        /// In C#, % keeps the sign of the dividend, so the remainder lies in (-360, 360) and one
        /// add or subtract of 360 is enough. For example, 370 gives 10, -200 gives 160 and 540
        /// gives 180.
        /// </summary>
        private static double NormalizeAngle180(double angle)
        {
            angle %= 360.0;
            if (angle > 180.0) angle -= 360.0;
            if (angle < -180.0) angle += 360.0;
            return angle;
        }

        /// <summary>
        /// Unlike NormalizeAngle180, this removes whole turns in a loop and gives the same range:
        /// 900 becomes 540 and then 180, and -540 becomes -180.
        /// </summary>
        private static double NormalizeAngleLoop(double a)
        {
            while (a > 180.0) a -= 360.0;
            while (a < -180.0) a += 360.0;
            return a;
        }

        /// <summary>
        /// Wraps A, B and C of the model into -180..180. When B is within 0.001 of +90 or -90, it
        /// then sets both A and C to 0.
        /// </summary>
        public static void NormalizeKukaAngles(GCodeModel m)
        {
            m.A = NormalizeAngleLoop(m.A);
            m.B = NormalizeAngleLoop(m.B);
            m.C = NormalizeAngleLoop(m.C);
            if (Math.Abs(m.B - 90.0) < 0.001 || Math.Abs(m.B + 90.0) < 0.001)
            {
                m.A = 0.0;
                m.C = 0.0;
            }
        }

        /// <summary>
        /// Walks the rows in order. For each row with |B| of at least 88, it replaces A with the A
        /// of the latest row below that threshold and rewrites C so that A + C (when B &gt; 0) or A
        /// - C (when B &lt; 0) keeps its value. Example: with a previous good A of 30 and a row of
        /// A 0, B 90, C 50, g is 50, A becomes 30 and C becomes 20.
        /// </summary>
        public static void FixSingularities(List<GCodeModel> models)
        {
            // Rows before the first non-singular row have no earlier A to copy, so they take 0.
            double lastGoodA = 0.0;
            for (int i = 0; i < models.Count; i++)
            {
                GCodeModel m = models[i];
                if (Math.Abs(m.B) >= 88.0)
                {
                    // g is the combination of A and C that the rewrite keeps; whether it is a sum
                    // or a difference follows the sign of B.
                    double g = m.B > 0 ? (m.A + m.C) : (m.A - m.C);
                    m.A = lastGoodA;
                    m.C = m.B > 0 ? (g - lastGoodA) : (lastGoodA - g);
                }
                else
                    lastGoodA = m.A;
            }
        }

        /// <summary>
        /// A/B/C 逐轴角度展开，消除 ±180 跳变导致的平台大角度抖动。
        /// 对 A、B、C 分别做展开，保证相邻角度差始终 &lt;= ±180°。
        /// </summary>
        public static void UnwrapAngleContinuity(List<GCodeModel> models)
        {
            // Starts at the second row, so the first row keeps its angles. Each later angle is
            // shifted by whole turns to lie within 180 of the already shifted previous one, so
            // values can drift past ±180 over a long path. For example, a previous A of 170 and a
            // current A of -175 gives 185.
            for (int i = 1; i < models.Count; i++)
            {
                GCodeModel prev = models[i - 1];
                GCodeModel curr = models[i];
                curr.A = UnwrapAngle(prev.A, curr.A);
                curr.B = UnwrapAngle(prev.B, curr.B);
                curr.C = UnwrapAngle(prev.C, curr.C);
            }
        }

        private static double UnwrapAngle(double prev, double curr)
        {
            double delta = curr - prev;
            // A jump of exactly 180 is kept, since only deltas beyond ±180 are shifted; the loops
            // also close gaps of several turns.
            while (delta > 180.0) { curr -= 360.0; delta -= 360.0; }
            while (delta < -180.0) { curr += 360.0; delta += 360.0; }
            return curr;
        }

        /// <summary>
        /// Builds per-branch models and, when asked, runs FixSingularities and then
        /// UnwrapAngleContinuity on each branch separately, so continuity is not carried from one
        /// branch to the next. The order matters: unwrapping first could shift B by 360 and change
        /// which rows pass the |B| ≥ 88 test.
        /// </summary>
        public static List<List<GCodeModel>> BuildAndPostProcessModelTree(
            GH_Structure<Types.GH_ToolPathPlane> planeModelTree,
            bool fixSingularities)
        {
            List<List<GCodeModel>> tree = BuildGCodeModelTree(planeModelTree);
            if (fixSingularities)
            {
                foreach (var branch in tree)
                {
                    FixSingularities(branch);
                    UnwrapAngleContinuity(branch);
                }
            }
            return tree;
        }

        /// <summary>
        /// Makes one model list per tree path, in path order. Null items and ToolChange planes are
        /// skipped, so a list can be shorter than its branch, and a branch with every item skipped
        /// yields an empty list.
        /// </summary>
        private static List<List<GCodeModel>> BuildGCodeModelTree(GH_Structure<Types.GH_ToolPathPlane> planeModelTree)
        {
            List<List<GCodeModel>> result = new List<List<GCodeModel>>();

            foreach (GH_Path path in planeModelTree.Paths)
            {
                List<GCodeModel> branchModels = new List<GCodeModel>();
                foreach (Types.GH_ToolPathPlane gh in planeModelTree.get_Branch(path))
                {
                    if (gh?.Value == null)
                        continue;
                    if (gh.Value.ToolPathType == ToolPathType.ToolChange)
                        continue;

                    Plane p = gh.Value.ToolPathPlane;
                    double a, b, c;
                    // X, Y and Z are taken from the plane origin as they are; only the angles are
                    // converted and normalized.
                    PlaneToKukaABC(p, out a, out b, out c);
                    GCodeModel m = new GCodeModel(p.OriginX, p.OriginY, p.OriginZ, a, b, c);
                    NormalizeKukaAngles(m);
                    branchModels.Add(m);
                }
                result.Add(branchModels);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// 将 plane 树按 ToolType 切分为 [leading PTP…] [cutting…] [PTP…] [cutting…] …
        /// 结构，为每个 cutting+PTP 段生成独立的 NC 代码。
        /// 返回 (leadingPtpPlanes, segments)。
        /// 每个段包含一段 cutting planes 及其后紧随的 PTP planes。
        /// </summary>
        public static (List<ToolPathPlaneModel>, List<PtpSegment>) SplitByPtp(
            GH_Structure<Types.GH_ToolPathPlane> planeTree)
        {
            // Example: cut, cut, cut, PTP, PTP, cut, cut gives no leading planes. It gives one
            // segment of three cuts followed by both PTPs, and a trailing segment of two cuts with
            // no PTP.
            var leadingPtp = new List<ToolPathPlaneModel>();
            var segments = new List<PtpSegment>();
            var currentCutting = new List<Types.GH_ToolPathPlane>();
            // True while the previous kept plane was PTP. Only the first PTP of a run closes the
            // pending cutting run, and later PTPs just attach to the same segment. Planes of all
            // branches form one sequence, so runs continue across branch boundaries.
            bool wasInPtpZone = false;

            foreach (GH_Path path in planeTree.Paths)
            {
                foreach (Types.GH_ToolPathPlane gh in planeTree.get_Branch(path))
                {
                    if (gh?.Value == null) continue;
                    ToolPathType tt = gh.Value.ToolPathType;

                    if (tt == ToolPathType.PTP)
                    {
                        if (!wasInPtpZone)
                        {
                            wasInPtpZone = true;
                            // Runs of 4 or more planes become a new segment. A shorter run joins
                            // the previous segment only when no PTP move lies between them, so
                            // that no motion changes its order; otherwise it is a segment too.
                            bool joins = currentCutting.Count < 4 && segments.Count > 0 && segments[segments.Count - 1].PtpPlanes.Count == 0;
                            if (currentCutting.Count > 0 && !joins)
                            {
                                var seg = new PtpSegment();
                                seg.CuttingPlanes.AddRange(currentCutting);
                                segments.Add(seg);
                                currentCutting.Clear();
                            }
                            else if (currentCutting.Count > 0 && joins)
                            {
                                segments[segments.Count - 1].CuttingPlanes.AddRange(currentCutting);
                                currentCutting.Clear();
                            }
                        }

                        // A PTP plane seen before any segment exists becomes a leading move,
                        // emitted before the first cut file.
                        if (segments.Count > 0)
                            segments[segments.Count - 1].PtpPlanes.Add(gh.Value);
                        else
                            leadingPtp.Add(gh.Value);
                    }
                    else if (tt == ToolPathType.LineCut || tt == ToolPathType.CircularCut
                             || tt == ToolPathType.OriginalData)
                    {
                        // A cutting plane ends any PTP run, so the next PTP plane closes this
                        // cutting run. Plane types other than PTP and these three are ignored and
                        // leave the flag unchanged.
                        wasInPtpZone = false;
                        currentCutting.Add(gh);
                    }
                }
            }

            // Trailing cutting with no PTP after it still forms a segment, unless it is short and
            // can join the previous one with no PTP move between them. A short run with no
            // earlier segment still becomes a segment.
            if (currentCutting.Count > 0)
            {
                if (currentCutting.Count < 4 && segments.Count > 0 && segments[segments.Count - 1].PtpPlanes.Count == 0)
                {
                    segments[segments.Count - 1].CuttingPlanes.AddRange(currentCutting);
                }
                else
                {
                    var seg = new PtpSegment();
                    seg.CuttingPlanes.AddRange(currentCutting);
                    segments.Add(seg);
                }
            }

            return (leadingPtp, segments);
        }

        /// <summary>
        /// 生成单个 Cut NC 文件的内容（仅含 cutting planes，不含 PTP 点）。
        /// </summary>
        public static string GenerateCutFileContent(
            PtpSegment segment,
            List<ToolDefinition> tools,
            string cutFileName,
            bool fixSingularities,
            double defaultMoveSpeed = 15000)
        {
            // Maps ToolId to its definition. Duplicate ToolId values make ToDictionary throw, and
            // a null tool list gives an empty map, so the fallbacks below apply.
            var toolLookup = tools != null
                ? tools.ToDictionary(t => t.ToolId, t => t)
                : new Dictionary<string, ToolDefinition>();

            // Fallbacks used when the first plane's tool is unknown: tool 1 and defaultMoveSpeed.
            int kukaToolNumber = 1;
            double moveSpeed = defaultMoveSpeed;

            // Extract tool params from first valid plane
            foreach (var gh in segment.CuttingPlanes)
            {
                if (gh?.Value == null) continue;
                ToolDefinition tool;
                // Only the first non-null plane is examined. If its ToolID is not in the map, the
                // loop stops with the fallbacks, and tools on later planes are never read.
                if (!toolLookup.TryGetValue(gh.Value.ToolID, out tool)) break;
                MachineToolRef machine;
                // The tool number is read from the "kuka_kr210" machine entry. Without that entry,
                // tool 1 is used.
                if (tool.Machines.TryGetValue("kuka_kr210", out machine))
                    kukaToolNumber = machine.ToolNumber;
                // A tool default speed of zero or less keeps defaultMoveSpeed.
                if (tool.Defaults.MoveSpeed > 0)
                    moveSpeed = tool.Defaults.MoveSpeed;
                break;
            }

            var modelList = BuildModelsForSegment(segment.CuttingPlanes, fixSingularities);

            var sb = new StringBuilder();

            // Program start: % plus the file name, then G90 absolute coordinates with G94 feed per
            // minute, then the tool change to kukaToolNumber.
            sb.Append("%" + cutFileName + "\r\n");
            sb.Append("G90 G94\r\n");
            sb.Append(string.Format("T{0} M6\r\n", kukaToolNumber));

            for (int i = 0; i < segment.CuttingPlanes.Count; i++)
            {
                if (segment.CuttingPlanes[i]?.Value == null) continue;
                // X, Y and Z come straight from the plane origin; only A, B and C come from the
                // converted and post-processed model.
                Plane p = segment.CuttingPlanes[i].Value.ToolPathPlane;
                GCodeModel m = modelList[i];
                // The invariant culture keeps the decimal point regardless of system locale.
                // Coordinates and angles get four decimals, and the feed is rounded to an integer,
                // for example 15000 prints as F15000.
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                    "G01 X{0:F4} Y{1:F4} Z{2:F4} A{3:F4} B{4:F4} C{5:F4} F{6:F0}\r\n",
                    p.OriginX, p.OriginY, p.OriginZ, m.A, m.B, m.C, moveSpeed));
            }

            // M30 ends the program.
            sb.Append("M30\r\n");

            return sb.ToString();
        }

        /// <summary>
        /// Converts the non-null planes of one segment to models in order and post-processes the
        /// segment as a whole, in the same way BuildAndPostProcessModelTree treats a branch.
        /// </summary>
        private static List<GCodeModel> BuildModelsForSegment(
            List<Types.GH_ToolPathPlane> planes,
            bool fixSingularities)
        {
            var models = new List<GCodeModel>();
            foreach (var gh in planes)
            {
                if (gh?.Value == null) continue;
                Plane p = gh.Value.ToolPathPlane;
                double a, b, c;
                PlaneToKukaABC(p, out a, out b, out c);
                GCodeModel m = new GCodeModel(p.OriginX, p.OriginY, p.OriginZ, a, b, c);
                NormalizeKukaAngles(m);
                models.Add(m);
            }

            if (fixSingularities)
            {
                FixSingularities(models);
                UnwrapAngleContinuity(models);
            }

            return models;
        }

        /// <summary>
        /// 格式化单行 SPTP 指令。
        /// </summary>
        public static string FormatSptpLine(GCodeModel m)
        {
            // Produces a line such as "  SPTP {X 1.0000, Y 2.0000, Z 3.0000, A 0.0000, B 45.0000,
            // C 0.0000}". The doubled brace emits a literal opening brace, and the closing brace
            // is appended after formatting. The two-space indent matches the header lines.
            return string.Format(CultureInfo.InvariantCulture,
                "  SPTP {{X {0:F4}, Y {1:F4}, Z {2:F4}, A {3:F4}, B {4:F4}, C {5:F4}",
                m.X, m.Y, m.Z, m.A, m.B, m.C) + "}";
        }

        /// <summary>
        /// 从单个 ToolPathPlaneModel 格式化单行 SPTP 指令。
        /// </summary>
        public static string FormatSptpLine(ToolPathPlaneModel model)
        {
            // Converts the plane directly, without NormalizeKukaAngles or singularity handling, so
            // PTP lines carry the angles PlaneToKukaABC returns even when B is at ±90.
            double a, b, c;
            PlaneToKukaABC(model.ToolPathPlane, out a, out b, out c);
            Plane p = model.ToolPathPlane;
            GCodeModel m = new GCodeModel(p.OriginX, p.OriginY, p.OriginZ, a, b, c);
            return FormatSptpLine(m);
        }

        /// <summary>
        /// 组装最终 combinedNCCode：leading PTP + interleaved cut + PTP。
        /// 不含 SRC header。
        /// </summary>
        public static string BuildCombinedNCCode(
            List<string> leadingSptp,
            List<string> cutContents,
            List<List<string>> segmentSptpLines)
        {
            // Joins text for preview without the .src header. It writes the leading SPTP lines and
            // a blank line, then each cut file's text followed by the SPTP lines at the same
            // index. SPTP lists past the last cut are not written. Cut text ends in CRLF, while
            // AppendLine uses Environment.NewLine.
            var sb = new StringBuilder();

            // Leading PTP
            if (leadingSptp.Count > 0)
            {
                foreach (string line in leadingSptp)
                    sb.AppendLine(line);
                sb.AppendLine();
            }

            for (int i = 0; i < cutContents.Count; i++)
            {
                sb.Append(cutContents[i]);
                if (i < segmentSptpLines.Count && segmentSptpLines[i].Count > 0)
                {
                    foreach (string line in segmentSptpLines[i])
                        sb.AppendLine(line);
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        public static string BuildCombinedNCCode(
            List<ToolPathPlaneModel> leadingPtp,
            List<PtpSegment> segments,
            List<string> cutContents)
        {
            // Same layout as the string overload, but each PTP plane is formatted with
            // FormatSptpLine; segment i's PTP planes follow cutContents[i], so both lists must
            // share order.
            var sb = new StringBuilder();

            if (leadingPtp.Count > 0)
            {
                foreach (var m in leadingPtp)
                    sb.AppendLine(FormatSptpLine(m));
                sb.AppendLine();
            }

            for (int i = 0; i < cutContents.Count; i++)
            {
                sb.Append(cutContents[i]);
                if (i < segments.Count && segments[i].PtpPlanes.Count > 0)
                {
                    foreach (var m in segments[i].PtpPlanes)
                        sb.AppendLine(FormatSptpLine(m));
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        public static string GetTestDatContent()
        {
            // Gives the .dat for the default program name, which matches the header
            // GenerateTestSrc writes when no defName is passed.
            return BuildDatContent(DefaultDefName);
        }

        /// <summary>
        /// 生成可供调用的 test.src 内容（正确的 KUKA 指令格式）。
        /// 每次 gCodeExecute 之后紧跟该段的 SPTP 指令，符合 KUKA 执行逻辑。
        /// </summary>
        public static string GenerateTestSrc(
            List<string> leadingSptp,
            List<string> cutFileNames,
            List<List<string>> segmentSptpLines,
            int toolNumber = DefaultToolNumber,
            int baseNumber = DefaultBaseNumber,
            double wbX = DefaultWorkBaseX,
            double wbY = DefaultWorkBaseY,
            double wbZ = DefaultWorkBaseZ,
            double wbA = DefaultWorkBaseA,
            double wbB = DefaultWorkBaseB,
            double wbC = DefaultWorkBaseC,
            double addBaseDeltaZ = DefaultAddBaseDeltaZ,
            string defName = DefaultDefName)
        {
            // After the header, it writes each leading SPTP line, then one gCodeExecute call per
            // cut file with that segment's SPTP lines after it. It ends with a move home and END,
            // with no line ending after END. Every emitted line is followed by a blank line.
            var sb = new StringBuilder();
            sb.Append(BuildSrcHeader(toolNumber, baseNumber, wbX, wbY, wbZ, wbA, wbB, wbC, addBaseDeltaZ, defName));

            foreach (string line in leadingSptp)
            {
                sb.AppendLine(line);
                sb.AppendLine();
            }

            for (int cutIdx = 0; cutIdx < cutFileNames.Count; cutIdx++)
            {
                string file = cutFileNames[cutIdx];
                // The name is inserted as given after Cut/, and SaveAsSrcZip stores cut files
                // under NC/Cut/ with their given names, so the same names should feed both.
                sb.AppendLine("  gCodeExecute(\"Cut/" + file + "\")");
                sb.AppendLine();

                if (cutIdx < segmentSptpLines.Count)
                {
                    foreach (string line in segmentSptpLines[cutIdx])
                    {
                        sb.AppendLine(line);
                        sb.AppendLine();
                    }
                }
            }

            // Returns to the home position set in the header before END.
            sb.AppendLine("  ; HOME");
            sb.AppendLine("  SPTP $H_POS");
            sb.AppendLine();
            sb.Append("END");

            return sb.ToString();
        }

        public static string GenerateTestSrc(
            List<ToolPathPlaneModel> leadingPtp,
            List<string> cutFileNames,
            List<PtpSegment> segments)
        {
            var sb = new StringBuilder();
            // Always uses the default header values, since SrcHeader takes no parameters.
            sb.Append(SrcHeader);

            foreach (var m in leadingPtp)
            {
                sb.AppendLine(FormatSptpLine(m));
                sb.AppendLine();
            }

            for (int i = 0; i < cutFileNames.Count; i++)
            {
                sb.AppendLine("  gCodeExecute(\"Cut/" + cutFileNames[i] + "\")");
                sb.AppendLine();

                if (i < segments.Count)
                {
                    foreach (var m in segments[i].PtpPlanes)
                    {
                        sb.AppendLine(FormatSptpLine(m));
                        sb.AppendLine();
                    }
                }
            }

            sb.AppendLine("  ; HOME");
            sb.AppendLine("  SPTP $H_POS");
            sb.AppendLine();
            sb.Append("END");

            return sb.ToString();
        }

        /// <summary>
        /// 将 .src / .dat 内容与各 Cut NC 文件打包保存为 zip 文件。
        /// </summary>
        public static void SaveAsSrcZip(string folder, string zipName,
            string testSrcContent, string testDatContent,
            List<(string FileName, string Content)> cutFiles,
            string srcEntryName = "test.src", string datEntryName = "test.dat")
        {
            // Builds the whole archive in memory and writes it with one File.WriteAllBytes call,
            // which replaces any existing file at zipPath.
            string zipPath = Path.Combine(folder, zipName);
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives disposing the archive. The
                // archive writes its central directory when disposed, so ToArray runs only after
                // this block.
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    WriteZipEntry(archive, datEntryName, testDatContent);
                    WriteZipEntry(archive, srcEntryName, testSrcContent);
                    // Entries go in a fixed order: the .dat, the .src, then each cut file under
                    // NC/Cut/.
                    foreach (var (fileName, content) in cutFiles)
                    {
                        WriteZipEntry(archive, "NC/Cut/" + fileName, content);
                    }
                }
                File.WriteAllBytes(zipPath, ms.ToArray());
            }
        }

        private static void WriteZipEntry(ZipArchive archive, string entryPath, string content)
        {
            // Content is written as ASCII, so any non-ASCII character becomes '?'. Disposing the
            // writer flushes and closes the entry stream before the next entry is created.
            using (var writer = new StreamWriter(
                archive.CreateEntry(entryPath, CompressionLevel.Optimal).Open(), Encoding.ASCII))
            {
                writer.Write(content);
            }
        }
    }
}
