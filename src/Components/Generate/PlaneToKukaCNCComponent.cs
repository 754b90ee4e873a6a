/*
 * Turns trees of Grasshopper planes into KUKA.CNC NC programs, one program per non-empty branch,
 * and can write each program to disk as an ASCII .nc file. SolveInstance reads the inputs and
 * collects the valid planes of each branch. It hands each branch to ProcessBranch, which first
 * calls SlerpInterpolate to insert intermediate poses where the rotation step is too large.
 * ProcessBranch then unwraps A/B/C against the initial robot pose, optionally flips C, runs the
 * singularity, limit and jump checks, and builds the G01 text. Warnings go to the component's
 * runtime messages, and every program, plane list and info text comes back on three outputs kept
 * in branch order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.IO;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using cyrolor.License;
using cyrolor.Utilities;

namespace cyrolor.Components.Generate
{
    using Path = System.IO.Path;

    /// <summary>
    /// Converts a list of <see cref="Plane"/> poses directly to KUKA.CNC NC code,
    /// treating each plane as the tool tip position and orientation.
    /// </summary>
    public class PlaneToKukaCNCComponent : GH_Component
    {
        // KUKA workspace A/B/C limits: A∈[-360°, 360°], B∈[-120°, 120°], C∈[-360°, 360°].
        private static readonly double[] AxisMin = { double.MinValue, double.MinValue, double.MinValue, -360.0, -120.0, -360.0 };
        /// <summary>
        /// The X, Y and Z entries use the double extremes, so for finite values only A, B and C can
        /// fail CheckAxisLimits. The array order must match the X, Y, Z, A, B, C order used there.
        /// </summary>
        private static readonly double[] AxisMax = { double.MaxValue, double.MaxValue, double.MaxValue,  360.0,  120.0,  360.0 };

        // B angle within this many degrees of ±90° → gimbal lock warning
        private const double SingularityThreshold = 5.0;

        // Any axis delta between adjacent points exceeding this (degrees) → residual jump warning
        private const double JumpWarningThreshold = 45.0;

        // Default KUKA block-processing command. BSPLINE PATH_DEV=0.1 TRACK_DEV=1.0 MERGE=1:
        // b-spline path through the blended corners, 1.0 mm tracking tolerance and
        // 0.1 mm path deviation at normal points, with look-ahead and merging.
        private const string DefaultHscOptions = "BSPLINE PATH_DEV=0.1 TRACK_DEV=1.0 MERGE=1";

        /// <summary>
        /// Passes the display name, nickname, description, category and subcategory under which
        /// Grasshopper lists the component.
        /// </summary>
        public PlaneToKukaCNCComponent()
            : base(
                "Plane to KUKA.CNC",
                "P2KCNC",
                "Convert Plane list directly to KUKA.CNC NC code",
                "TalvidorRobot", "04 Generate")
        { }

        /// <summary>
        /// SolveInstance reads these inputs by position, 0 to 10, so adding or reordering a
        /// parameter means changing those indexes and the Optional block below.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter(
                "Planes", "P",
                "Tree of planes (tool tip position + orientation). Each branch becomes one NC program: "
                + "a single branch is saved as <FileName>.nc, two or more as <FileName>1.nc, <FileName>2.nc, ... "
                + "Empty branches are skipped.",
                GH_ParamAccess.tree);

            pManager.AddNumberParameter(
                "FeedRate", "F",
                "Feed rate in mm/min",
                GH_ParamAccess.item, 1500.0);

            pManager.AddTextParameter(
                "FilePath", "FP",
                "Directory path to save the .nc file",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "FileName", "FN",
                "File name (without extension)",
                GH_ParamAccess.item, "output");

            pManager.AddIntegerParameter(
                "ToolNumber", "T",
                "Tool number matching KRC TOOL_DATA index",
                GH_ParamAccess.item, 1);

            pManager.AddBooleanParameter(
                "Save", "S",
                "Press button to save the NC file",
                GH_ParamAccess.item, false);

            pManager.AddNumberParameter(
                "MaxRotStep", "MRS",
                "Max angular delta per step in joint space (degrees). Inserts MoveJ-style intermediate points when exceeded. (0 = disable)",
                GH_ParamAccess.item, 15.0);

            pManager.AddPlaneParameter(
                "InitialRobotPlane", "IRP",
                "Robot tool-frame plane at the moment CNC mode is entered. Used to seed the ABC "
                + "continuity unwrap so the first emitted angles are closest to the actual robot pose. "
                + "Defaults to WorldXY.",
                GH_ParamAccess.item, Plane.WorldXY);

            pManager.AddBooleanParameter(
                "FlipToolRoll", "FlipC",
                "If true, adds 180° to all output C values. Last-resort override.",
                GH_ParamAccess.item, false);

            pManager.AddIntegerParameter(
                "HSCBranches", "HSC",
                "1-origin branch numbers whose G01 block is wrapped in #HSC ON [...] / #HSC OFF. "
                + "The numbers match the file name suffix (1 = <FileName>1.nc). Empty = no branch gets HSC.",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "HSCOptions", "HSCO",
                "Option block placed inside the brackets of #HSC ON [...]. "
                + "Surrounding brackets may be included or omitted.",
                GH_ParamAccess.item, DefaultHscOptions);

            // Every input after Planes and FeedRate is optional.
            pManager[2].Optional = true;
            // Making FilePath optional lets the component run without saving: filePath then stays
            // empty and the save step is skipped.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
            pManager[8].Optional = true;
            pManager[9].Optional = true;
            pManager[10].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "NCCode", "NC",
                "Generated KUKA.CNC NC code — one item per input branch, in branch order",
                GH_ParamAccess.list);

            pManager.AddPlaneParameter(
                "InterpolatedPlanes", "IP",
                "Planes after MoveJ-style interpolation (includes intermediate points), "
                + "grouped under the same paths as the input branches",
                GH_ParamAccess.tree);

            pManager.AddTextParameter(
                "InterpolationInfo", "Info",
                "Interpolation summary per branch: original count, interpolated count, inserted points per gap",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Reads the inputs, compacts the tree into non-empty branches, then produces one NC
        /// program, one interpolated plane list and one info text per branch, in order.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            // ── inputs ───────────────────────────────────────────────────────────
            GH_Structure<GH_Plane> inTree;
            // A missing or unreadable Planes tree ends the solve before any output is set.
            if (!DA.GetDataTree(0, out inTree)) return;

            // These locals start at the registered defaults, so each value stays as written here
            // when GetData finds nothing for an optional input.
            double   feedRate    = 1500;
            string   filePath    = string.Empty;
            string   fileName    = "output";
            int      toolNumber  = 1;
            bool     save        = false;
            double   maxRotStep  = 15.0;
            Plane    initRobotPl = Plane.WorldXY;
            bool     flipToolRoll = false;
            List<int> hscBranches = new List<int>();
            string   hscOptions   = DefaultHscOptions;

            DA.GetData(1, ref feedRate);
            DA.GetData(2, ref filePath);
            DA.GetData(3, ref fileName);
            DA.GetData(4, ref toolNumber);
            DA.GetData(5, ref save);
            DA.GetData(6, ref maxRotStep);
            DA.GetData(7, ref initRobotPl);
            DA.GetData(8, ref flipToolRoll);
            // GetDataList adds to the list. With no input the list stays empty, so no branch is
            // wrapped in HSC.
            DA.GetDataList(9, hscBranches);
            DA.GetData(10, ref hscOptions);

            // ── extract non-empty branches (one NC program per branch, tree-path order) ──
            var paths    = new List<GH_Path>();
            var branches = new List<List<Plane>>();
            // Null and invalid planes are dropped, and branches left empty are skipped. Program
            // numbers therefore count only the kept branches: with an empty {0;0} and filled {0;1}
            // and {0;2}, the files are output1 and output2, and HSC number 1 means {0;1}.
            for (int b = 0; b < inTree.PathCount; b++)
            {
                var ghs = inTree.Branches[b];
                var pl  = new List<Plane>(ghs.Count);
                foreach (var gh in ghs)
                    if (gh != null && gh.IsValid) pl.Add(gh.Value);
                if (pl.Count > 0)
                {
                    paths.Add(inTree.Paths[b]);
                    branches.Add(pl);
                }
            }
            if (branches.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No planes provided.");
                return;
            }

            // The single-branch or multi-branch choice decides both the file naming and whether
            // messages carry a branch prefix.
            bool multi = branches.Count > 1;

            // The HashSet drops duplicate numbers. A number outside the range only raises a
            // warning and then matches no branch.
            var hscSet = new HashSet<int>(hscBranches);
            foreach (int n in hscSet)
                if (n < 1 || n > branches.Count)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"HSCBranches: {n} is outside the branch range 1..{branches.Count}.");

            // ── process each branch as its own program ───────────────────────────
            var ncList     = new List<string>(branches.Count);
            var infoList   = new List<string>(branches.Count);
            var interpTree = new GH_Structure<GH_Plane>();

            for (int bi = 0; bi < branches.Count; bi++)
            {
                // Single branch → exactly "<FileName>.nc". Multiple → "<FileName>1.nc", ...
                string programName = multi ? fileName + (bi + 1).ToString() : fileName;

                // A branch gets the HSC options only if its 1-based number is in the set;
                // otherwise it gets null. The scope is empty for a single branch, so its messages
                // have no prefix.
                string nc = ProcessBranch(
                    branches[bi], feedRate, programName, toolNumber, maxRotStep, initRobotPl, flipToolRoll,
                    hscSet.Contains(bi + 1) ? hscOptions : null,
                    multi ? programName : string.Empty,
                    out var interpOut, out string infoStr);

                ncList.Add(nc);
                infoList.Add(infoStr);

                // The interpolated planes go under the branch's original tree path, not the
                // compacted index, so the output tree lines up with the input tree.
                foreach (var p in interpOut)
                    interpTree.Append(new GH_Plane(p), paths[bi]);

                // Saving needs both the Save toggle and a non-empty directory. A failed write
                // reports an error naming that file and moves on to the next branch.
                // Encoding.ASCII turns any non-ASCII character into '?'.
                if (save && !string.IsNullOrEmpty(filePath))
                {
                    try { File.WriteAllText(Path.Combine(filePath, programName + ".nc"), nc, Encoding.ASCII); }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{programName}.nc: {ex.Message}"); }
                }
            }

            // All three outputs are lists with one entry per kept branch, so index bi refers to
            // the same program in each.
            DA.SetDataList(0, ncList);
            DA.SetDataTree(1, interpTree);
            DA.SetDataList(2, infoList);
        }

        // ── per-branch processing ─────────────────────────────────────────────────

        /// <summary>Runs one branch through the full pipeline and returns its NC code.</summary>
        /// <param name="programName">Base name embedded as "%program" in the NC (unique per branch when multiple).</param>
        /// <param name="hscOptions">Non-null → wrap this branch's block in #HSC ON [options] / #HSC OFF; null → no HSC.</param>
        /// <param name="scope">Branch identifier prefixed to warnings/info (e.g. the program name); empty for a single branch.</param>
        private string ProcessBranch(
            List<Plane> planes,
            double      feedRate,
            string      programName,
            int         toolNumber,
            double      maxRotStep,
            Plane       initialRobotPlane,
            bool        flipToolRoll,
            string      hscOptions,
            string      scope,
            out List<Plane> interpolatedPlanes,
            out string  info)
        {
            // The original count is taken before interpolation; the info text uses it to report
            // how many points were inserted.
            int originalCount = planes.Count;

            // ── slerp interpolation ──────────────────────────────────────────────
            var interpLog = new List<string>();
            // SlerpInterpolate already chains the angles from the branch's first point. The unwrap
            // below re-anchors that chain on the robot's pose.
            var joints    = SlerpInterpolate(planes, maxRotStep, interpLog);

            // ── angle unwrap ─────────────────────────────────────────────────────
            // Done before CheckSingularity / CheckAxisLimits / CheckJointSpaceJumps /
            // BuildNCCode, so every later stage sees the same A/B/C stream.
            if (joints.Count > 0)
            {
                // An invalid initial plane falls back to WorldXY, so the first point always has a
                // reference pose.
                PlaneUtility.PlaneToKukaABC(
                    initialRobotPlane.IsValid ? initialRobotPlane : Plane.WorldXY,
                    out double robotA, out double robotB, out double robotC);

                // First emitted point aligned to where the robot already is.
                var j0 = joints[0];
                // JointState is a struct, so the list item is copied, changed through ClosestAngle
                // against the robot's A/B/C, and written back at index 0.
                j0.A = PlaneUtility.ClosestAngle(robotA, j0.A);
                j0.B = PlaneUtility.ClosestAngle(robotB, j0.B);
                j0.C = PlaneUtility.ClosestAngle(robotC, j0.C);
                joints[0] = j0;

                // Moving the first point can break its continuity with the second, so the whole
                // stream is chained again from index 1. Each point is compared with its already
                // adjusted predecessor.
                for (int i = 1; i < joints.Count; i++)
                {
                    var prev = joints[i - 1];
                    var curr = joints[i];
                    curr.A = PlaneUtility.ClosestAngle(prev.A, curr.A);
                    curr.B = PlaneUtility.ClosestAngle(prev.B, curr.B);
                    curr.C = PlaneUtility.ClosestAngle(prev.C, curr.C);
                    joints[i] = curr;
                }
            }

            // ── final per-point override: flip C by 180 when toggled ─────────────
            // Applied after the unwrap so the whole stream carries the same offset.
            if (flipToolRoll)
            {
                // The 180° offset is added to every point, including intermediate ones, so C
                // deltas between points stay the same. It can push C past the ±360 limit: C = 250
                // becomes 430, and CheckAxisLimits warns.
                for (int i = 0; i < joints.Count; i++)
                {
                    var cur = joints[i];
                    cur.C += 180.0;
                    joints[i] = cur;
                }
            }

            // ── build models ─────────────────────────────────────────────────────
            var models = new List<GCodeModel>(joints.Count);
            // Checks run on the interpolated stream, so the point index in warnings counts
            // inserted points too, not only input planes.
            for (int i = 0; i < joints.Count; i++)
            {
                var j = joints[i];
                CheckSingularity(j, i, scope);
                CheckAxisLimits(j, i, scope);
                models.Add(new GCodeModel(j.X, j.Y, j.Z, j.A, j.B, j.C));
            }

            // ── detect residual joint-space jumps ────────────────────────────────
            CheckJointSpaceJumps(models, scope);

            // The feed is rounded to an integer with Math.Round's default round-half-to-even:
            // 1500.4 gives F1500, and 1500.5 also gives F1500.
            string ncCode = BuildNCCode(models, (int)Math.Round(feedRate), programName, toolNumber, hscOptions);

            // ── interpolated planes output = generated NC path ───────────────────
            interpolatedPlanes = new List<Plane>(joints.Count);
            // The output planes are rebuilt from the final A/B/C after unwrapping and flipping, so
            // they show what the NC code commands, not the input planes.
            foreach (var j in joints)
                interpolatedPlanes.Add(JointStateToPlane(j));

            var infoSb = new StringBuilder();
            if (!string.IsNullOrEmpty(scope)) infoSb.AppendLine($"[{scope}]");
            infoSb.AppendLine($"Original points:     {originalCount}");
            infoSb.AppendLine($"After interpolation: {models.Count}");
            // The inserted count is the interpolated total minus the original count: 5 input
            // planes with 2 insertions gives 7 − 5 = 2.
            infoSb.AppendLine($"Inserted:            {models.Count - originalCount} intermediate points");
            // This uses the same whitespace test as BuildNCCode, so a selected branch with blank
            // options is reported and emitted as HSC off.
            infoSb.AppendLine(string.IsNullOrWhiteSpace(hscOptions)
                ? "HSC:                 off"
                : $"HSC:                 on [{NormaliseHscOptions(hscOptions)}]");
            if (interpLog.Count > 0)
            {
                infoSb.AppendLine("---");
                foreach (var line in interpLog) infoSb.AppendLine(line);
            }
            info = infoSb.ToString();

            return ncCode;
        }

        // ── Multi-axis SLERP ──────────────────────────────────────────────────────
        /// <summary>
        /// Inserts intermediate planes wherever the rotation between two adjacent poses
        /// exceeds <paramref name="maxRotStepDeg"/> (positions interpolate linearly,
        /// rotations slerp in quaternion space), then converts the sequence to
        /// (X, Y, Z, A, B, C) joint states with per-point angle continuity.
        /// </summary>
        private List<JointState> SlerpInterpolate(
            List<Plane> planes,
            double maxRotStepDeg,
            List<string> log)
        {
            // With fewer than two planes, or a step of 0 or less, the planes are converted
            // directly without insertion or the continuity pass here. ProcessBranch's unwrap still
            // chains the angles afterwards.
            if (planes.Count < 2 || maxRotStepDeg <= 0.0)
            {
                var direct = new List<JointState>(planes.Count);
                foreach (var p in planes) direct.Add(PlaneToJointState(p));
                return direct;
            }

            // Pre-compute quaternions for every input plane (used for slerp on each subsegment).
            var quats = new List<Quaternion>(planes.Count);
            // The quaternions are computed once per input plane, so each gap reuses both end
            // rotations for its angle test and its slerp.
            foreach (var p in planes) quats.Add(PlaneUtility.QuaternionFromPlane(p));

            // Build the interpolated plane sequence first, then convert to joint space.
            var expanded = new List<Plane> { planes[0] };

            for (int i = 1; i < planes.Count; i++)
            {
                Point3d posA = planes[i - 1].Origin;
                Point3d posB = planes[i].Origin;

                // This is the rotation angle between the two adjacent input orientations only; the
                // positions play no part in the insertion decision.
                double totalRotDeg = QuaternionAngleDeg(quats[i - 1], quats[i]);

                if (totalRotDeg > maxRotStepDeg)
                {
                    // The segment count rounds up so no step exceeds the limit. For a 40° rotation
                    // with a 15° step: ceil(40/15) = ceil(2.67) = 3 segments, so 2 points are
                    // inserted at t = 1/3 and 2/3, about 13.3° apart.
                    int numSegments = (int)Math.Ceiling(totalRotDeg / maxRotStepDeg);
                    log?.Add($"Step {i - 1}→{i}: rotation Δ={totalRotDeg:F1}° " +
                             $"→ {numSegments} segments, {numSegments - 1} point(s) inserted");

                    // seg runs from 1 to numSegments−1, leaving out both ends: planes[i−1] is
                    // already in the list and planes[i] is appended after the loop.
                    for (int seg = 1; seg < numSegments; seg++)
                    {
                        double t = (double)seg / numSegments;

                        // Position moves linearly with the same t as the rotation, so each
                        // inserted pose is at matching fractions of the translation and rotation.
                        Point3d interpPoint = posA + t * (posB - posA);
                        Plane result = PlaneUtility.SlerpPlane(quats[i - 1], quats[i], t, interpPoint);
                        expanded.Add(result);
                    }
                }

                // Each original plane is kept whatever the insertion result, so the input poses
                // always appear in the output stream.
                expanded.Add(planes[i]);
            }

            // Convert the resulting plane sequence to joint space, then enforce per-point
            // angle continuity.
            var joints = new List<JointState>(expanded.Count);
            foreach (var p in expanded) joints.Add(PlaneToJointState(p));
            // Each angle is adjusted with ClosestAngle against the already adjusted previous
            // point, so any correction carries forward along the list.
            for (int i = 1; i < joints.Count; i++)
            {
                var prev = joints[i - 1];
                var curr = joints[i];
                curr.A = PlaneUtility.ClosestAngle(prev.A, curr.A);
                curr.B = PlaneUtility.ClosestAngle(prev.B, curr.B);
                curr.C = PlaneUtility.ClosestAngle(prev.C, curr.C);
                joints[i] = curr;
            }
            return joints;
        }

        // ── JointState helpers ────────────────────────────────────────────────────
        private struct JointState
        {
            /// <summary>
            /// A mutable value type: code must copy an element out of a List, change it, and assign
            /// it back, because the list indexer returns a copy.
            /// </summary>
            public double X, Y, Z, A, B, C;
            public JointState(double x, double y, double z, double a, double b, double c)
            { X = x; Y = y; Z = z; A = a; B = b; C = c; }
        }

        /// <summary>
        /// The plane origin gives X/Y/Z directly, and its orientation is turned into A/B/C by
        /// PlaneToKukaABC.
        /// </summary>
        private static JointState PlaneToJointState(Plane plane)
        {
            PlaneUtility.PlaneToKukaABC(plane, out double a, out double b, out double c);
            return new JointState(plane.OriginX, plane.OriginY, plane.OriginZ, a, b, c);
        }

        /// <summary>
        /// This is the reverse of PlaneToJointState and builds the output planes from the final,
        /// possibly flipped and unwrapped, angles.
        /// </summary>
        private static Plane JointStateToPlane(JointState s)
            => PlaneUtility.KukaABCToPlane(s.X, s.Y, s.Z, s.A, s.B, s.C);

        // ── Diagnostics ──────────────────────────────────────────────────────────

        /// <summary>Prefixes a warning message with the branch scope (single-branch output unchanged).</summary>
        private static string Scope(string scope) => string.IsNullOrEmpty(scope) ? string.Empty : "[" + scope + "] ";

        /// <summary>
        /// The test uses |B|, so both poles count: B = 87 gives |87 − 90| = 3 &lt; 5 and warns, B =
        /// −92 gives 2 and warns, and B = 84 gives 6 and does not.
        /// </summary>
        private void CheckSingularity(JointState s, int index, string scope = "")
        {
            if (Math.Abs(Math.Abs(s.B) - 90.0) < SingularityThreshold)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{Scope(scope)}Point {index}: B = {s.B:F2}° is within {SingularityThreshold}° of ±90° " +
                    "(gimbal lock — A and C are indeterminate).");
        }

        /// <summary>
        /// Each out-of-range axis raises its own warning, so one point can produce up to three
        /// messages, for A, B and C.
        /// </summary>
        private void CheckAxisLimits(JointState s, int index, string scope = "")
        {
            double[] vals  = { s.X, s.Y, s.Z, s.A, s.B, s.C };
            string[] names = { "X", "Y", "Z", "A", "B", "C" };
            for (int ax = 0; ax < 6; ax++)
                if (vals[ax] < AxisMin[ax] || vals[ax] > AxisMax[ax])
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"{Scope(scope)}Point {index}: {names[ax]} = {vals[ax]:F2} exceeds limit " +
                        $"[{AxisMin[ax]}, {AxisMax[ax]}].");
        }

        /// <summary>
        /// The absolute dot product treats q and −q as the same rotation, so the result is the
        /// shorter angle, 0 to 180°. The Min clamp keeps rounding above 1 from making Acos return
        /// NaN. Example: identity against 90° about Z gives dot ≈ 0.7071, acos = 45°, doubled to
        /// 90°.
        /// </summary>
        private static double QuaternionAngleDeg(Quaternion qA, Quaternion qB)
        {
            double dot = Math.Abs(qA.A * qB.A + qA.B * qB.B + qA.C * qB.C + qA.D * qB.D);
            dot = Math.Min(dot, 1.0);
            return 2.0 * Math.Acos(dot) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Reports any adjacent-pair joint-space divergence above
        /// <see cref="JumpWarningThreshold"/> degrees, e.g. singularity-induced ABC swings.
        /// </summary>
        private void CheckJointSpaceJumps(List<GCodeModel> models, string scope = "")
        {
            // The deltas are on the unwrapped values, so a jump left after unwrapping, such as A
            // going from 10 to 70 (60 > 45), is reported with its step index.
            for (int i = 1; i < models.Count; i++)
            {
                double dA = Math.Abs(models[i].A - models[i - 1].A);
                double dB = Math.Abs(models[i].B - models[i - 1].B);
                double dC = Math.Abs(models[i].C - models[i - 1].C);
                if (dA > JumpWarningThreshold || dB > JumpWarningThreshold || dC > JumpWarningThreshold)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"{Scope(scope)}Residual jump at step {i}: " +
                        $"ΔA={dA:F1}° ΔB={dB:F1}° ΔC={dC:F1}°. " +
                        "Check for singularity or configuration flip.");
                }
            }
        }

        // ── NC code builder ───────────────────────────────────────────────────────
        private static string BuildNCCode(
            List<GCodeModel> models, int feedRate,
            string programName, int toolNumber, string hscOptions)
        {
            // The layout is the program name line, the G90 G94 mode, the tool change, an optional
            // HSC ON, one G01 per point with the same feed, an optional HSC OFF, and then M30.
            var sb = new StringBuilder();
            sb.AppendLine($"%{programName}");
            sb.AppendLine("G90 G94"); // Absolute positioning, feed in mm/min
            sb.AppendLine($"T{toolNumber} M6"); // Tool change — matches KRC TOOL_DATA index
            bool hscActive = !string.IsNullOrWhiteSpace(hscOptions);
            // HSC wraps only the G01 motion lines. The header and M30 stay outside the block.
            if (hscActive) sb.AppendLine($"#HSC ON [{NormaliseHscOptions(hscOptions)}]");

            // InvariantCulture keeps a '.' decimal point on every locale. A point prints as, for
            // example, "G01 X100.0000 Y0.0000 Z50.0000 A0.0000 B90.0000 C0.0000 F1500".
            foreach (var m in models)
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "G01 X{0:F4} Y{1:F4} Z{2:F4} A{3:F4} B{4:F4} C{5:F4} F{6}",
                    m.X, m.Y, m.Z, m.A, m.B, m.C, feedRate));

            if (hscActive) sb.AppendLine("#HSC OFF");
            sb.AppendLine("M30"); // Program end
            return sb.ToString();
        }

        // The option string may be entered with or without the surrounding brackets ("BSPLINE ..." or
        // "[BSPLINE ...]"); strip a lone pair of outer brackets so the brackets are never doubled.
        private static string NormaliseHscOptions(string options)
        {
            // Null becomes empty. Only one outer pair is removed: "[BSPLINE X]" gives "BSPLINE X",
            // "[[a]]" gives "[a]", and " [ ] " gives "".
            string o = (options ?? string.Empty).Trim();
            if (o.Length >= 2 && o[0] == '[' && o[o.Length - 1] == ']')
                o = o.Substring(1, o.Length - 2).Trim();
            return o;
        }

        /// <summary>
        /// Puts the component in the primary group of its subcategory on the toolbar.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon
        {
            get
            {
                // Loads the icon from an embedded resource and returns null, so no icon is shown,
                // when the resource name is not found.
                var s = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.PlaneToKukaCNC.png");
                return s != null ? new Bitmap(s) : null;
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this fixed GUID in saved definitions, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("90f6ab3c-cfe7-4571-a25e-d76a9100bc5f");
    }
}
