/*
 * Turns two TCP planes into a point-to-point path and KUKA.CNC program text. SolveInstance maps
 * both planes from world space into the robot base frame and runs a diagnostic IK/FK pass that
 * writes only to the Debug output. It then asks PTPInterpolation.Interpolate for the path planes;
 * if that returns null, SlerpFallback makes a straight-line path with slerped orientation instead.
 * BuildNCCode turns the local planes into G01 lines, and the same planes are mapped back to world
 * space for the plane output. The NC text therefore stays in robot-local coordinates, while the
 * plane output is in world coordinates.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using cyrolor.License;
using cyrolor.Utilities;

namespace cyrolor.Components.Generate
{
    /// <summary>
    /// Grasshopper component with no fields, so every solve recomputes everything from its eight
    /// inputs.
    /// </summary>
    public class PTPInterpolateToKukaCNCComponent : GH_Component
    {
        /// <summary>
        /// The base arguments are, in order, the display name, nickname, description, tab and panel
        /// under which Grasshopper lists the component.
        /// </summary>
        public PTPInterpolateToKukaCNCComponent()
            : base("PTP Planes to KUKA.CNC",
                   "PTP2KCNC",
                   "Interpolate a kuka|prc-style PTP path between two planes and emit it as KUKA.CNC NC code (X Y Z A B C per plane).",
                   "TalvidorRobot",
                   "04 Generate")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("StartPlane", "S",
                "TCP plane at the start of the PTP move. kuka|prc convention: plane.ZAxis is the tool direction (same as what kuka|prc's PTP CORE component expects).",
                GH_ParamAccess.item);
            pManager.AddPlaneParameter("EndPlane", "E",
                "TCP plane at the end of the PTP move. kuka|prc convention: plane.ZAxis is the tool direction.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Resolution", "Res",
                "mm per step (kuka|prc lininterpolationres). Default 10.0.",
                GH_ParamAccess.item, PTPInterpolation.DefaultLinInterpolationRes);
            pManager.AddIntegerParameter("FixedSteps", "N",
                "If > 0, overrides Resolution and uses this many interior samples.",
                GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("FeedRate", "F",
                "Feed rate in mm/min (G01 F field).",
                GH_ParamAccess.item, 1500.0);
            pManager.AddIntegerParameter("ToolNumber", "T",
                "Tool number for the T... M6 line.",
                GH_ParamAccess.item, 1);
            pManager.AddTextParameter("ProgramName", "PN",
                "Program name (the leading '%' line).",
                GH_ParamAccess.item, "PTP_TEST");
            pManager.AddPlaneParameter("RobotBase", "Base",
                "Robot base plane in world space (default WorldXY). Set to match the kuka|prc robot placement " +
                "so IK/FK runs in the same frame. NC code is emitted in robot-local coordinates.",
                GH_ParamAccess.item, Plane.WorldXY);

            // Only inputs 0 and 1 are required; the others use their registered defaults when left
            // unconnected.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The registration order fixes the indices 0, 1 and 2 used by SetDataList and SetData
            // at the end of SolveInstance.
            pManager.AddPlaneParameter("InterpolatedPlanes", "IP",
                "TCP planes along the PTP path (start + interior + end) in world space. kuka|prc convention: plane.ZAxis is the tool direction.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("NCCode", "NC",
                "KUKA.CNC NC code: one G01 X Y Z A B C F line per interpolated plane in robot-local (BASE) coordinates.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Debug", "Dbg",
                "Debug: IK q0 joint angles and derived status (in robot-local frame).",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license gate runs before any input is read, so an unlicensed solve sets no
            // outputs.
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            // These locals start at the same defaults as the registrations, so an optional input
            // whose GetData fails still leaves a usable value.
            Plane start = Plane.Unset;
            Plane end = Plane.Unset;
            double resolution = PTPInterpolation.DefaultLinInterpolationRes;
            int fixedSteps = 0;
            double feedRate = 1500.0;
            int toolNumber = 1;
            string programName = "PTP_TEST";
            Plane robotBase = Plane.WorldXY;

            // A missing start or end plane ends the solve with no message; the results of the
            // optional GetData calls are ignored.
            if (!DA.GetData(0, ref start)) return;
            if (!DA.GetData(1, ref end)) return;
            DA.GetData(2, ref resolution);
            DA.GetData(3, ref fixedSteps);
            DA.GetData(4, ref feedRate);
            DA.GetData(5, ref toolNumber);
            DA.GetData(6, ref programName);
            DA.GetData(7, ref robotBase);

            if (!start.IsValid || !end.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Start or end plane is invalid.");
                return;
            }

            // An invalid base plane is replaced with WorldXY rather than failing the solve, which
            // makes the local and world frames coincide.
            if (!robotBase.IsValid)
                robotBase = Plane.WorldXY;

            // Transform input planes from world space into the robot's local frame so that
            // IK/FK runs in that frame. Output NC code is also emitted in the local frame.
            var toLocal = Transform.PlaneToPlane(robotBase, Plane.WorldXY);
            // toLocal maps the base plane onto WorldXY and toWorld maps it back, so a plane sent
            // through both ends where it began.
            var toWorld = Transform.PlaneToPlane(Plane.WorldXY, robotBase);

            // Plane is a struct, so each assignment makes a copy; the world-space start and end
            // stay unchanged by these transforms.
            var localStart = start;
            localStart.Transform(toLocal);
            var localEnd = end;
            localEnd.Transform(toLocal);

            string debugStr;
            List<Plane> planesLocal;
            // Everything in this try block only builds diagnostic text; any exception is written
            // into debugStr, and the real interpolation below still runs.
            try
            {
                var sb = new StringBuilder();
                // PTPInterpolation.IkByStatus signature: (target, status, a1, a2, a3, a4, d1, d2)
                double a1 = PTPInterpolation.DefaultA01Length, a2 = PTPInterpolation.DefaultA01Offset;
                // These are the same default link constants that are passed to Interpolate below,
                // so the diagnostics and the real path use one set of kinematics.
                double a3 = PTPInterpolation.DefaultA02Length, a4 = PTPInterpolation.DefaultA03Length;
                double d1 = PTPInterpolation.DefaultA03Offset, d2 = PTPInterpolation.DefaultA04Length;
                // Convert local start/end to the kuka|prc plane representation before
                // handing them to PTPInterpolation.IkByStatus.
                var localStartKp = PTPInterpolation.TalvidorToKp(localStart);
                var localEndKp = PTPInterpolation.TalvidorToKp(localEnd);
                // The start is solved with the fixed status "010", the same status Interpolate
                // receives; a null result means no solution and ends the diagnostics there.
                double[] q0 = PTPInterpolation.IkByStatus(localStartKp, "010", a1, a2, a3, a4, d1, d2);
                if (q0 == null)
                    debugStr = "IK(start,\"010\") = null";
                else
                {
                    sb.AppendFormat("q0: A1={0:F2} A2={1:F2} A3={2:F2} A4={3:F2} A5={4:F2} A6={5:F2}\n",
                        q0[0], q0[1], q0[2], q0[3], q0[4], q0[5]);
                    // Forward kinematics of q0 is printed next to the local start, so any mismatch
                    // between IK and FK shows in the origin and Z axis.
                    Plane fkCheck = PTPInterpolation.Fk(q0[0], q0[1], q0[2], q0[3], q0[4], q0[5],
                        a1, a2, a3, a4, d1, d2);
                    sb.AppendFormat("FK(q0).O=({0:F1},{1:F1},{2:F1}) start.O=({3:F1},{4:F1},{5:F1})\n",
                        fkCheck.OriginX, fkCheck.OriginY, fkCheck.OriginZ,
                        localStart.OriginX, localStart.OriginY, localStart.OriginZ);
                    sb.AppendFormat("FK(q0).Z=({0:F3},{1:F3},{2:F3}) start.Z=({3:F3},{4:F3},{5:F3})\n",
                        fkCheck.ZAxis.X, fkCheck.ZAxis.Y, fkCheck.ZAxis.Z,
                        localStart.ZAxis.X, localStart.ZAxis.Y, localStart.ZAxis.Z);
                    // The wrist-center point is the kuka|prc-form start origin moved back by d2
                    // along its Z axis; with q0 it gives the status string used to solve the end
                    // pose.
                    var dbgWc = localStartKp.Origin - d2 * localStartKp.ZAxis;
                    string dbgStatus = PTPInterpolation.GetStatusFromAxis(q0, dbgWc, d1, a4);
                    sb.AppendFormat("derivedStatus={0}\n", dbgStatus);
                    double[] q1 = PTPInterpolation.IkByStatus(localEndKp, dbgStatus,
                        a1, a2, a3, a4, d1, d2);
                    if (q1 == null)
                    {
                        sb.AppendLine("IK(end,derived)=null");
                        debugStr = sb.ToString();
                    }
                    else
                    {
                        // Joint-space wrap correction: for A1 (idx 0), A4 (idx 3) and A6 (idx 5),
                        // pick the representative in {t, t+360, t-360} that minimizes |Δ| from
                        // the matching start joint.
                        var q1adj = (double[])q1.Clone();
                        // q1 is cloned so the raw IK result can still be printed next to the
                        // adjusted one.
                        int[] wrapProneJoints = new int[] { 0, 3, 5 };
                        foreach (int j in wrapProneJoints)
                        {
                            // Snap to within +/- 180 of q0, the kinematically minimal rep.
                            double original = q1adj[j];
                            // Example: with q0[j] = 170 and q1[j] = -175, the deltas are 345 for
                            // -175, 15 for 185 and 705 for -535, so 185 is kept; on a tie, the
                            // unshifted value wins because it is tried first.
                            double bestVal = original;
                            double bestDelta = Math.Abs(original - q0[j]);
                            double cand = original + 360.0;
                            double candDelta = Math.Abs(cand - q0[j]);
                            if (candDelta < bestDelta) { bestDelta = candDelta; bestVal = cand; }
                            cand = original - 360.0;
                            candDelta = Math.Abs(cand - q0[j]);
                            // bestDelta is not read after this last candidate, so only bestVal is
                            // updated here.
                            if (candDelta < bestDelta) { bestVal = cand; }
                            q1adj[j] = bestVal;
                        }
                        sb.AppendFormat("q1raw: A1={0:F2} A2={1:F2} A3={2:F2} A4={3:F2} A5={4:F2} A6={5:F2}\n",
                            q1[0], q1[1], q1[2], q1[3], q1[4], q1[5]);
                        sb.AppendFormat("q1adj: A1={0:F2} A2={1:F2} A3={2:F2} A4={3:F2} A5={4:F2} A6={5:F2}\n",
                            q1adj[0], q1adj[1], q1adj[2], q1adj[3], q1adj[4], q1adj[5]);
                        // FK runs on the adjusted joints rather than the raw ones, so the printed
                        // end pose reflects the values that the interpolation probes use.
                        Plane fkCheckEnd = PTPInterpolation.Fk(q1adj[0], q1adj[1], q1adj[2], q1adj[3],
                            q1adj[4], q1adj[5], a1, a2, a3, a4, d1, d2);
                        sb.AppendFormat("FK(q1).O=({0:F1},{1:F1},{2:F1}) end.O=({3:F1},{4:F1},{5:F1})\n",
                            fkCheckEnd.OriginX, fkCheckEnd.OriginY, fkCheckEnd.OriginZ,
                            localEnd.OriginX, localEnd.OriginY, localEnd.OriginZ);
                        sb.AppendFormat("FK(q1).Z=({0:F3},{1:F3},{2:F3}) end.Z=({3:F3},{4:F3},{5:F3})\n",
                            fkCheckEnd.ZAxis.X, fkCheckEnd.ZAxis.Y, fkCheckEnd.ZAxis.Z,
                            localEnd.ZAxis.X, localEnd.ZAxis.Y, localEnd.ZAxis.Z);
                        sb.AppendFormat("FK(q1).X=({0:F3},{1:F3},{2:F3}) end.X=({3:F3},{4:F3},{5:F3})\n",
                            fkCheckEnd.XAxis.X, fkCheckEnd.XAxis.Y, fkCheckEnd.XAxis.Z,
                            localEnd.XAxis.X, localEnd.XAxis.Y, localEnd.XAxis.Z);

                        // Probe: A/B/C at the t=0.5 midpoint of joint interpolation.
                        var qHalf = new double[6];
                        // This is linear interpolation in joint space; each joint lands halfway
                        // between q0 and the adjusted q1, for example A1 going from 170 to 185
                        // gives 177.5.
                        for (int i = 0; i < 6; i++)
                            qHalf[i] = q0[i] + 0.5 * (q1adj[i] - q0[i]);
                        Plane halfPlane = PTPInterpolation.Fk(qHalf[0], qHalf[1], qHalf[2],
                            qHalf[3], qHalf[4], qHalf[5], a1, a2, a3, a4, d1, d2);
                        PlaneUtility.PlaneToKukaABC(halfPlane, out double halfA, out double halfB, out double halfC);
                        sb.AppendFormat("t=0.5 qhalf: A1={0:F2} A2={1:F2} A3={2:F2} A4={3:F2} A5={4:F2} A6={5:F2}\n",
                            qHalf[0], qHalf[1], qHalf[2], qHalf[3], qHalf[4], qHalf[5]);
                        sb.AppendFormat("FK(t=0.5).O=({0:F1},{1:F1},{2:F1})  A={3:F2} B={4:F2} C={5:F2}\n",
                            halfPlane.OriginX, halfPlane.OriginY, halfPlane.OriginZ,
                            halfA, halfB, halfC);

                        // Also evaluate at the first interpolation step (10 mm step count).
                        double startToEndDist = localStart.Origin.DistanceTo(localEnd.Origin);
                        // The step count uses the default resolution rather than the Resolution
                        // input, with a floor of 1; for example, origins 250 mm apart at 10 mm
                        // give 25 steps and t = 1/26 ≈ 0.0385, while coincident origins give 1
                        // step and t = 0.5.
                        int midStepCount = Math.Max(1, (int)Math.Round(startToEndDist / PTPInterpolation.DefaultLinInterpolationRes));
                        double t = 1.0 / (midStepCount + 1.0);
                        var qMid = new double[6];
                        for (int i = 0; i < 6; i++)
                            qMid[i] = q0[i] + t * (q1adj[i] - q0[i]);
                        Plane midStepPlane = PTPInterpolation.Fk(qMid[0], qMid[1], qMid[2],
                            qMid[3], qMid[4], qMid[5], a1, a2, a3, a4, d1, d2);
                        PlaneUtility.PlaneToKukaABC(midStepPlane, out double midA, out double midB, out double midC);
                        sb.AppendFormat("t={0:F4} qmid: A1={1:F2} A2={2:F2} A3={3:F2} A4={4:F2} A5={5:F2} A6={6:F2}\n",
                            t, qMid[0], qMid[1], qMid[2], qMid[3], qMid[4], qMid[5]);
                        sb.AppendFormat("FK(qmid).O=({0:F1},{1:F1},{2:F1})  A={3:F2} B={4:F2} C={5:F2}",
                            midStepPlane.OriginX, midStepPlane.OriginY, midStepPlane.OriginZ,
                            midA, midB, midC);

                        debugStr = sb.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                debugStr = "Debug error: " + ex.Message + "\n" + ex.StackTrace;
            }

            // Interpolate receives the local planes, the user resolution and step override, status
            // "010" and the default link constants; a null result is handled below.
            planesLocal = PTPInterpolation.Interpolate(
                localStart, localEnd, resolution, fixedSteps, null, "010",
                PTPInterpolation.DefaultA01Length, PTPInterpolation.DefaultA01Offset, PTPInterpolation.DefaultA02Length,
                PTPInterpolation.DefaultA03Length, PTPInterpolation.DefaultA03Offset, PTPInterpolation.DefaultA04Length);

            if (planesLocal == null)
            {
                // The fallback note is appended to whatever diagnostic text was already built,
                // including a captured exception message.
                debugStr += "\nInterpolate() returned null → SLERP fallback active.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "One or both planes are unreachable for the configured KR210 robot. " +
                    "Falling back to plane-space SLERP — the resulting path is NOT the kuka|prc " +
                    "PTP curve. Check joint limits and the HD table in PTPInterpolation.cs.");
                // The fallback path begins and ends at the exact local input planes, so NC code
                // and plane output are still produced.
                planesLocal = SlerpFallback(localStart, localEnd, resolution, fixedSteps);
            }

            // The NC code is built from the local planes before they are mapped back, so the G01
            // coordinates are relative to the robot base.
            string nc = BuildNCCode(planesLocal, feedRate, programName, toolNumber);

            // Transform output planes back to world space
            var planesWorld = new List<Plane>(planesLocal.Count);
            foreach (var p in planesLocal)
            {
                // pw is a copy, so transforming it leaves planesLocal unchanged.
                var pw = p;
                pw.Transform(toWorld);
                planesWorld.Add(pw);
            }

            DA.SetDataList(0, planesWorld);
            DA.SetData(1, nc);
            DA.SetData(2, debugStr);
        }

        /// <summary>
        /// Builds the start plane, then nInterior evenly spaced planes, then the end plane; origins
        /// move along the straight segment between the two origins, and orientations are slerped
        /// between their quaternions at the same t. Example: origins 104 mm apart at resolution 10
        /// give round(10.4) = 10 interior planes at t = 1/11 through 10/11, so 12 planes in all;
        /// coincident origins give only start and end.
        /// </summary>
        private static List<Plane> SlerpFallback(Plane start, Plane end, double resolution, int fixedSteps)
        {
            int nInterior;
            // A positive fixedSteps sets the interior count directly and ignores the distance.
            if (fixedSteps > 0)
                nInterior = fixedSteps;
            else
            {
                double dist = start.Origin.DistanceTo(end.Origin);
                // A zero or negative resolution is treated as 0.001, so the division never divides
                // by zero.
                nInterior = Math.Max(0, (int)Math.Round(dist / Math.Max(1e-3, resolution)));
            }

            var q1 = PlaneUtility.QuaternionFromPlane(start);
            var q2 = PlaneUtility.QuaternionFromPlane(end);

            var planes = new List<Plane>(nInterior + 2);
            planes.Add(start);
            for (int i = 0; i < nInterior; i++)
            {
                double t = (i + 1.0) / (nInterior + 1.0);
                var pt = start.Origin + t * (end.Origin - start.Origin);
                var p = PlaneUtility.SlerpPlane(q1, q2, t, pt);
                planes.Add(p);
            }
            planes.Add(end);
            return planes;
        }

        /// <summary>
        /// Writes a header with the program name, G90 G94 (absolute positioning, feed per minute)
        /// and the tool change, then one G01 line per plane in list order, then M30. planes[0] is
        /// read before the loop, so the list must hold at least one plane.
        /// </summary>
        private static string BuildNCCode(List<Plane> planes, double feedRate, string programName, int toolNumber)
        {
            var sb = new StringBuilder();
            sb.AppendLine("%" + programName);
            sb.AppendLine("G90 G94");
            sb.AppendLine("T" + toolNumber.ToString() + " M6");

            // Seed the first frame's A/B/C from its own decomposition, then carry that
            // decomposition forward as prevA/B/C for the next frames: each point uses the
            // previous point's A/B/C as a seed.
            PlaneUtility.PlaneToKukaABC(planes[0], out double prevA, out double prevB, out double prevC);

            for (int i = 0; i < planes.Count; i++)
            {
                var p = planes[i];
                // This overload takes the previous A and C as inputs. Each angle it returns is
                // then passed through ClosestAngle against the previous line's value, and the
                // results become the reference for the next plane. On the first pass, the
                // reference is the first plane's own decomposition.
                PlaneUtility.PlaneToKukaABC(p, prevA, prevC, out double A, out double B, out double C);
                A = PlaneUtility.ClosestAngle(prevA, A);
                B = PlaneUtility.ClosestAngle(prevB, B);
                C = PlaneUtility.ClosestAngle(prevC, C);
                prevA = A; prevB = B; prevC = C;
                // Invariant culture keeps '.' as the decimal separator the controller reads,
                // whatever the machine's regional settings.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "G01 X{0:F4} Y{1:F4} Z{2:F4} A{3:F4} B{4:F4} C{5:F4} F{6}",
                    p.OriginX, p.OriginY, p.OriginZ, A, B, C, feedRate));
            }

            sb.AppendLine("M30");
            return sb.ToString();
        }

        /// <summary>
        /// This GUID identifies the component in saved definitions, so changing it stops existing
        /// files from finding this component.
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("a3c8e2f1-4d76-4b1c-9b6a-2f8d5c1e9b04");

        public override GH_Exposure Exposure
            => GH_Exposure.primary;
    }
}
