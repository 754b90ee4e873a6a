/*
 * Simulates point-to-point motion through a list of TCP planes with the Robots plugin and outputs
 * the kinematic-chain planes, joint angles and NC code for each frame. SolveInstance loads the
 * robot system, reusing it across solves while the name and base stay the same. It runs
 * RobotsPTPSimulator.Simulate once for each pair of consecutive planes and joins the frames so
 * each shared boundary appears once. It then packs the frames into one tree branch per frame. The
 * last plane of each frame is taken as the TCP and passed to RobotsNCCodeWriter.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using cyrolor.RobotsUtility;

namespace cyrolor.Components.Generate
{
    public class PTPRobotComponent : GH_Component
    {
        /// <summary>
        /// These fields cache the last loaded robot system with the name and base it was loaded
        /// with; the robot is reloaded whenever either of them differs from the current inputs.
        /// </summary>
        private Robots.RobotSystem _cachedRobot;
        private string _cachedRobotName = string.Empty;
        private Plane _cachedRobotBase = Plane.Unset;

        /// <summary>
        /// The base arguments are the display name, nickname, description, tab and panel.
        /// </summary>
        public PTPRobotComponent()
            : base("PTP Robot",
                   "PTPRobot",
                   "Simulate PTP moves through a sequence of planes using the Robots plugin. " +
                   "Outputs all kinematic-chain planes, joint angles, and KUKA NC code.",
                   "TalvidorRobot",
                   "04 Generate")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Planes", "P",
                "List of TCP planes defining the PTP path (minimum 2). " +
                "Robots convention: ZAxis = tool approach direction.",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("Steps", "N",
                "Interpolation frames per segment. Total output frames = (PlaneCount−1)×Steps + 1.",
                GH_ParamAccess.item, 10);
            pManager.AddTextParameter("RobotName", "R",
                "Robot system name from the Robots library (e.g. RWTH-KR210-R3100-ultra).",
                GH_ParamAccess.item, "RWTH-KR210-R3100-ultra");
            pManager.AddPlaneParameter("RobotBase", "Base",
                "Robot base plane in world space (default WorldXY). NC code positions are expressed in this frame.",
                GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddNumberParameter("FeedRate", "F",
                "Feed rate in mm/min for G01 lines.",
                GH_ParamAccess.item, 1500.0);
            pManager.AddTextParameter("ProgramName", "PN",
                "Program name (the leading % line).",
                GH_ParamAccess.item, "PTPROBOT");
            pManager.AddIntegerParameter("ToolNumber", "T",
                "Tool number for the T... M6 line.",
                GH_ParamAccess.item, 1);
            pManager.AddPlaneParameter("TCP", "TCP",
                "Tool center point as a plane in the robot flange frame (optional). " +
                "Origin = tip position relative to flange center. " +
                "Axes = tool orientation relative to flange. " +
                "Default (WorldXY) = TCP at flange center, same orientation as flange.",
                GH_ParamAccess.item, Plane.WorldXY);

            // Only the plane list is required; every other input falls back to its registered
            // default.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("JointPlanes", "P",
                "All kinematic-chain planes per frame as a DataTree. " +
                "Branch {i} holds planes from robot base through TCP for frame i. " +
                "Use branch {i}[last] for the TCP plane.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("JointAngles", "J",
                "Joint angles per frame as a DataTree. Branch {i} holds 6 values (radians) for frame i.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("NCCode", "NC",
                "KUKA NC code block covering all segments, one G01 X Y Z A B C line per frame in robot-local frame. " +
                "A,B,C match the Robots plugin KRL post-processor.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var planes = new List<Plane>();
            int steps = 10;
            string robotName = "RWTH-KR210-R3100-ultra";
            var robotBase = Plane.WorldXY;
            double feedRate = 1500.0;
            string programName = "PTPROBOT";
            int toolNumber = 1;

            // A missing plane list ends the solve with no message; a list with fewer than two
            // planes is reported below.
            if (!DA.GetDataList(0, planes)) return;
            DA.GetData(1, ref steps);
            DA.GetData(2, ref robotName);
            DA.GetData(3, ref robotBase);
            DA.GetData(4, ref feedRate);
            DA.GetData(5, ref programName);
            DA.GetData(6, ref toolNumber);
            var tcp = Plane.WorldXY;
            DA.GetData(7, ref tcp);
            // The TCP input is compared with WorldXY by exact equality; only an exact match uses
            // the plugin's default tool, and any other plane builds a tool named DefaultTool.
            var tool = tcp == Plane.WorldXY
                ? Robots.Tool.Default
                : new Robots.Tool(tcp, "DefaultTool");

            if (planes.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least 2 planes are required.");
                return;
            }

            // A Steps value of zero or below is raised to 1 before it reaches Simulate.
            steps = Math.Max(1, steps);

            // Load (or reuse cached) robot — caches on name+base so steps-only changes don't reload.
            if (_cachedRobot == null || _cachedRobotName != robotName || _cachedRobotBase != robotBase)
            {
                try
                {
                    _cachedRobot = Robots.FileIO.LoadRobotSystem(robotName, robotBase);
                    _cachedRobotName = robotName;
                    _cachedRobotBase = robotBase;
                }
                catch (Exception ex)
                {
                    // On failure the cache fields keep the previous robot and its keys, so the
                    // same bad name is retried on the next solve because it still differs from the
                    // cached name.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load robot '" + robotName + "': " + ex.Message);
                    return;
                }
            }

            // Simulate each consecutive segment; merge frames skipping the shared boundary plane
            var allFrameArrays = new List<Plane[]>();
            var allJointAngles = new List<double[]>();

            for (int seg = 0; seg < planes.Count - 1; seg++)
            {
                List<Plane[]> segFrames;
                List<double[]> segAngles;
                try
                {
                    (segFrames, segAngles) = RobotsPTPSimulator.Simulate(
                        planes[seg], planes[seg + 1], _cachedRobot, steps,
                        out List<string> _, out List<string> dbg, tool);
                    // The first out list from Simulate is discarded; each debug string becomes a
                    // warning tagged with its segment index.
                    foreach (string msg in dbg)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format("Segment {0}: {1}", seg, msg));
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        string.Format("Segment {0} simulation failed: {1}", seg, ex.Message));
                    // A single failing segment aborts the whole solve, so no outputs are set, not
                    // even for segments that succeeded.
                    return;
                }

                // Skip frame[0] on continuation segments (duplicate of previous segment's last frame)
                int firstFrame = (seg == 0) ? 0 : 1;
                for (int i = firstFrame; i < segFrames.Count; i++)
                {
                    allFrameArrays.Add(segFrames[i]);
                    allJointAngles.Add(segAngles[i]);
                }
            }

            // Build full-kinematic-chain DataTree: branch[i] = {R_0, R_1, ..., R_n}
            var jointPlaneTree = new GH_Structure<GH_Plane>();
            for (int i = 0; i < allFrameArrays.Count; i++)
            {
                // Frame-plane branch {i} and angle branch {i} describe the same frame, because
                // both trees are filled from lists appended to in the same loop.
                var path = new GH_Path(i);
                foreach (Plane p in allFrameArrays[i])
                    jointPlaneTree.Append(new GH_Plane(p), path);
            }

            var jointAnglesTree = new GH_Structure<GH_Number>();
            for (int i = 0; i < allJointAngles.Count; i++)
            {
                var path = new GH_Path(i);
                foreach (double angle in allJointAngles[i])
                    jointAnglesTree.Append(new GH_Number(angle), path);
            }

            // NC code uses TCP plane (last element) per frame
            var tcpPlanes = new List<Plane>(allFrameArrays.Count);
            foreach (var frame in allFrameArrays)
                tcpPlanes.Add(frame[frame.Length - 1]);

            // The writer receives the TCP planes together with the cached robot and the base
            // plane, so all frames share one robot definition.
            string ncCode = RobotsNCCodeWriter.Write(tcpPlanes, _cachedRobot, robotBase, feedRate,
                programName, toolNumber);

            DA.SetDataTree(0, jointPlaneTree);
            DA.SetDataTree(1, jointAnglesTree);
            DA.SetData(2, ncCode);
        }

        /// <summary>
        /// This GUID identifies the component in saved definitions, so changing it stops existing
        /// files from finding this component.
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("F2C4E8A1-3D7B-4F9E-A6C8-5B3D7E9F1A2C");

        public override GH_Exposure Exposure
            => GH_Exposure.primary;
    }
}
