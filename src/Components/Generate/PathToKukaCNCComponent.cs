using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using cyrolor.Utilities;

namespace cyrolor.Components.Generate
{
    /// <summary>
    /// Converts paths to KUKA.CNC NC code with point classification.
    /// Segments lying on cutSurfaces get planes built from the surface normal and the path direction;
    /// cross-edge lines (sideEdge1 → sideEdge2) are produced for debugging. Assumes 4-edge faces.
    /// LIN moves are written as G01 X Y Z A B C F; PTP moves as SPTP.
    /// </summary>
    public class PathToKukaCNCComponent : GH_Component
    {
        private const double OverlapTolerance = 1.0;
        // Default division distance (mm) for CurveDivisionDistance.
        private const double DefaultCurveDivisionDistance = 10.0;

        // Robot HOME in the robot base frame
        private const double HomeX = 1431.2448;
        private const double HomeY = -0.3987;
        private const double HomeZ = 1140.4278;
        private const double HomeA =    0.0;
        private const double HomeB =   90.0;
        private const double HomeC =    0.0;

        public PathToKukaCNCComponent()
            : base("Path to KUKA.CNC", "P2KCNC",
                   "Convert Paths + CutSurfaces to KUKA.CNC NC code with LIN/PTP classification",
                   "TalvidorRobot", "04 Generate")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Paths", "P", "Polylines or lines defining the toolpath", GH_ParamAccess.list);
            pManager.AddBrepParameter("CutSurfaces", "CS", "Brep faces the tool travels along. Segments lying on these surfaces get planes from the face normal (Z) and the cross-edge direction sideEdge1→sideEdge2 (X or Y). Assumes four-edge faces.", GH_ParamAccess.list);
            pManager.AddNumberParameter("CurveDivisionDistance", "CD", "Division distance (mm) used to discretise non-linear, non-polyline curves into segments", GH_ParamAccess.item, DefaultCurveDivisionDistance);
            pManager.AddNumberParameter("FeedRate", "F", "Feed rate in mm/min (LIN moves only)", GH_ParamAccess.item, 1500.0);
            pManager.AddTextParameter("FileName", "FN", "File name (without extension)", GH_ParamAccess.item, "output");
            pManager.AddIntegerParameter("ToolNumber", "T", "Tool number matching KRC TOOL_DATA index", GH_ParamAccess.item, 1);
            pManager.AddPlaneParameter("InitialRobotPlane", "IRP", "Robot tool-frame plane at the moment CNC mode is entered (typically the last plane in KRL HomePosition). Used to disambiguate the first CutSurface anchor: between +crossDir and -crossDir, the candidate whose ABC is closest to this plane's ABC is selected. Defaults to WorldXY.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddBooleanParameter("FlipToolRoll", "FlipC", "If true, adds 180° to all output C values. Last-resort override for cases where InitialRobotPlane is unavailable or insufficient.", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("ParallelMode", "Para", "CutSurface tool axis orientation. 0 = perpendicular (Z = surface normal, default). +1 = parallel +90° about path tangent (tool axis lies in surface plane, side-milling pose). -1 = parallel -90° about path tangent (opposite side). Recommended UI: a Value List component with options Off=0 / +90=1 / -90=-1.", GH_ParamAccess.item, 0);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("NCCode", "NC", "Generated KUKA.CNC NC code: all moves G01 X Y Z A B C F; PTP wrapped in #MCS ON/#MCS OFF", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Planes", "PL", "Generated planes at each point", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Summary of LIN/PTP classification", GH_ParamAccess.item);
            pManager.AddTextParameter("MovementTypes", "MT", "LIN or PTP per output point (before interpolation)", GH_ParamAccess.list);
            pManager.AddLineParameter("CrossLines", "CL", "Lines connecting sideEdge1[i] to sideEdge2[i] for each CutSurface point (debug)", GH_ParamAccess.list);
            // Per-segment debug outputs for the matched CutSurface segments
            pManager.AddCurveParameter("StartEdge", "SE_S", "startEdge for each matched CutSurface segment (debug)", GH_ParamAccess.list);
            pManager.AddCurveParameter("EndEdge", "SE_E", "endEdge for each matched CutSurface segment (debug)", GH_ParamAccess.list);
            pManager.AddCurveParameter("SideEdge1", "SE1", "sideEdge1 for each matched CutSurface segment (debug)", GH_ParamAccess.list);
            pManager.AddCurveParameter("SideEdge2", "SE2", "sideEdge2 for each matched CutSurface segment (debug)", GH_ParamAccess.list);
            pManager.AddPointParameter("PtA", "PtA", "Entry point (on startEdge) for each matched CutSurface segment (debug)", GH_ParamAccess.list);
            pManager.AddPointParameter("PtB", "PtB", "Exit point (on endEdge) for each matched CutSurface segment (debug)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }

            var inputPaths = new List<Curve>();
            var cutSurfaces = new List<Brep>();
            double curveDivisionDistance = DefaultCurveDivisionDistance;
            double feedRate = 1500.0;
            string programName = "output";
            int toolNumber = 1;
            Plane initialRobotPlane = Plane.WorldXY;
            bool flipToolRoll = false;
            int parallelMode = 0;

            // Without paths nothing is produced. The other inputs are optional and keep their
            // defaults when they are not connected.
            if (!DA.GetDataList(0, inputPaths))
                return;

            DA.GetDataList(1, cutSurfaces);
            DA.GetData(2, ref curveDivisionDistance);
            DA.GetData(3, ref feedRate);
            DA.GetData(4, ref programName);
            DA.GetData(5, ref toolNumber);
            DA.GetData(6, ref initialRobotPlane);
            DA.GetData(7, ref flipToolRoll);
            DA.GetData(8, ref parallelMode);
            // Snap to {-1, 0, +1} for safety; values >0 → +1, <0 → -1
            if (parallelMode > 0) parallelMode = 1;
            else if (parallelMode < 0) parallelMode = -1;

            // Convert all paths to simple segments.
            // Polylines are exploded into their constituent 2-point lines.
            // The first segment of every path after the first is marked as a path start.
            var segments = new List<Curve>();
            // Path-start markers hold indices into the flat segment list, so later stages can tell
            // where one input path ends and the next begins even though all segments share a
            // single list.
            var pathStartIndices = new HashSet<int>();
            foreach (var path in inputPaths)
            {
                int startIdx = segments.Count;
                Polyline pl;
                if (path.TryGetPolyline(out pl))
                {
                    for (int i = 0; i < pl.SegmentCount; i++)
                        segments.Add(new LineCurve(pl.SegmentAt(i)));
                }
                else if (path is PolyCurve pc)
                {
                    for (int i = 0; i < pc.SegmentCount; i++)
                    {
                        var seg = pc.SegmentCurve(i);
                        Polyline segPl;
                        if (seg.TryGetPolyline(out segPl))
                        {
                            for (int j = 0; j < segPl.SegmentCount; j++)
                                segments.Add(new LineCurve(segPl.SegmentAt(j)));
                        }
                        else
                        {
                            segments.Add(seg);
                        }
                    }
                }
                else
                {
                    segments.Add(path);
                }
                // The first path is never marked because nothing comes before it. A path that
                // contributed no segments is not marked either, so the next path's start index can
                // only come from a path that added something.
                if (segments.Count > startIdx && startIdx > 0)
                    pathStartIndices.Add(startIdx);
            }

            if (segments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No line segments found.");
                return;
            }

            // Classify each segment
            var splitLog = new List<string>();
            var classified = ClassifySegments(segments, pathStartIndices, cutSurfaces, curveDivisionDistance, splitLog);

            // Post-pass: for each run of segments on the same CutSurface, build ONE set of
            // cross-section lines spanning the whole run and slice it across the run's segments,
            // so the cross lines match the per-segment point counts.
            if (cutSurfaces.Count > 0)
                FixRunCrossData(classified);

            // Build planes with per-point LIN/PTP classification
            var (processedPlanes, movementTypes) = BuildPlanesWithTypes(classified, initialRobotPlane, curveDivisionDistance);

            // Apply ±90° rotation about each plane's Y axis when requested.
            if (parallelMode != 0)
            {
                // The rotation is about each plane's own Y axis. For cut planes that axis is the
                // in-surface path direction, so a positive mode tips Z one way and a negative mode
                // the other.
                double angleRad = parallelMode * (Math.PI / 2.0); // ±90° in radians
                for (int i = 0; i < processedPlanes.Count; i++)
                {
                    Plane p = processedPlanes[i];
                    p.Rotate(angleRad, p.YAxis);
                    processedPlanes[i] = p;
                }
            }

            if (processedPlanes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No points generated.");
                return;
            }

            // Generate KUKA.CNC Code
            string ncCode = BuildNCCode(processedPlanes, movementTypes, (int)Math.Round(feedRate), programName, toolNumber, initialRobotPlane, flipToolRoll);

            // Build info string
            int linCount = movementTypes.Count(p => !p);
            int ptpCount = movementTypes.Count(p => p);
            int cutSurfaceCount = classified.Count(s => s.IsCutSurface);
            var infoBuilder = new StringBuilder();
            infoBuilder.AppendLine($"Total points:         {processedPlanes.Count}");
            infoBuilder.AppendLine($"LIN points:           {linCount}");
            infoBuilder.AppendLine($"PTP points:           {ptpCount}");
            infoBuilder.AppendLine($"CutSurf segs:         {cutSurfaceCount} of {classified.Count}");
            if (splitLog.Count > 0)
            {
                infoBuilder.AppendLine();
                infoBuilder.AppendLine("── CutSurface log ──────────────────────");
                foreach (var msg in splitLog)
                    infoBuilder.AppendLine(msg);
            }

            // Movement types as readable strings
            var movementTypeLabels = new List<string>(movementTypes.Count);
            foreach (var isPTP in movementTypes)
                movementTypeLabels.Add(isPTP ? "PTP" : "LIN");

            // Collect per-segment debug data: cross lines and edge information
            var crossLines = new List<Line>();
            var startEdges = new List<Curve>();
            var endEdges = new List<Curve>();
            var sideEdge1s = new List<Curve>();
            var sideEdge2s = new List<Curve>();
            var ptAs = new List<Point3d>();
            var ptBs = new List<Point3d>();
            int lastSurfIdx = -1;
            foreach (var seg in classified)
            {
                if (!seg.IsCutSurface)
                {
                    // A non-cut segment ends the current run only if the surface it partly
                    // overlaps differs from the run's surface. A segment that merely overlaps the
                    // same surface keeps the run open, so the edge outputs stay one entry per run.
                    if (seg.PartialCutSurfaceIndex != lastSurfIdx) lastSurfIdx = -1;
                    continue;
                }
                if (seg.CutCrossLines != null)
                    crossLines.AddRange(seg.CutCrossLines);

                // The first segment of a run adds one entry to every edge and point list. Later
                // segments of the same run only replace the last end edge and ptB, so each run
                // reports its overall entry and exit.
                if (!(lastSurfIdx >= 0 && lastSurfIdx == seg.CutSurfaceIndex))
                {
                    if (seg.CutStartEdge != null) startEdges.Add(seg.CutStartEdge);
                    if (seg.CutSideEdge1 != null) sideEdge1s.Add(seg.CutSideEdge1);
                    if (seg.CutSideEdge2 != null) sideEdge2s.Add(seg.CutSideEdge2);
                    if (seg.CutPtA.IsValid) ptAs.Add(seg.CutPtA);
                    // The end edge and ptB are added without a null check, which keeps these two
                    // lists in step with the runs even when the other lists skip entries.
                    endEdges.Add(seg.CutEndEdge);
                    ptBs.Add(seg.CutPtB);
                }
                else
                {
                    if (endEdges.Count > 0) endEdges[endEdges.Count - 1] = seg.CutEndEdge;
                    if (ptBs.Count > 0)     ptBs[ptBs.Count - 1]         = seg.CutPtB;
                }
                lastSurfIdx = seg.CutSurfaceIndex;
            }

            DA.SetData(0, ncCode);
            DA.SetDataList(1, processedPlanes);
            DA.SetData(2, infoBuilder.ToString());
            DA.SetDataList(3, movementTypeLabels);
            DA.SetDataList(4, crossLines);
            DA.SetDataList(5, startEdges);
            DA.SetDataList(6, endEdges);
            DA.SetDataList(7, sideEdge1s);
            DA.SetDataList(8, sideEdge2s);
            DA.SetDataList(9, ptAs);
            DA.SetDataList(10, ptBs);
        }

        /// <summary>
        /// A struct holding info about a computed point for LIN/PTP classification
        /// </summary>
        private struct PointInfo
        {
            public Point3d Point;
            public bool IsLIN;
            public Vector3d LineDir;
            public bool IsCutSurface;
            public Surface CutSurface;          // non-null for cut-surface points
            public Vector3d CutCrossDir;         // sideEdge1→sideEdge2 direction for this point
        }

        /// <summary>
        /// Classifies each segment (line or arc) as cut-surface (Z = surface normal) or default.
        /// Returns SegmentInfo per input segment preserving PathStart markers.
        /// </summary>
        private List<SegmentInfo> ClassifySegments(
            List<Curve> segments,
            HashSet<int> pathStarts,
            List<Brep> cutSurfaces,
            double curveDivisionDistance,
            List<string> log)
        {
            var classified = new List<SegmentInfo>(segments.Count);
            bool hasCutSurfaces = cutSurfaces != null && cutSurfaces.Count > 0;

            int segIdx = 0;
            foreach (var seg in segments)
            {
                int thisSegIdx = segIdx++;

                if (hasCutSurfaces && TryGetCutSurfaceInfo(
                        seg, cutSurfaces, curveDivisionDistance, log,
                        out var cutPoints, out var cutCrossDirs, out var cutCrossLines,
                        out var startEdge, out var endEdge,
                        out var sideEdge1, out var sideEdge2,
                        out var ptA, out var ptB,
                        out var matchedSurf, out var matchedSurfIndex,
                        out var allEdges, out var idxA, out var idxB))
                {
                    log.Add($"  [MATCH] Seg {thisSegIdx} ({seg.PointAtStart:F1}→{seg.PointAtEnd:F1}): " +
                        $"CutSurface matched — {cutPoints.Count} pts generated");
                    classified.Add(new SegmentInfo
                    {
                        Segment = seg,
                        IsLIN = true,
                        IsPathStart = pathStarts.Contains(classified.Count),
                        IsCutSurface = true,
                        CutSurface = matchedSurf,
                        CutSurfaceIndex = matchedSurfIndex,
                        CutPoints = cutPoints,
                        CutCrossDirs = cutCrossDirs,
                        CutCrossLines = cutCrossLines,
                        CutStartEdge = startEdge,
                        CutEndEdge = endEdge,
                        CutSideEdge1 = sideEdge1,
                        CutSideEdge2 = sideEdge2,
                        CutPtA = ptA,
                        CutPtB = ptB,
                        CutAllEdges = allEdges,
                        CutIdxA = idxA,
                        CutIdxB = idxB
                    });
                }
                else
                {
                    if (hasCutSurfaces)
                        log.Add($"  [SKIP]  Seg {thisSegIdx} ({seg.PointAtStart:F1}→{seg.PointAtEnd:F1}): no CutSurface match");
                    // The partial index lets an unmatched segment that touches a surface avoid
                    // breaking that surface's run during the post-pass and debug collection.
                    int partialIdx = hasCutSurfaces ? FindOverlappingSurfaceIndex(seg, cutSurfaces) : -1;
                    classified.Add(new SegmentInfo
                    {
                        Segment = seg,
                        IsLIN = false,
                        IsPathStart = pathStarts.Contains(classified.Count),
                        IsCutSurface = false,
                        CutSurfaceIndex = -1,
                        PartialCutSurfaceIndex = partialIdx
                    });
                }
            }
            return classified;
        }

        /// <summary>
        /// Post-pass over classified segments.
        /// For each group of consecutive segments that claimed the same CutSurface,
        /// builds one set of cross-section lines between the surface's side edges that spans
        /// the whole run. Each segment of the run is then assigned the slice matching its
        /// point count (rather than keeping its own per-segment cross lines).
        /// </summary>
        private static void FixRunCrossData(List<SegmentInfo> classified)
        {
            // -1 means no run is open. It is compared against both CutSurfaceIndex and
            // PartialCutSurfaceIndex, and both use -1 for "none".
            int lastSurfIdx = -1;
            // Capture IdxA as it was at the START of the run (from the first segment).
            // Later segments carry their own CutIdxA, which would pick the wrong start edge.
            int runFirstIdxA = -1;
            var runSegIndices = new List<int>();

            void FinalizeRun()
            {
                // A run of a single segment keeps the cross data it got from TryGetCutSurfaceInfo.
                if (runSegIndices.Count <= 1) return; // nothing to merge
                int lastIdx = runSegIndices[runSegIndices.Count - 1];
                var lastSeg = classified[lastIdx];
                // Edge indices from the first segment are applied to the last segment's edge list.
                // Both lists are gathered from the same surface by the same trim walk, so the
                // indices refer to the same edges.
                if (lastSeg.CutAllEdges == null || runFirstIdxA < 0) return;

                // Side edges: all edges except the run's start edge and the last segment's end edge.
                var sideEdges = new List<Curve>(2);
                for (int i = 0; i < lastSeg.CutAllEdges.Count; i++)
                    if (i != runFirstIdxA && i != lastSeg.CutIdxB) sideEdges.Add(lastSeg.CutAllEdges[i]);
                // Only a four-edge face leaves exactly two side edges once the start and end edges
                // are removed. Any other face leaves the run's per-segment data untouched.
                if (sideEdges.Count != 2) return;

                // Orient sideEdges from the first segment's ptA (anchor) for consistency
                var firstSeg = classified[runSegIndices[0]];
                var anchor = firstSeg.CutPtA;
                // The side edges are reversed so that both start near the run's entry point.
                // Division index 0 on each edge then sits beside the first cut point, and the
                // cross lines do not cross over each other.
                if (anchor.IsValid)
                {
                    for (int e = 0; e < 2; e++)
                    {
                        if (sideEdges[e].PointAtEnd.DistanceTo(anchor) <
                            sideEdges[e].PointAtStart.DistanceTo(anchor))
                            sideEdges[e].Reverse();
                    }
                }

                // Total point count across the run
                int totalPts = 0;
                foreach (int i in runSegIndices)
                {
                    totalPts += classified[i].CutPoints?.Count ?? 0;
                }
                if (totalPts == 0) return;

                // Dividing into totalPts - 1 spans while keeping the end points gives exactly
                // totalPts parameters. For example, a run of 6 + 5 points gives n = 10 and 11
                // points on each side edge. n is at least 1, so a one-point total still divides.
                int n = Math.Max(1, totalPts - 1);
                var sE1 = sideEdges[0].DivideByCount(n, true);
                var sE2 = sideEdges[1].DivideByCount(n, true);

                // Generate cross lines spanning the entire run (one per point).
                var crossDirs = new List<Vector3d>(totalPts);
                var crossLines = new List<Line>(totalPts);
                for (int i = 0; i < totalPts; i++)
                {
                    // If the division fails or returns too few parameters, the side edge's start
                    // point is used, so a cross line is still produced for every point.
                    Point3d p1 = sE1 != null && i < sE1.Length ? sideEdges[0].PointAt(sE1[i]) : sideEdges[0].PointAtStart;
                    Point3d p2 = sE2 != null && i < sE2.Length ? sideEdges[1].PointAt(sE2[i]) : sideEdges[1].PointAtStart;
                    crossLines.Add(new Line(p1, p2));
                    Vector3d d = p2 - p1;
                    // When the two side points coincide, world X is used as the cross direction so
                    // that every point still gets a unit vector.
                    if (!d.Unitize()) d = Vector3d.XAxis;
                    crossDirs.Add(d);
                }

                // Assign slices to each segment of the run, matching its point count.
                int offset = 0;
                foreach (int i in runSegIndices)
                {
                    var si = classified[i];
                    int cnt = si.CutPoints?.Count ?? 0;
                    // Slices are handed out in run order. A segment whose points would run past
                    // the end of the run-wide list keeps its own cross data, and the offset does
                    // not advance for it.
                    if (cnt > 0 && offset + cnt <= crossDirs.Count)
                    {
                        si.CutCrossDirs = crossDirs.GetRange(offset, cnt);
                        si.CutCrossLines = crossLines.GetRange(offset, cnt);
                        // Keep sideEdges for any downstream debug outputs
                        si.CutSideEdge1 = sideEdges[0];
                        si.CutSideEdge2 = sideEdges[1];
                        classified[i] = si;
                        offset += cnt;
                    }
                }
            }

            for (int i = 0; i < classified.Count; i++)
            {
                var si = classified[i];
                if (!si.IsCutSurface)
                {
                    if (si.PartialCutSurfaceIndex != lastSurfIdx)
                    {
                        FinalizeRun();
                        lastSurfIdx = -1;
                        runSegIndices = new List<int>();
                    }
                    continue;
                }

                // A run starts at the first cut segment or when the surface index changes. Two
                // adjacent segments on the same surface always join one run, even if they come
                // from different paths.
                if (lastSurfIdx < 0 || lastSurfIdx != si.CutSurfaceIndex)
                {
                    FinalizeRun();
                    runSegIndices = new List<int>();
                    // The start-edge index is taken only when a run opens. Later segments carry
                    // their own start edge, which would not be the run's entry edge.
                    runFirstIdxA = si.CutIdxA;
                }
                runSegIndices.Add(i);
                lastSurfIdx = si.CutSurfaceIndex;
            }
            // Closes any run still open at the end of the list.
            FinalizeRun();
        }

        /// <summary>
        /// Returns the index of the cutSurface that geometrically overlaps seg, or -1.
        /// </summary>
        private int FindOverlappingSurfaceIndex(Curve seg, List<Brep> cutSurfaces)
        {
            for (int s = 0; s < cutSurfaces.Count; s++)
            {
                var brep = cutSurfaces[s];
                if (brep == null || brep.Faces.Count == 0) continue;
                // Only the first face of each Brep is tested, with 1.0 tolerances. Any overlap
                // event counts, so this also catches segments that TryGetCutSurfaceInfo rejected.
                var evts = Intersection.CurveSurface(seg, brep.Faces[0], 1.0, OverlapTolerance);
                if (evts == null) continue;
                foreach (var evt in evts)
                    if (evt.IsOverlap) return s;
            }
            return -1;
        }


        /// <summary>
        /// Checks if a (possibly non-linear) curve lies on one of the cut surfaces.
        /// Detects the overlapping portion using CurveSurface, identifies startEdge/endEdge,
        /// trims the curve between them and discretises it by divDist. Builds cross-section lines
        /// between sideEdge1→sideEdge2 of the matched surface, and returns the divided points,
        /// the cross directions and the cross lines.
        /// </summary>
        private bool TryGetCutSurfaceInfo(Curve seg, List<Brep> cutSurfaces, double divDist, List<string> log,
            out List<Point3d> cutPoints, out List<Vector3d> cutCrossDirs, out List<Line> cutCrossLines,
            out Curve startEdge, out Curve endEdge, out Curve sideEdge1, out Curve sideEdge2,
            out Point3d ptAOut, out Point3d ptBOut, out Surface matchedSurf, out int matchedSurfIndex,
            out List<Curve> allEdgesOut, out int idxAOut, out int idxBOut)
        {
            cutPoints = null; cutCrossDirs = null; cutCrossLines = null;
            startEdge = null; endEdge = null; sideEdge1 = null; sideEdge2 = null;
            ptAOut = Point3d.Unset; ptBOut = Point3d.Unset;
            matchedSurf = null; matchedSurfIndex = -1;
            allEdgesOut = null; idxAOut = -1; idxBOut = -1;

            // The division distance is clamped to at least 0.001 so a zero or negative input
            // cannot divide by zero or produce a negative point count.
            double dd = Math.Max(divDist, 0.001);

            for (int surfIdx = 0; surfIdx < cutSurfaces.Count; surfIdx++)
            {
                var brep = cutSurfaces[surfIdx];
                if (brep == null || brep.Faces.Count == 0) { log.Add($"    Surface {surfIdx}: null or no faces, skipped"); continue; }

                var surf = brep.Faces[0];
                var outerLoop = brep.Faces[0].OuterLoop;
                if (outerLoop == null) { log.Add($"    Surface {surfIdx}: no outer loop, skipped"); continue; }

                // Gather boundary edge curves
                var seenEdgeIndices = new HashSet<int>();
                var edgeCurves = new List<Curve>();
                foreach (var trim in outerLoop.Trims)
                {
                    // Only boundary and mated trims are kept. The edge-index set drops an edge
                    // that appears twice in the loop, so each physical edge is counted once.
                    if (trim.TrimType != BrepTrimType.Boundary && trim.TrimType != BrepTrimType.Mated)
                        continue;
                    if (trim.Edge == null) continue;
                    if (!seenEdgeIndices.Add(trim.Edge.EdgeIndex)) continue;
                    var dup = trim.Edge.DuplicateCurve();
                    if (dup != null) edgeCurves.Add(dup);
                }
                if (edgeCurves.Count < 2) { log.Add($"    Surface {surfIdx}: fewer than 2 boundary edges, skipped"); continue; }

                // Detect overlapping portion between seg and this surface
                var intEvents = Intersection.CurveSurface(seg, surf, 1.0, OverlapTolerance);
                List<Curve> overlapCurves = new List<Curve>();
                if (intEvents != null)
                {
                    foreach (var evt in intEvents)
                    {
                        if (!evt.IsOverlap) continue;
                        var trimmed = seg.Trim(evt.OverlapA);
                        // Overlap pieces of near-zero length are dropped so that a touching
                        // contact does not count as a match.
                        if (trimmed != null && trimmed.GetLength() > 1e-6)
                            overlapCurves.Add(trimmed);
                    }
                }
                if (overlapCurves.Count == 0) { log.Add($"    Surface {surfIdx}: no overlap, skipped"); continue; }

                // Merge multiple overlap pieces into one contiguous curve (covers gaps crossing boundary edges).
                // If the overlap isn't a single connectable piece, fall back to the endpoint-based estimate.
                Curve intCurve;
                Point3d ptA, ptB;
                if (overlapCurves.Count == 1)
                {
                    intCurve = overlapCurves[0];
                    ptA = intCurve.PointAtStart;
                    ptB = intCurve.PointAtEnd;
                }
                else
                {
                    // Pieces are joined with a 1.0 tolerance. Pieces split where the segment
                    // crosses a boundary edge become one curve if their gaps are within that
                    // tolerance.
                    var joined = Curve.JoinCurves(overlapCurves, 1.0);
                    if (joined != null && joined.Length == 1)
                    {
                        intCurve = joined[0];
                        ptA = intCurve.PointAtStart;
                        ptB = intCurve.PointAtEnd;
                    }
                    else
                    {
                        ptA = Point3d.Unset; ptB = Point3d.Unset;
                        // When the pieces cannot be joined, ptA is the piece end point nearest the
                        // segment start and ptB the one nearest the segment end, and the whole
                        // segment stands in for the overlap.
                        double bestA = double.MaxValue, bestB = double.MaxValue;
                        foreach (var oc in overlapCurves)
                            foreach (var ep in new[] { oc.PointAtStart, oc.PointAtEnd })
                            {
                                double dA = ep.DistanceTo(seg.PointAtStart);
                                double dB = ep.DistanceTo(seg.PointAtEnd);
                                if (dA < bestA) { bestA = dA; ptA = ep; }
                                if (dB < bestB) { bestB = dB; ptB = ep; }
                            }
                        if (!ptA.IsValid || !ptB.IsValid) { log.Add($"    Surface {surfIdx}: could not find ptA/ptB from endpoints, skipped"); continue; }
                        intCurve = seg;
                        log.Add($"    Surface {surfIdx}: {overlapCurves.Count} unjoinable overlap curves, ptA/ptB from endpoints");
                    }
                }
                // The order is normalised so that ptA is the point nearer the segment start. The
                // overlap curve is reversed too, but never the input segment itself.
                if (ptA.DistanceTo(seg.PointAtStart) > ptB.DistanceTo(seg.PointAtStart))
                {
                    (ptA, ptB) = (ptB, ptA);
                    if (!ReferenceEquals(intCurve, seg)) intCurve.Reverse();
                }

                // Find startEdge and endEdge by closest point to ptA and ptB
                int startIdx = -1, endIdx = -1;
                double dToA = double.MaxValue, dToB = double.MaxValue;
                // Also compare the edge tangent with the seg direction
                Vector3d segTan = seg.TangentAtStart;
                segTan.Unitize();
                double bestParaA = 1, bestParaB = 1;
                for (int e = 0; e < edgeCurves.Count; e++)
                {
                    double tA; edgeCurves[e].ClosestPoint(ptA, out tA);
                    double distA = ptA.DistanceTo(edgeCurves[e].PointAt(tA));
                    Vector3d tanA = edgeCurves[e].TangentAt(tA); tanA.Unitize();
                    double paraA = Math.Abs(Vector3d.Multiply(tanA, segTan));
                    // Prefer closest edge; tie-break with lower parallelism
                    if (distA < dToA - 1.0 || (distA < dToA + 1.0 && paraA < bestParaA))
                    { dToA = distA; bestParaA = paraA; startIdx = e; }

                    double tB; edgeCurves[e].ClosestPoint(ptB, out tB);
                    double distB = ptB.DistanceTo(edgeCurves[e].PointAt(tB));
                    Vector3d tanB = edgeCurves[e].TangentAt(tB); tanB.Unitize();
                    double paraB = Math.Abs(Vector3d.Multiply(tanB, segTan));
                    if (distB < dToB - 1.0 || (distB < dToB + 1.0 && paraB < bestParaB))
                    { dToB = distB; bestParaB = paraB; endIdx = e; }
                }
                log.Add($"    Surface {surfIdx}: ptA→edge{startIdx}(d={dToA:F2}) ptB→edge{endIdx}(d={dToB:F2}) intLen={intCurve.GetLength():F1}");
                // The start and end edges must be found and must differ, because the side edges
                // are defined as whatever remains.
                if (startIdx < 0 || endIdx < 0 || startIdx == endIdx)
                { log.Add($"    Surface {surfIdx}: could not identify distinct startEdge/endEdge, skipped"); continue; }

                // Snap ptA/ptB onto their edges
                edgeCurves[startIdx].ClosestPoint(ptA, out double tAa);
                edgeCurves[endIdx].ClosestPoint(ptB, out double tBb);
                ptA = edgeCurves[startIdx].PointAt(tAa);
                ptB = edgeCurves[endIdx].PointAt(tBb);

                // Retrim seg to [ptA, ptB] so points are generated between the two edges
                seg.ClosestPoint(ptA, out double segA);
                seg.ClosestPoint(ptB, out double segB);
                // The segment parameters decide the final order. If the snapped points come out
                // reversed, the points and edge indices are swapped together so the start edge
                // stays on the ptA side.
                if (segA > segB)
                {
                    (segA, segB) = (segB, segA);
                    (ptA, ptB) = (ptB, ptA);
                    (startIdx, endIdx) = (endIdx, startIdx);
                }
                // The segment itself is trimmed rather than the overlap curve, so the cut points
                // follow the original geometry between the two edges.
                intCurve = seg.Trim(segA, segB);
                if (intCurve == null) { log.Add($"    Surface {surfIdx}: retrim failed, skipped"); continue; }
                log.Add($"    Surface {surfIdx}: startEdge={startIdx} endEdge={endIdx} intLen={intCurve.GetLength():F1}");

                // sideEdge1 and sideEdge2 are the remaining 2 edges
                var sideEdges = new List<Curve>(2);
                for (int i = 0; i < edgeCurves.Count; i++)
                    if (i != startIdx && i != endIdx) sideEdges.Add(edgeCurves[i]);
                if (sideEdges.Count != 2)
                { log.Add($"    Surface {surfIdx}: expected 2 sideEdges, got {sideEdges.Count}, skipped"); continue; }

                // Orient both side edges to start near ptA
                for (int e = 0; e < 2; e++)
                    if (sideEdges[e].PointAtEnd.DistanceTo(ptA) < sideEdges[e].PointAtStart.DistanceTo(ptA))
                        sideEdges[e].Reverse();

                // Divisions along the trimmed seg
                int n = Math.Max(1, (int)Math.Floor(intCurve.GetLength() / dd));

                // Divide intCurve for point evaluation (same count as sideEdge1 / sideEdge2)
                var divsInt = intCurve.DivideByCount(n, true);
                // If the division fails, the two end points are used instead.
                var pts = divsInt != null
                    ? divsInt.Select(t => intCurve.PointAt(t)).ToList()
                    : new List<Point3d> { intCurve.PointAtStart, intCurve.PointAtEnd };

                // Equal-count division on both side edges
                var divs1 = sideEdges[0].DivideByCount(n, true);
                var divs2 = sideEdges[1].DivideByCount(n, true);
                var side1 = divs1 != null
                    ? divs1.Select(t => sideEdges[0].PointAt(t)).ToList()
                    : new List<Point3d> { sideEdges[0].PointAtStart, sideEdges[0].PointAtEnd };
                var side2 = divs2 != null
                    ? divs2.Select(t => sideEdges[1].PointAt(t)).ToList()
                    : new List<Point3d> { sideEdges[1].PointAtStart, sideEdges[1].PointAtEnd };

                // Build one cross-section line per intCurve sample (sideEdge1 → sideEdge2)
                int m = pts.Count;
                var crossDirs = new List<Vector3d>(m);
                var crossLines = new List<Line>(m);
                for (int i = 0; i < m; i++)
                {
                    // If a side edge fell back to two points, later samples reuse its last point,
                    // so the count of cross lines always equals the number of cut points.
                    var c = i < side1.Count ? side1[i] : side1[side1.Count - 1];
                    var d = i < side2.Count ? side2[i] : side2[side2.Count - 1];
                    crossLines.Add(new Line(c, d));
                    var v = d - c; if (!v.Unitize()) v = Vector3d.XAxis;
                    crossDirs.Add(v);
                }

                log.Add($"    Surface {surfIdx}: matched — startEdge={startIdx}, endEdge={endIdx}, " +
                    $"intCurve={intCurve.GetLength():F1}mm, N={m} pts, " +
                    $"side1 pts={side1.Count}, side2 pts={side2.Count}");

                cutPoints = pts;
                cutCrossDirs = crossDirs;
                cutCrossLines = crossLines;
                startEdge = edgeCurves[startIdx];
                endEdge = edgeCurves[endIdx];
                sideEdge1 = sideEdges[0];
                sideEdge2 = sideEdges[1];
                ptAOut = ptA;
                ptBOut = ptB;
                matchedSurf = surf;
                matchedSurfIndex = surfIdx;
                allEdgesOut = edgeCurves;
                idxAOut = startIdx;
                idxBOut = endIdx;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Merges consecutive segments into 3D points, skipping points that coincide
        /// with the previously added point. Cut-surface segments contribute their divided points.
        /// Tracks line direction for each point.
        /// </summary>
        private static List<PointInfo> CollectPoints(List<SegmentInfo> segments, double divDist = DefaultCurveDivisionDistance)
        {
            var points = new List<PointInfo>();
            for (int i = 0; i < segments.Count; i++)
            {
                var info = segments[i];
                // Tangent at segment start gives us the actual direction this point is on the path
                var tangent = info.Segment.TangentAtStart;
                tangent.Unitize();

                if (info.IsCutSurface && info.CutPoints != null && info.CutPoints.Count > 0)
                {
                    // CutSurface: insert pts at segment endpoints,
                    // then the N+1 points from the trimmed overlap.
                    var segStart = info.Segment.PointAtStart;
                    var segEnd   = info.Segment.PointAtEnd;
                    var firstPt  = info.CutPoints[0];
                    var lastPt   = info.CutPoints[info.CutPoints.Count - 1];

                    // The inserted segment start is a linear move only when the previous segment
                    // in the same path was also a cut-surface segment. Otherwise it is a joint
                    // move into the cut.
                    bool prevIsCut = (i > 0 && !info.IsPathStart && segments[i - 1].IsCutSurface);

                    // Insert segment start if it differs from first cut pt and previous point
                    if (segStart.DistanceTo(firstPt) > 0.01 &&
                        (info.IsPathStart || points.Count == 0 ||
                         points[points.Count - 1].Point.DistanceTo(segStart) > 0.01))
                        points.Add(new PointInfo { Point = segStart, IsLIN = prevIsCut, LineDir = tangent });

                    // N+1 cut-surface points
                    for (int j = 0; j < info.CutPoints.Count; j++)
                    {
                        var pt = info.CutPoints[j];
                        // Points within 0.01 of the previous point are dropped. This keeps shared
                        // end points between segments from being emitted twice. The cross
                        // direction is indexed by j, so it stays paired with the point it was
                        // built for.
                        if (points.Count > 0 && points[points.Count - 1].Point.DistanceTo(pt) <= 0.01) continue;
                        points.Add(new PointInfo
                        {
                            Point = pt, IsLIN = true, LineDir = tangent,
                            IsCutSurface = true, CutSurface = info.CutSurface,
                            CutCrossDir = info.CutCrossDirs[j]
                        });
                    }

                    // Insert segment end if it differs from last cut pt and current last point
                    if (segEnd.DistanceTo(lastPt) > 0.01 &&
                        (points.Count == 0 || points[points.Count - 1].Point.DistanceTo(segEnd) > 0.01))
                        points.Add(new PointInfo { Point = segEnd, IsLIN = info.IsLIN, LineDir = tangent });
                }
                else
                {
                    // Normal segment: start point, and end point unless a cut-surface segment follows.
                    var ptA = info.Segment.PointAtStart;
                    var ptB = info.Segment.PointAtEnd;
                    // A cut-surface segment in the same path supplies its own points from the
                    // shared edge, so this segment's end point would duplicate or precede them.
                    bool nextSegIsCutSurface = (i + 1 < segments.Count
                        && !segments[i + 1].IsPathStart && segments[i + 1].IsCutSurface);

                    // A path start always emits its first point, even when it coincides with the
                    // previous point, so the move into a new path is kept.
                    if (info.IsPathStart || points.Count == 0 || points[points.Count - 1].Point.DistanceTo(ptA) > 0.01)
                        points.Add(new PointInfo { Point = ptA, IsLIN = info.IsLIN, LineDir = tangent });

                    // A curved segment is followed at the division distance, not cut as a chord.
                    if (!info.Segment.IsLinear() && divDist > 0)
                        foreach (double t in info.Segment.DivideByCount(Math.Max(1, (int)Math.Ceiling(info.Segment.GetLength() / divDist)), false))
                            points.Add(new PointInfo { Point = info.Segment.PointAt(t), IsLIN = info.IsLIN, LineDir = info.Segment.TangentAt(t) });

                    // If next segment is cut-surface, it provides its own unique pts (no ptB needed)
                    if (!nextSegIsCutSurface &&
                        (points.Count == 0 || points[points.Count - 1].Point.DistanceTo(ptB) > 0.01))
                        points.Add(new PointInfo { Point = ptB, IsLIN = info.IsLIN, LineDir = tangent });
                }
            }
            return points;
        }

        /// <summary>
        /// Builds planes preserving the LIN/PTP classification of each segment.
        /// Cut surface points get planes from the surface normal and the path direction;
        /// other points are interpolated between or copied from neighbouring cut-surface planes.
        /// </summary>
        private static (List<Plane>, List<bool>) BuildPlanesWithTypes(List<SegmentInfo> segments, Plane initialRobotPlane, double divDist = DefaultCurveDivisionDistance)
        {
            var pointInfos = CollectPoints(segments, divDist);
            if (pointInfos.Count == 0)
                return (new List<Plane>(), new List<bool>());

            int count = pointInfos.Count;
            Plane[] planes = new Plane[count];
            // Indices are added in ascending order, so the reverse and forward scans below find
            // the nearest cut point before and after i.
            var cutSurfaceIndices = new List<int>(count);
            Plane lastCutSurfacePlane = Plane.Unset;

            // Pass 1: assign cut-surface planes from the surface normal and the path direction
            for (int i = 0; i < count; i++)
            {
                var info = pointInfos[i];
                if (!info.IsCutSurface || info.CutSurface == null) continue;

                info.CutSurface.ClosestPoint(info.Point, out double u, out double v);
                var normal = info.CutSurface.NormalAt(u, v);
                normal.Unitize();

                // Path direction, orthogonalised against the surface normal (surface-tangent component only).
                planes[i] = ComputeCutSurfacePlane(info.Point, normal, info.LineDir, lastCutSurfacePlane);
                lastCutSurfacePlane = planes[i];
                cutSurfaceIndices.Add(i);
            }

            for (int i = 0; i < count; i++)
            {
                var info = pointInfos[i];
                if (info.IsCutSurface && info.CutSurface != null) continue;

                // Find nearest cut-surface point before and after
                int prevCut = -1, nextCut = -1;
                for (int j = cutSurfaceIndices.Count - 1; j >= 0; j--)
                    if (cutSurfaceIndices[j] < i) { prevCut = cutSurfaceIndices[j]; break; }
                for (int j = 0; j < cutSurfaceIndices.Count; j++)
                    if (cutSurfaceIndices[j] > i) { nextCut = cutSurfaceIndices[j]; break; }

                var pt = info.Point;
                if (prevCut >= 0 && nextCut >= 0)
                {
                    // t is the index fraction between the two cut points. For example, prevCut = 3,
                    // nextCut = 7 and i = 5 give t = 0.5.
                    double t = (double)(i - prevCut) / (nextCut - prevCut);
                    planes[i] = PlaneUtility.SlerpPlane(planes[prevCut], planes[nextCut], t, pt);
                }
                else if (nextCut >= 0)
                {
                    var nr = planes[nextCut];
                    planes[i] = new Plane(pt, nr.XAxis, nr.YAxis);
                }
                else if (prevCut >= 0)
                {
                    var pr = planes[prevCut];
                    planes[i] = new Plane(pt, pr.XAxis, pr.YAxis);
                }
                else
                {
                    // No cut-surface context: just orient Z to world up.
                    planes[i] = CreatePlaneAlignedToWorldXY(pt, Vector3d.ZAxis, Vector3d.XAxis, Plane.Unset);
                }
            }

            var movementTypes = new List<bool>(count);
            foreach (var info in pointInfos)
                movementTypes.Add(!info.IsLIN);

            return (new List<Plane>(planes), movementTypes);
        }

        /// <summary>
        /// Builds a plane on a cut surface point from lineDir orthogonalised against the normal
        /// (falling back to the prior plane's Y axis, then world Y, then world X if degenerate).
        /// The plane's X axis is lineDir × normal and its Y axis the orthogonalised lineDir.
        /// </summary>
        private static Plane ComputeCutSurfacePlane(Point3d origin, Vector3d normal, Vector3d lineDir, Plane prevPlane)
        {
            // Primary: line direction (orthogonalise against normal)
            Vector3d xVec = lineDir - (Vector3d.Multiply(lineDir, normal)) * normal;
            if (xVec.Length < 1e-6 && prevPlane.IsValid)
                xVec = prevPlane.YAxis - (Vector3d.Multiply(prevPlane.YAxis, normal)) * normal;
            if (xVec.Length < 1e-6)
                xVec = Vector3d.YAxis - (Vector3d.Multiply(Vector3d.YAxis, normal)) * normal;
            if (xVec.Length < 1e-6)
                xVec = Vector3d.XAxis - (Vector3d.Multiply(Vector3d.XAxis, normal)) * normal;
            xVec.Unitize();

            // The plane uses X = xVec × normal and Y = xVec, so its Z axis, X × Y, comes out equal
            // to the normal for unit orthogonal vectors.
            Vector3d yVec = Vector3d.CrossProduct(xVec, normal);
            yVec.Unitize();

            return new Plane(origin, yVec, xVec);
        }

        /// <summary>
        /// Builds a plane whose X axis is the projection of lineDir onto the plane normal to
        /// normal (falling back to world X, then world Y), Y = normal × X, then applies the
        /// 90° rotation around normal that best aligns X with the reference (or world) X axis.
        /// </summary>
        private static Plane CreatePlaneAlignedToWorldXY(Point3d origin, Vector3d normal, Vector3d lineDir, Plane referencePlane)
        {
            normal.Unitize();

            // Project line direction onto the tangent plane; fall back to world X/Y
            Vector3d xVec = lineDir - (Vector3d.Multiply(lineDir, normal)) * normal;
            if (xVec.Length < 1e-6)
            {
                xVec = Vector3d.XAxis - (Vector3d.Multiply(Vector3d.XAxis, normal)) * normal;
                if (xVec.Length < 1e-6)
                    xVec = Vector3d.YAxis - (Vector3d.Multiply(Vector3d.YAxis, normal)) * normal;
            }
            xVec.Unitize();

            Vector3d yVec = Vector3d.CrossProduct(normal, xVec);
            yVec.Unitize();

            Plane basePlane = new Plane(origin, xVec, yVec);

            // Azimuth snap: find closest 90° rotation around normal to align X with world axes
            Vector3d worldXRef = referencePlane.IsValid ? referencePlane.XAxis : Vector3d.XAxis;
            double bestDot = Vector3d.Multiply(basePlane.XAxis, worldXRef);
            double bestAngle = 0;
            // Rotations of 90°, 180° and 270° are tried, and the one whose X axis has the largest
            // dot product with the reference X is kept. Ties keep the unrotated plane.
            for (int ri = 1; ri <= 3; ri++)
            {
                double test = ri * (Math.PI / 2.0);
                var p = new Plane(basePlane);
                p.Rotate(test, normal);
                double d = Vector3d.Multiply(p.XAxis, worldXRef);
                if (d > bestDot) { bestDot = d; bestAngle = test; }
            }
            if (bestAngle > 0) basePlane.Rotate(bestAngle, normal);

            return basePlane;
        }

        /// <summary>
        /// Generates KUKA.CNC NC code from a list of planes.
        /// LIN moves are emitted as "G01 X Y Z A B C F", PTP moves as "SPTP {X, Y, Z, A, B, C}".
        /// ABC values are snapped towards the previous point's values, starting from the initial robot plane.
        /// </summary>
        private static string BuildNCCode(List<Plane> planes, List<bool> isPTP, int feedRate, string programName, int toolNumber, Plane initialRobotPlane, bool flipToolRoll)
        {
            var sb = new StringBuilder();
            // The header and M30 framing are written even when the list of planes is empty.
            sb.AppendLine($"%{programName}");
            sb.AppendLine("G90 G94");
            sb.AppendLine($"T{toolNumber} M6");

            // Initialise ABC reference at the initial robot state; it drives the
            // snap-toward-previous selection of each angle.
            double refA, refB, refC;
            // The reference angles begin at the initial robot plane, or at world XY if that plane
            // is invalid, so the first point's A, B and C are chosen nearest to where the robot
            // starts.
            PlaneUtility.PlaneToKukaABC(
                initialRobotPlane.IsValid ? initialRobotPlane : Plane.WorldXY,
                out refA, out refB, out refC);

            for (int i = 0; i < planes.Count; i++)
            {
                // If isPTP is shorter than the list of planes, the extra planes are written as
                // linear moves.
                bool ptp = (i < isPTP.Count) && isPTP[i];
                var pl = planes[i];
                // The A and C references are passed in so the conversion can resolve equivalent
                // ABC solutions toward the previous pose.
                PlaneUtility.PlaneToKukaABC(pl, refA, refC, out double abcA, out double abcB, out double abcC);
                // The 180° is added before snapping, so the snap may shift the result by a
                // multiple of 360°.
                if (flipToolRoll) abcC += 180.0;

                // Snap each coord to the closest representation differing by a multiple of 360°.
                abcA = PlaneUtility.ClosestAngle(refA, abcA);
                abcB = PlaneUtility.ClosestAngle(refB, abcB);
                abcC = PlaneUtility.ClosestAngle(refC, abcC);
                // Each point becomes the reference for the next, so the angles stay continuous
                // along the program instead of wrapping at ±180°.
                refA = abcA; refB = abcB; refC = abcC;

                if (ptp)
                {
                    sb.AppendLine(FormattableString.Invariant($"  SPTP {{X {pl.OriginX:F4}, Y {pl.OriginY:F4}, Z {pl.OriginZ:F4}, A {abcA:F4}, B {abcB:F4}, C {abcC.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}}}"));
                }
                else
                {
                    sb.AppendLine(FormattableString.Invariant($"G01 X{pl.OriginX:F4} Y{pl.OriginY:F4} Z{pl.OriginZ:F4} A{abcA:F4} B{abcB:F4} C{abcC:F4} F{feedRate}"));
                }
            }
            sb.AppendLine("M30");
            return sb.ToString();
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon
        {
            get
            {
                var stream = this.GetType().Assembly
                    .GetManifestResourceStream("cyrolor.Resources.PathToKukaCNC.png");
                return stream != null ? new Bitmap(stream) : null;
            }
        }

        /// <summary>
        /// This GUID identifies the component in saved definitions, so changing it breaks existing
        /// files.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("02004eed-0468-4618-be5d-4658fb5a21db");

        private struct SegmentInfo
        {
            public Curve Segment;   // original segment curve (line or arc)
            public bool IsLIN;
            public bool IsPathStart;
            public bool IsCutSurface;
            public Surface CutSurface;
            public int CutSurfaceIndex;         // index into cutSurfaces Brep list; -1 if not a cut-surface segment
            public int PartialCutSurfaceIndex;  // index of the cutSurface this segment overlaps, -1 if none
            public List<Point3d> CutPoints;      // cut-surface positions: division points of the trimmed segment
            public List<Vector3d> CutCrossDirs;  // cross-edge direction at each CutPoint
            public List<Line> CutCrossLines;     // cross-section lines between sideEdge1/sideEdge2 (debug)
            public Curve CutStartEdge;           // edge closest to ptA
            public Curve CutEndEdge;             // edge closest to ptB
            public Curve CutSideEdge1;           // remaining edge (side 1)
            public Curve CutSideEdge2;           // remaining edge (side 2)
            public Point3d CutPtA;               // entry point on startEdge
            public Point3d CutPtB;               // exit point on endEdge
            public List<Curve> CutAllEdges;      // all boundary edges of the matched surface
            public int CutIdxA;                  // index of startEdge in CutAllEdges
            public int CutIdxB;                  // index of endEdge in CutAllEdges
        }
    }
}
