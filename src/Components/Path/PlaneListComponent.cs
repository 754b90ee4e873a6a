/*
 * Turns per-Brep machining features into an ordered robot path for Grasshopper. For each branch of
 * the feature tree it pairs the branch with an original Brep and drops contour faces that point
 * nearly straight down. It then matches a tool to every feature and sorts the features by tool,
 * distance from the robot home and feature type. Each feature gets a home plane above its face, a
 * transition from the previous home where one applies (PTP-interpolated through a cached robot
 * system when one is loaded), tool-change planes when its tool ID changes, and the planes, curves
 * and models from its tool path generator. All tree outputs share paths {brep branch, feature
 * slot}, and each branch ends with a return plane toward robot home. Finally the whole plane
 * sequence is scanned for large orientation jumps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;

using cyrolor.AllConfig;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.Params;
using cyrolor.ToolDataModels;
using cyrolor.ToolPathGenerator;
using cyrolor.Types;

namespace cyrolor.Components.Path
{
    /// <summary>
    /// Grasshopper component whose only state between solves is the cached robot system held in the
    /// two fields below; every other value is rebuilt on each call to SolveInstance.
    /// </summary>
    public class PlaneListComponent : GH_Component
    {
        /// <summary>
        /// Robot system reused across solves so it is not reloaded each time; null when no load has
        /// happened yet or the last load failed, and then no PTP interpolation runs.
        /// </summary>
        private Robots.RobotSystem _cachedRobot = null;
        /// <summary>
        /// Name the cached robot was loaded under; a different input name forces a reload, and this
        /// is reset to empty with the robot after a failed load, so the same name is tried again on
        /// the next solve.
        /// </summary>
        private string _cachedRobotName = string.Empty;

        public PlaneListComponent()
          : base("Create KUKA Plane List", "KPL", "Create KUKA tool paths and plane list from given brep features", "TalvidorRobot", "03 Path")
        {
        }

        /// <summary>
        /// Registration order fixes the input indices 0 to 8: the Optional flags below and the
        /// GetData calls for RobotName, TransitionSteps and RobotBase address inputs by index, so
        /// inserting or reordering an input shifts all of them.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Each branch of this tree is one workpiece; SolveInstance pairs branches with
            // OriginalBrep entries by their position in the tree's path list, not by the path
            // numbers.
            pManager.AddParameter(new Param_Feature(), "Features", "Fs", "Features per Brep (tree: branch {i} = Brep[i])\n角材の特徴", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ToolDefinition(), "Tools", "T", "List of Tools\nツール", GH_ParamAccess.list);
            pManager.AddBrepParameter("OriginalBrep", "OB", "Original Brep(s) — one per Brep branch\n加工前の角材", GH_ParamAccess.list);
            pManager.AddPointParameter("RobotHome", "RH", "Robot's Home Position", GH_ParamAccess.item);
            pManager.AddParameter(new Param_Config(), "Path Config", "PC", "Path Config", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ToolPathPlane(), "ToolChangePaths", "TCP", "Tool Change Path as List", GH_ParamAccess.list);
            pManager.AddTextParameter("RobotName", "RN", "Robot system name for PTP transition interpolation (e.g. RWTH-KR210-R3100-ultra). Leave empty to skip PTP interpolation and use raw waypoints.", GH_ParamAccess.item, "RWTH-KR210-R3100-ultra");
            pManager.AddIntegerParameter("TransitionSteps", "TS", "Number of interpolation frames per PTP transition segment.", GH_ParamAccess.item, 10);
            pManager.AddPlaneParameter("RobotBase", "RB", "Robot base plane in world space. Must match the robot's actual placement so that transition planes are expressed in robot-local coordinates for the IK solver.", GH_ParamAccess.item, Plane.WorldXY);
            pManager[1].Optional = true;
            pManager[4].Optional = true; // Path Config is optional
            pManager[5].Optional = true; // ToolChangePaths is optional
            pManager[6].Optional = true; // RobotName is optional
            pManager[7].Optional = true; // TransitionSteps is optional
            pManager[8].Optional = true; // RobotBase is optional
        }

        /// <summary>
        /// Output indices 0 to 4 are written by index at the end of SolveInstance; the four tree
        /// outputs share paths {brep branch, feature slot}.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Logs during plane extraction", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ToolPathPlane(), "ToolPathPlanes", "TPP", "Tool Path Planes", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("PlaneList", "PL", "Plane Lists", GH_ParamAccess.tree);
            pManager.AddCurveParameter("ToolPathCurves", "TPC", "All Tool Path Curves for plane cretion", GH_ParamAccess.tree);
            pManager.AddTextParameter("ToolIDs", "TID", "All Tools ID Used", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license check runs before any input is read; when it fails no output is set.
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            // ── REQUIRED ──────────────────────────────────────────────────────────
            GH_Structure<GH_Feature> featureTree;
            // A missing or empty feature tree stops the solve with a warning and leaves every
            // output unset.
            if (!DA.GetDataTree("Features", out featureTree) || featureTree == null || featureTree.PathCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }

            List<ToolDefinition> tools = new List<ToolDefinition>();
            // Unlike the other required inputs, missing tools only warn: the solve goes on and
            // every MatchTool call and generator receives an empty list.
            if (!DA.GetDataList("Tools", tools) || tools == null || tools.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools provided");
            }

            // Brep list is aligned 1:1 with the Brep branch paths of the Features tree.
            var originalBreps = new List<Brep>();
            // Breps are looked up by branch position later, so at least one is needed; with none
            // the solve stops here.
            if (!DA.GetDataList("OriginalBrep", originalBreps) || originalBreps.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Original Brep provided");
                return;
            }

            Point3d robotHomePoint = Point3d.Unset;
            // Point3d.Unset serves as the not-provided marker, so an unset point arriving through
            // the wire is rejected just like a missing one.
            if (!DA.GetData("RobotHome", ref robotHomePoint) || robotHomePoint == Point3d.Unset)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Robot Home Point provided");
                return;
            }

            bool addToolChangePath = false;
            var toolChangePathModel = new List<ToolPathPlaneModel>();
            // addToolChangePath is true only when GetDataList reports success; tool-change planes
            // are further only attempted when the list also holds models, which each feature case
            // checks.
            if (DA.GetDataList("ToolChangePaths", toolChangePathModel))
            {
                addToolChangePath = true;
            }

            // ── OPTIONAL ──────────────────────────────────────────────────────────
            PathConfig pathConfig = null;
            // GetData leaves pathConfig null when the optional input is empty, so a default
            // PathConfig then supplies HomePositionOffset and the generators' config.
            DA.GetData("Path Config", ref pathConfig);
            if (pathConfig == null)
            {
                pathConfig = new PathConfig();
            }

            // ── PTP transition interpolation inputs ───────────────────────────────
            string robotSystemName = "RWTH-KR210-R3100-ultra";
            int    transitionSteps = 10;
            Plane  robotBase       = Plane.WorldXY;

            // These three inputs are read by index 6, 7 and 8; when an input has no data the local
            // defaults above stay. An empty RobotName turns interpolation off further down.
            DA.GetData(6, ref robotSystemName);
            DA.GetData(7, ref transitionSteps);
            DA.GetData(8, ref robotBase);

            // Clamps the step count so a zero or negative input, e.g. 0 or -5, becomes 1 before it
            // reaches the PTP simulator.
            transitionSteps = Math.Max(1, transitionSteps);

            // Load and cache the robot system (reloads only when the name changes).
            if (!string.IsNullOrEmpty(robotSystemName) &&
                (_cachedRobot == null || _cachedRobotName != robotSystemName))
            {
                // The robot is loaded at the world XY base; the RobotBase input is applied later
                // by moving transition planes into its local frame inside
                // InterpolatePTPTransition.
                try
                {
                    _cachedRobot     = Robots.FileIO.LoadRobotSystem(robotSystemName, Plane.WorldXY, false, null);
                    _cachedRobotName = robotSystemName;
                }
                catch
                {
                    // Any exception from loading clears both cache fields, so the robot stays
                    // unused for this solve and loading is tried again on the next one.
                    _cachedRobot     = null;
                    _cachedRobotName = string.Empty;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Could not load robot '" + robotSystemName + "' — transition planes will not be PTP-interpolated.");
                }
            }
            // ─────────────────────────────────────────────────────────────────────

            List<IConfigBase> allConfigs = new List<IConfigBase>
            {
                pathConfig
            };

            // Offset of each feature's home plane from its face, passed to the home-position
            // search for every feature.
            double faceOffset = pathConfig.HomePositionOffset;
            // The robot home plane starts at the home point with a world Z normal and is then
            // reoriented by OrientHomePlane; its origin is the reference for the distance sort,
            // and the plane anchors approach, return and tool-change moves.
            Plane robotHomePosition = new Plane(robotHomePoint, Vector3d.ZAxis);
            robotHomePosition = ToolPathUtility.OrientHomePlane(robotHomePosition);

            // tools is always a list here because it was created before GetDataList, so validTools
            // is either the input list or an empty one.
            List<ToolDefinition> validTools =
                tools.Count > 0 ? tools : new List<ToolDefinition>();

            // Output accumulators — the first path index is the Brep branch,
            // the second is the feature within it.
            DataTree<Plane> planeListTree = new DataTree<Plane>();
            DataTree<Curve> toolPathCurveTree = new DataTree<Curve>();
            DataTree<ToolPathPlaneModel> toolPathPlaneListTree = new DataTree<ToolPathPlaneModel>();
            // Holds one tool ID per feature slot that produced planes, plus "NONE (Move)" for each
            // branch's return slot.
            DataTree<string> toolIdTree = new DataTree<string>();

            // Collects generator warnings and per-feature trace lines for all branches; it goes to
            // output 0 as one flat list.
            List<string> logList = new List<string>();

            var branchPaths = featureTree.Paths;
            // bp is the position of the path in featureTree.Paths; it becomes the first index of
            // every output path and picks the OriginalBrep entry.
            for (int bp = 0; bp < branchPaths.Count; bp++)
            {
                var branch = featureTree.get_Branch(branchPaths[bp]);
                // Empty branches are skipped without a return move, so their bp value does not
                // appear in the outputs.
                if (branch == null || branch.Count == 0) continue;

                // Unwrap GH_Feature wrappers for this Brep's branch
                List<IFeatureBase> features = new List<IFeatureBase>();
                foreach (var item in branch)
                {
                    // Wrappers with a null Value are dropped, and a branch left with no features
                    // is skipped like an empty one.
                    if (item is GH_Feature ghFeature && ghFeature.Value != null)
                        features.Add(ghFeature.Value);
                }
                if (features.Count == 0) continue;

                // With fewer Breps than branches the last Brep serves every remaining branch: with
                // three branches and one Brep, bp 0, 1 and 2 all use originalBreps[0]. Breps
                // beyond the branch count are never read.
                Brep originalBrep = originalBreps[System.Math.Min(bp, originalBreps.Count - 1)];
                // A null Brep skips the whole branch, features included, with no log entry.
                if (originalBrep == null) continue;

                // Filter face contour features
                List<FaceContourFeature> faceContourFeatures = features.OfType<FaceContourFeature>().ToList();
                // Features are split by runtime type; a feature of any other type lands in none of
                // these five lists and gets no tool path.
                List<PocketFeature> pocketFeatures = features.OfType<PocketFeature>().ToList();
                List<HoleFeature> holeFeatures = features.OfType<HoleFeature>().ToList();
                List<BossFeature> bossFeatures = features.OfType<BossFeature>().ToList();
                List<StepFeature> stepFeatures = features.OfType<StepFeature>().ToList();

                // Filter faces pointing downwards
                faceContourFeatures.RemoveAll(f =>
                {
                    // The normal is taken at the middle of the parameter domain of the first face
                    // of the contour's base Brep.
                    var face = f.BaseFace.Faces[0];
                    Vector3d faceNormal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                    faceNormal.Unitize();
                    // -0.866 is about cos 150°, so a contour whose normal lies within roughly 30°
                    // of straight down is removed; a vertical face (dot 0) or one tilted 45°
                    // downward (dot about -0.707) stays. Removed contours also drop out of the
                    // face map, the sort and face routing.
                    return faceNormal * Vector3d.ZAxis < -0.866;
                });

                // Mapping of face contour features by face index (only for valid faces)
                Dictionary<int, FaceContourFeature> validContourFaceMap = faceContourFeatures.ToDictionary(f => f.BaseFaceIndex, f => f);

                // Create list of features with their tool information and sort by tool priority and distance
                var allFeaturesWithTools =
                    new List<(IFeatureBase feature, ToolType toolType, Point3d position)>();

                // Add face contour features
                foreach (var f in faceContourFeatures)
                {
                    // Each entry holds the feature, the tool type its generator's MatchTool picks
                    // from validTools, and a center point for the distance sort. The face map only
                    // knows contours that survived the downward filter, so holes and pockets whose
                    // parent face was removed fall back as GetFeatureCenter describes.
                    allFeaturesWithTools.Add((f, ContourToolPathGenerator.MatchTool(f, validTools), GetFeatureCenter(f, validContourFaceMap)));
                }

                // Add pocket features
                foreach (var f in pocketFeatures)
                {
                    allFeaturesWithTools.Add((f, PocketToolPathGenerator.MatchTool(f, validTools), GetFeatureCenter(f, validContourFaceMap)));
                }

                // Add hole features
                foreach (var f in holeFeatures)
                {
                    allFeaturesWithTools.Add((f, HoleToolPathGenerator.MatchTool(f, validTools), GetFeatureCenter(f, validContourFaceMap)));
                }

                // Add boss features
                foreach (var f in bossFeatures)
                {
                    allFeaturesWithTools.Add((f, BossToolPathGenerator.MatchTool(f, validTools), GetFeatureCenter(f, validContourFaceMap)));
                }

                // Add step features
                foreach (var f in stepFeatures)
                {
                    allFeaturesWithTools.Add((f, StepToolPathGenerator.MatchTool(f, validTools), GetFeatureCenter(f, validContourFaceMap)));
                }

                // Sort features by tool type order and distance to robot home
                allFeaturesWithTools = allFeaturesWithTools
                    .OrderBy(x => GetToolPriority(x.toolType))
                    .ThenBy(x => x.position.DistanceTo(robotHomePosition.Origin))
                    .ThenBy(x => GetFeatureTypePriority(x.feature.FeatureType))
                    .ToList();

                // Face indices processed so far in this Brep; each generator receives the list and
                // its processed faces are appended afterwards, so later features in sort order see
                // the faces of all earlier ones, whether or not those produced planes.
                List<int> currentProcessedFaces = new List<int>();

                // Per-path index for the second tree level (features within this Brep)
                int pathIndex = 0;

                // Home plane of the last feature that produced planes; it stays the robot home
                // until one does, and it is where the next transition and the final return start.
                Plane currentHomePosition = robotHomePosition;
                // Starts as "none", so the first feature with planes counts as a tool change
                // unless its tool ID equals "none" ignoring case; e.g. a first feature using tool
                // "T3" gets T3's change path if TCP holds one.
                string lastToolIDUsed = "none";
                string toolIDUsed = "none";
                // True until some feature adds planes; a feature that produces none leaves it set,
                // so the next feature again approaches from robot home.
                bool firstFeature = true;

                // Iterate through sorted features with their assigned tools
                for (int i = 0; i < allFeaturesWithTools.Count; i++)
                {
                    var (feature, toolType, position) = allFeaturesWithTools[i];

                    // Home plane found from the feature's face and the original Brep, then
                    // reoriented like the robot home; a feature with no usable face gets the world
                    // XY plane, reoriented.
                    Plane homeForThisFeature = GetHomePositionForFeature(feature, originalBrep, faceOffset, validContourFaceMap);
                    homeForThisFeature = ToolPathUtility.OrientHomePlane(homeForThisFeature);

                    logList.Add($"i: {i} out of toal: {allFeaturesWithTools.Count()}");
                    logList.Add($"i: {i} Home Position Final is : {homeForThisFeature.Origin.ToString()}");

                    // Both lists stay empty when this is not the first feature and the branch has
                    // no face-contour features, so such features get no transition planes at all.
                    List<Plane> transitionMovements = new List<Plane>();
                    var transitionMovementToolPath = new List<ToolPathPlaneModel>();
                    // Until a feature has produced planes, each feature gets an approach move from
                    // robot home, so the first one that produces them starts with it.
                    if (firstFeature)
                    {
                        logList.Add("Case0: first feature, approach from robotHome");
                        // A single waypoint from GetApproachPlane between robot home and this
                        // feature's home, marked PTP.
                        transitionMovements = new List<Plane> {
                                        MovePathUtility.GetApproachPlane(robotHomePosition,homeForThisFeature)};

                        foreach (var p in transitionMovements)
                        {
                            transitionMovementToolPath.Add(new ToolPathPlaneModel(p, ToolPathType.PTP, "PTP"));
                        }
                    }
                    else if (faceContourFeatures.Count > 0 && !firstFeature)
                    {
                        logList.Add("Case1: face-contour routing");
                        // The index of this feature in the contour list, the face the routing
                        // leaves out of its detours; -1 for other features, which try every face.
                        int idx = faceContourFeatures.IndexOf(feature as FaceContourFeature);
                        // Waypoints from the previous output feature's home to this one, routed
                        // using the Brep and the kept contour features.
                        transitionMovements = MovePathUtility.FaceHomeToFaceHomeMovement(currentHomePosition, homeForThisFeature, idx, originalBrep, faceContourFeatures);
                        // The matching models come from a separate call with the same arguments;
                        // they are kept only when interpolation below does not replace them.
                        transitionMovementToolPath = MovePathUtility.FaceHomeToFaceHomeMovementModels(currentHomePosition, homeForThisFeature, idx, originalBrep, faceContourFeatures);
                    }

                    // With a robot loaded, the move from the previous home through the waypoints to
                    // this feature's home is PTP-interpolated; without one the raw waypoints stay.
                    if (_cachedRobot != null && !string.IsNullOrEmpty(robotSystemName) && transitionMovements.Count > 0)
                    {
                        // Interpolation needs a loaded robot, a non-empty name and at least one
                        // waypoint; the name check keeps a robot cached under an earlier name
                        // unused once the input is cleared.
                        try
                        {
                            // While firstFeature is true currentHomePosition still equals
                            // robotHomePosition, so the i == 0 test and its fallback pick the same
                            // start in that case. The result holds only intermediate planes, not
                            // the start and end homes.
                            transitionMovements = InterpolatePTPTransition(i == 0 ? robotHomePosition : currentHomePosition, transitionMovements, homeForThisFeature, _cachedRobot, robotBase, transitionSteps);
                            // Replaces any models from face routing with one PTP model per
                            // interpolated plane, keeping the plane and model lists the same
                            // length.
                            transitionMovementToolPath = transitionMovements.Select(p => new ToolPathPlaneModel(p, ToolPathType.PTP, "PTP")).ToList();
                        }
                        // A feature still waiting for planes may be out of the robot's reach and make
                        // none, so its approach stays the raw waypoint instead of stopping the solve.
                        catch (InvalidOperationException e) when (firstFeature)
                        {
                            // Only an InvalidOperationException during the approach is absorbed,
                            // leaving the raw waypoint; any other exception, or one on a later
                            // transition, propagates out of SolveInstance and ends the solve.
                            logList.Add($"i: {i} approach not interpolated: {e.Message}");
                        }
                    }

                    logList.Add($"TransitionWaypointsCount: {transitionMovements.Count()}");

                    // Set only when the generator returned planes; it decides whether the tool ID
                    // is recorded and the current home moves to this feature.
                    bool addedOutput = false;
                    // Slot paths are {bp, pathIndex}, and the index advances for every sorted
                    // feature, so a feature without planes leaves a gap in the output paths.
                    GH_Path currentPath = new GH_Path(bp, pathIndex++);
                    // Each case follows the same order: build the generator, log its warnings,
                    // raise its errors as component errors, and on non-empty planes write
                    // tool-change planes, transitions, feature planes, curves and models to this
                    // slot.
                    switch (feature)
                    {
                        case FaceContourFeature f:
                            logList.Add(i.ToString() + " :Face Contour");
                            // The contour generator also gets the original Brep; it sees every
                            // face processed by earlier features of this Brep.
                            var faceContourGen = new ContourToolPathGenerator(f, validTools, currentProcessedFaces, homeForThisFeature, originalBrep);
                            // allConfigs holds only the path config.
                            faceContourGen.allConfigs = allConfigs;
                            faceContourGen.GenerateToolPath();

                            // Warnings go only to the Logs output; errors become component error
                            // messages but do not stop later features.
                            logList.AddRange(faceContourGen.warningMessages);
                            foreach (string error in faceContourGen.errorMessages)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                            }

                            // A generator that made no planes contributes nothing to the trees,
                            // and this feature's transition planes are dropped with it.
                            if (faceContourGen.planeList.Count > 0)
                            {
                                addedOutput = true;
                                toolIDUsed = faceContourGen.toolIDUsed;

                                if (toolChangePathModel.Count > 0)
                                {
                                    // Tool-change planes go first in the slot, ahead of the
                                    // transition, so the change route from robot home precedes the
                                    // move toward this feature.
                                    AddToolChangePlanesIfNeeded(toolIDUsed, lastToolIDUsed, addToolChangePath, toolChangePathModel, robotHomePosition, currentPath, planeListTree, toolPathPlaneListTree);
                                }
                                // The plane tree and the model tree receive the same parts in the
                                // same order, tool change, transition, then feature output; the
                                // curve tree only gets the feature's curves.
                                planeListTree.AddRange(transitionMovements, currentPath);
                                toolPathPlaneListTree.AddRange(transitionMovementToolPath, currentPath);
                                planeListTree.AddRange(faceContourGen.planeList, currentPath);
                                toolPathCurveTree.AddRange(faceContourGen.toolPathCurve, currentPath);
                                // WithFirstAsPTP switches the generator's own first model to PTP
                                // in place before the list is added.
                                toolPathPlaneListTree.AddRange(WithFirstAsPTP(faceContourGen.toolPathPlaneModels), currentPath);

                                // Once we've added an actual feature (not transition), mark firstFeature as false
                                firstFeature = false;
                            }
                            // Faces are recorded even when no planes came out, so later generators
                            // still treat them as processed.
                            currentProcessedFaces.AddRange(faceContourGen.currentProcessedFaces);

                            break;

                        case PocketFeature f:
                            // Pocket and hole generators are built without the original Brep,
                            // unlike the other three.
                            logList.Add(i.ToString() + " :Pocket");
                            var pocketGen = new PocketToolPathGenerator(f, validTools, currentProcessedFaces, homeForThisFeature);
                            pocketGen.allConfigs = allConfigs;
                            pocketGen.GenerateToolPath();

                            logList.AddRange(pocketGen.warningMessages);
                            foreach (string error in pocketGen.errorMessages)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                            }

                            if (pocketGen.planeList.Count > 0)
                            {
                                addedOutput = true;
                                toolIDUsed = pocketGen.toolIDUsed;

                                if (toolChangePathModel.Count > 0)
                                {
                                    AddToolChangePlanesIfNeeded(toolIDUsed, lastToolIDUsed, addToolChangePath, toolChangePathModel, robotHomePosition, currentPath, planeListTree, toolPathPlaneListTree);
                                }

                                planeListTree.AddRange(transitionMovements, currentPath);
                                // Pocket slots also log how many transition planes and models were
                                // written.
                                logList.Add($"Transition Planes added to pocket: {transitionMovements.Count()}");
                                logList.Add($"Transition Models added to pocket: {transitionMovementToolPath.Count()}");
                                toolPathPlaneListTree.AddRange(transitionMovementToolPath, currentPath);
                                planeListTree.AddRange(pocketGen.planeList, currentPath);
                                toolPathCurveTree.AddRange(pocketGen.toolPathCurve, currentPath);
                                toolPathPlaneListTree.AddRange(WithFirstAsPTP(pocketGen.toolPathPlaneModels), currentPath);

                                firstFeature = false;
                            }
                            currentProcessedFaces.AddRange(pocketGen.currentProcessedFaces);
                            break;

                        case HoleFeature f:
                            logList.Add(i.ToString() + " :Hole");
                            // Same sequence as the contour case, with the hole generator.
                            var holeGen = new HoleToolPathGenerator(f, validTools, currentProcessedFaces, homeForThisFeature);
                            holeGen.allConfigs = allConfigs;
                            holeGen.GenerateToolPath();

                            logList.AddRange(holeGen.warningMessages);
                            foreach (string error in holeGen.errorMessages)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                            }

                            if (holeGen.planeList.Count > 0)
                            {
                                addedOutput = true;
                                toolIDUsed = holeGen.toolIDUsed;

                                if (toolChangePathModel.Count > 0)
                                {
                                    AddToolChangePlanesIfNeeded(toolIDUsed, lastToolIDUsed, addToolChangePath, toolChangePathModel, robotHomePosition, currentPath, planeListTree, toolPathPlaneListTree);
                                }
                                planeListTree.AddRange(transitionMovements, currentPath);
                                toolPathPlaneListTree.AddRange(transitionMovementToolPath, currentPath);
                                planeListTree.AddRange(holeGen.planeList, currentPath);
                                toolPathCurveTree.AddRange(holeGen.toolPathCurve, currentPath);
                                toolPathPlaneListTree.AddRange(WithFirstAsPTP(holeGen.toolPathPlaneModels), currentPath);

                                // Once we've added an actual feature (not transition), mark firstFeature as false
                                firstFeature = false;
                            }
                            currentProcessedFaces.AddRange(holeGen.currentProcessedFaces);
                            break;

                        case BossFeature f:
                            logList.Add(i.ToString() + " :Boss");
                            // Boss and step generators take the original Brep, like the contour
                            // generator.
                            var bossGen = new BossToolPathGenerator(f, validTools, currentProcessedFaces, homeForThisFeature, originalBrep);
                            bossGen.allConfigs = allConfigs;
                            bossGen.GenerateToolPath();

                            logList.AddRange(bossGen.warningMessages);
                            foreach (string error in bossGen.errorMessages)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                            }

                            if (bossGen.planeList.Count > 0)
                            {
                                addedOutput = true;
                                toolIDUsed = bossGen.toolIDUsed;

                                if (toolChangePathModel.Count > 0)
                                {
                                    AddToolChangePlanesIfNeeded(toolIDUsed, lastToolIDUsed, addToolChangePath, toolChangePathModel, robotHomePosition, currentPath, planeListTree, toolPathPlaneListTree);
                                }
                                planeListTree.AddRange(transitionMovements, currentPath);
                                toolPathPlaneListTree.AddRange(transitionMovementToolPath, currentPath);
                                planeListTree.AddRange(bossGen.planeList, currentPath);
                                toolPathCurveTree.AddRange(bossGen.toolPathCurve, currentPath);
                                toolPathPlaneListTree.AddRange(WithFirstAsPTP(bossGen.toolPathPlaneModels), currentPath);

                                // Once we've added an actual feature (not transition), mark firstFeature as false
                                firstFeature = false;
                            }
                            currentProcessedFaces.AddRange(bossGen.currentProcessedFaces);
                            break;

                        case StepFeature f:
                            logList.Add(i.ToString() + " :Step");
                            var stepGen = new StepToolPathGenerator(f, validTools, currentProcessedFaces, homeForThisFeature, originalBrep);
                            stepGen.allConfigs = allConfigs;
                            stepGen.GenerateToolPath();

                            logList.AddRange(stepGen.warningMessages);
                            foreach (string error in stepGen.errorMessages)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                            }

                            if (stepGen.planeList.Count > 0)
                            {
                                addedOutput = true;
                                toolIDUsed = stepGen.toolIDUsed;

                                if (toolChangePathModel.Count > 0)
                                {
                                    AddToolChangePlanesIfNeeded(toolIDUsed, lastToolIDUsed, addToolChangePath, toolChangePathModel, robotHomePosition, currentPath, planeListTree, toolPathPlaneListTree);
                                }
                                planeListTree.AddRange(transitionMovements, currentPath);
                                toolPathPlaneListTree.AddRange(transitionMovementToolPath, currentPath);
                                planeListTree.AddRange(stepGen.planeList, currentPath);
                                toolPathCurveTree.AddRange(stepGen.toolPathCurve, currentPath);
                                toolPathPlaneListTree.AddRange(WithFirstAsPTP(stepGen.toolPathPlaneModels), currentPath);

                                // Once we've added an actual feature (not transition), mark firstFeature as false
                                firstFeature = false;
                            }
                            currentProcessedFaces.AddRange(stepGen.currentProcessedFaces);
                            break;
                    }

                    // Logging - whether this feature produced output
                    logList.Add("HasOutput: " + addedOutput);
                    logList.Add("--------------");



                    if (addedOutput)
                    {
                        // Only a feature with planes records its tool ID, becomes the reference
                        // for the next tool-change test and moves the current home, which is where
                        // the next transition and the final return start.
                        toolIdTree.Add(toolIDUsed, currentPath);
                        lastToolIDUsed = toolIDUsed;
                        currentHomePosition = homeForThisFeature;
                    }
                }

                // Return movement back to robot home at the end of this Brep's branch.
                GH_Path finalPath = new GH_Path(bp, pathIndex++);
                // The return slot takes the path index after the last sorted feature. It holds one
                // plane from GetApproachPlane between robot home and the last output home; if no
                // feature produced planes, both arguments are the robot home.
                Plane returnPlane = MovePathUtility.GetApproachPlane(robotHomePosition, currentHomePosition);
                planeListTree.Add(returnPlane, finalPath);
                // The return plane is typed Move rather than PTP, with tool ID "none".
                toolPathPlaneListTree.Add(new ToolPathPlaneModel(returnPlane, ToolPathType.Move, "none"), finalPath);
                toolIdTree.Add("NONE (Move)", finalPath);
            }

            // The check runs once over all branches together, after every branch is filled.
            CheckPlaneTransitions(planeListTree, this);

            // Outputs are written by index in registration order: Logs, ToolPathPlanes, PlaneList,
            // ToolPathCurves, ToolIDs.
            DA.SetDataList(0, logList);
            DA.SetDataTree(1, toolPathPlaneListTree);
            DA.SetDataTree(2, planeListTree);
            DA.SetDataTree(3, toolPathCurveTree);
            DA.SetDataTree(4, toolIdTree);
        }

        /// <summary>
        /// Inserts intermediate planes between startPlane and endPlane using PTP joint
        /// interpolation with the given robot.
        /// Returns only the intermediate planes — callers concatenate their own bookend planes.
        /// </summary>
        private static List<Plane> InterpolatePTPTransition(
            Plane startPlane,
            List<Plane> waypoints,
            Plane endPlane,
            Robots.RobotSystem robot,
            Plane robotBase,
            int steps)
        {
            // The robot was loaded at world XY, so planes are mapped from the robot base frame
            // into world XY before simulation and back afterwards; e.g. with the base moved 2000
            // along world X, a target at world x 2500 is simulated at local x 500.
            Transform toLocal = Transform.PlaneToPlane(robotBase, Plane.WorldXY);
            Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, robotBase);

            // The local helpers transform a copy; Plane is a struct, so the caller's planes are
            // not changed.
            Plane ToLocal(Plane p) { Plane lp = p; lp.Transform(toLocal); return lp; }
            Plane ToWorld(Plane p) { Plane wp = p; wp.Transform(toWorld); return wp; }

            // The segment list is start, the waypoints, then end, so n waypoints give n + 1
            // simulated segments.
            var seg = new List<Plane>(waypoints.Count + 2);
            seg.Add(startPlane);
            seg.AddRange(waypoints);
            seg.Add(endPlane);

            var intermediate = new List<Plane>();
            for (int i = 0; i < seg.Count - 1; i++)
            {
                // Each consecutive pair is simulated separately in robot-local space with the same
                // step count; only the path part of the result is used.
                var (path, _) = RobotsUtility.RobotsPTPSimulator.Simulate(
                    ToLocal(seg[i]), ToLocal(seg[i + 1]), robot, steps);
                // Every segment after the first skips its frame 0, the plane the previous segment
                // ended on, so the joins between segments are not duplicated.
                for (int j = (i == 0 ? 0 : 1); j < path.Count; j++)
                {
                    var frames = path[j];
                    // From each path entry only its last plane is kept and brought back to world
                    // space.
                    intermediate.Add(ToWorld(frames[frames.Length - 1]));
                }
            }

            // The first and last collected planes are dropped; e.g. two segments of 11 path
            // entries give 11 + 10 = 21 planes, and 19 are returned.
            if (intermediate.Count >= 2)
            {
                intermediate.RemoveAt(intermediate.Count - 1);
                intermediate.RemoveAt(0);
            }
            else
            {
                // With fewer than two planes nothing would remain once the ends are removed, so an
                // empty list is returned and the caller writes no transition planes.
                intermediate.Clear();
            }

            return intermediate;
        }

        // Marks the first model of a generated tool path as a PTP move
        private static List<ToolPathPlaneModel> WithFirstAsPTP(List<ToolPathPlaneModel> models)
        {
            // The list is modified and returned as is; an empty list passes through unchanged.
            if (models.Count > 0)
            {
                models[0].ToolPathType = ToolPathType.PTP;
            }
            return models;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The icon comes from an embedded resource; when it is missing the getter returns
                // null and no bitmap is built.
                var stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.CreateKukaPlaneList.png");
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// The GUID identifies the component in saved definitions, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d888370d-ed1b-4bee-959a-9437afa1558c");

        /// <summary>
        /// Writes a tool change into the current feature slot, ahead of its transition planes. It
        /// does nothing when the flag is off, the previous ID is null, the tool ID matches the
        /// previous one ignoring case, or no change path has a matching ToolID.
        /// </summary>
        private static void AddToolChangePlanesIfNeeded(
            string toolIDUsed,
            string lastToolIDUsed,
            bool addToolChangePath,
            List<ToolPathPlaneModel> toolChangePathModel,
            Plane robotHomePosition,
            GH_Path featurePath,
            DataTree<Plane> planeListTree,
            DataTree<ToolPathPlaneModel> toolPathPlaneListTree)
        {
            if (!addToolChangePath) return;
            if (lastToolIDUsed == null) return;
            // E.g. "t3" after "T3" counts as no change, so no planes are added.
            if (string.Equals(toolIDUsed, lastToolIDUsed, StringComparison.OrdinalIgnoreCase)) return;

            // Find returns the first model whose ToolID matches, so duplicates later in the TCP
            // list are never used.
            var changePath = toolChangePathModel.Find(
                m => string.Equals(m.ToolID, toolIDUsed, StringComparison.OrdinalIgnoreCase));
            if (changePath == null) return;

            // Each model and its plane go into both trees in the same order, keeping the two trees
            // aligned within the slot.
            foreach (var p in BuildToolChangePlanes(robotHomePosition, changePath))
            {
                toolPathPlaneListTree.Add(p, featurePath);
                planeListTree.Add(p.ToolPathPlane, featurePath);
            }
        }

        // Spherical linear interpolation between two unit vectors
        private static Vector3d SlerpVec(Vector3d v0, Vector3d v1, double t)
        {
            // The dot product is clamped to [-1, 1] so rounding on unit vectors cannot push Acos
            // out of its domain and yield NaN.
            double dot = Math.Max(-1.0, Math.Min(1.0, v0 * v1));
            // omega is the fraction t of the full angle between the vectors; the inputs are
            // treated as unit length.
            double omega = Math.Acos(dot) * t;
            // rel is the part of v1 orthogonal to v0; once unitized, v0 and rel span the plane of
            // rotation.
            Vector3d rel = v1 - v0 * dot;
            // Unitize fails on a zero vector, which occurs for parallel and opposite vectors
            // alike, so both cases return v0 unchanged.
            if (!rel.Unitize()) return v0; // vectors already parallel
            // E.g. v0 = X, v1 = Y, t = 0.5: dot 0, omega = π/4, rel = Y, giving (0.707, 0.707, 0).
            return v0 * Math.Cos(omega) + rel * Math.Sin(omega);
        }

        // Builds a plane whose X and Z are SLERP-interpolated between two planes,
        // with Y derived as Z × X to guarantee a right-handed frame.
        private static Plane SlerpPlane(Plane from, Plane to, double t, Point3d origin)
        {
            // Z and X are blended independently, so they need not be perpendicular afterwards.
            Vector3d z = SlerpVec(from.ZAxis, to.ZAxis, t);
            Vector3d x = SlerpVec(from.XAxis, to.XAxis, t);
            z.Unitize();
            // Y from Z × X is perpendicular to both blended axes.
            Vector3d y = Vector3d.CrossProduct(z, x);
            if (!y.Unitize()) y = from.YAxis;          // degenerate: Z is parallel to X
            x = Vector3d.CrossProduct(y, z);           // re-orthogonalize X
            x.Unitize();
            // The Plane constructor takes origin, X and Y and derives the normal as X × Y, which
            // equals the blended Z once X has been re-orthogonalized.
            return new Plane(origin, x, y);
        }

        /// <summary>
        /// Builds an out-and-back change route of 11 models, all typed ToolChange with the change
        /// path's tool ID: home, three arched transitions, the projected change plane, the change
        /// plane itself, then the same planes in reverse back to home.
        /// </summary>
        private static List<ToolPathPlaneModel> BuildToolChangePlanes(Plane homePosition, ToolPathPlaneModel toolChangePath)
        {
            Plane toolChangePlane = toolChangePath.ToolPathPlane;
            string toolID = toolChangePath.ToolID;

            // The change plane's origin is projected onto the home plane, giving the point on that
            // plane closest to it.
            homePosition.ClosestParameter(toolChangePlane.Origin, out double u, out double v);
            Point3d transitionPoint = homePosition.PointAt(u, v);

            // Same orientation as the change plane but at the projected point, so the step to the
            // real change plane runs along the home plane's normal.
            Plane projectedToolChangePlane = new Plane(transitionPoint, toolChangePlane.XAxis, toolChangePlane.YAxis);

            // Curved transition — three intermediate waypoints via SLERP.
            // At each step: orientation is SLERP-blended at t = 0.25, 0.5, 0.75,
            // origin lifts along a sine arch by up to 15% of path length.
            Point3d homeOrigin      = homePosition.Origin;
            // direct lies within the home plane, from the home origin to the projected point.
            Vector3d direct         = transitionPoint - homeOrigin;
            // The arch bulges along world Y regardless of how the home plane is oriented.
            Vector3d arcUp          = Vector3d.YAxis;
            // E.g. a direct leg of length 1000 gives an amplitude of 150.
            double  arcAmplitude    = direct.Length * 0.15;

            // The sine of π·t lifts the arch most at the middle: with amplitude 150 the three
            // offsets are about 106.1, 150 and 106.1.
            Point3d arcOrigin1 = homeOrigin + 0.25 * direct + Math.Sin(Math.PI * 0.25) * arcAmplitude * arcUp;
            Point3d arcOrigin2 = homeOrigin + 0.50  * direct + Math.Sin(Math.PI * 0.50) * arcAmplitude * arcUp;
            Point3d arcOrigin3 = homeOrigin + 0.75  * direct + Math.Sin(Math.PI * 0.75) * arcAmplitude * arcUp;

            // Orientations blend from the home plane to the projected change plane at the same t
            // values as the origins.
            var transition1 = SlerpPlane(homePosition, projectedToolChangePlane, 0.25, arcOrigin1);
            var transition2 = SlerpPlane(homePosition, projectedToolChangePlane, 0.50, arcOrigin2);
            var transition3 = SlerpPlane(homePosition, projectedToolChangePlane, 0.75, arcOrigin3);

            // The return leg repeats the outbound planes in reverse, so the route ends on the home
            // plane it started from.
            return new List<ToolPathPlaneModel>
            {
                new ToolPathPlaneModel(homePosition,               ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(transition1,                ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(transition2,                ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(transition3,                ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(projectedToolChangePlane,   ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(toolChangePlane,            ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(projectedToolChangePlane,   ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(transition3,                ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(transition2,                ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(transition1,                ToolPathType.ToolChange, toolID),
                new ToolPathPlaneModel(homePosition,               ToolPathType.ToolChange, toolID)
            };
        }

        /// <summary>
        /// Calculates a geometric center point for a feature.
        /// For Hole: uses the first valid parent face contour feature's centroid.
        /// For Pocket: uses the parent face contour's centroid, else the pocket's base face centroid.
        /// For Boss, Step and FaceContour: uses the base face's centroid.
        /// </summary>
        /// <param name="feature">The feature to get the center point for</param>
        /// <param name="validContourFaceMap">Dictionary mapping face indices to valid contour features</param>
        /// <returns>The geometric center point of the feature</returns>
        private static Point3d GetFeatureCenter(IFeatureBase feature, Dictionary<int, FaceContourFeature> validContourFaceMap)
        {
            // A hole's center is the centroid of its first parent face that is a kept contour, in
            // ParentFaceIndices order; if none match, world origin is returned.
            if (feature is HoleFeature hole)
            {
                if (hole.ParentFaceIndices?.Count > 0)
                {
                    foreach (int parentFaceIdx in hole.ParentFaceIndices)
                    {
                        if (validContourFaceMap.TryGetValue(parentFaceIdx, out FaceContourFeature parentFace) &&
                            parentFace.BaseFace != null)
                        {
                            // AreaMassProperties.Compute can return null, and then the bounding
                            // box center stands in; every branch below uses the same fallback.
                            var mp = AreaMassProperties.Compute(parentFace.BaseFace);
                            return mp != null ? mp.Centroid : parentFace.BaseFace.GetBoundingBox(false).Center;
                        }
                    }
                // A hole at world origin sorts by the distance from world origin to robot home.
                return Point3d.Origin;
                }
            }
            else if (feature is PocketFeature pocket)
            {
                // Use the parent contour's surface centroid if available
                if (pocket.ParentFaceIndex >= 0 && validContourFaceMap.TryGetValue(pocket.ParentFaceIndex, out FaceContourFeature parentFace) &&
                    parentFace.BaseFace != null)
                {
                    // The pocket's parent contour is used when its index is non-negative and it
                    // survived the downward filter.
                    var mp = AreaMassProperties.Compute(parentFace.BaseFace);
                    return mp != null ? mp.Centroid : parentFace.BaseFace.GetBoundingBox(false).Center;
                }
                // Otherwise, use the pocket's base face center
                else if (pocket.BaseFaces.Count > 0)
                {
                    // Otherwise the first of the pocket's base faces is used; a pocket with
                    // neither falls through to world origin.
                    var mp = AreaMassProperties.Compute(pocket.BaseFaces[0]);
                    return mp != null ? mp.Centroid : pocket.BaseFaces[0].GetBoundingBox(false).Center;
                }
            }
            else if (feature is BossFeature boss && boss.BaseFace != null)
            {
                var mp = AreaMassProperties.Compute(boss.BaseFace);
                return mp != null ? mp.Centroid : boss.BaseFace.GetBoundingBox(false).Center;
            }
            else if (feature is StepFeature step && step.BaseFace != null)
            {
                var mp = AreaMassProperties.Compute(step.BaseFace);
                return mp != null ? mp.Centroid : step.BaseFace.GetBoundingBox(false).Center;
            }
            else if (feature is FaceContourFeature faceContour && faceContour.BaseFace != null)
            {
                var mp = AreaMassProperties.Compute(faceContour.BaseFace);
                return mp != null ? mp.Centroid : faceContour.BaseFace.GetBoundingBox(false).Center;
            }
            
            // Any feature without a usable face, and any other feature type, ends up here.
            return Point3d.Origin;
        }
        /// <summary>
        /// Calculates the appropriate home position for a given feature based on its type.
        /// For Hole: uses the first valid parent face contour feature's base face
        /// For Pocket: uses the parent face contour's base face, else the pocket's base face
        /// For FaceContour, Boss and Step: uses the base face
        /// </summary>
        /// <param name="feature">The feature to calculate home position for</param>
        /// <param name="originalBrep">The original boundary representation containing the feature</param>
        /// <param name="faceOffset">Height offset from the face surface for home position</param>
        /// <param name="validContourFaceMap">Dictionary mapping face indices to valid contour features</param>
        /// <returns>Plane representing the home position for the feature</returns>
        private static Plane GetHomePositionForFeature(IFeatureBase feature, Brep originalBrep, double faceOffset, Dictionary<int, FaceContourFeature> validContourFaceMap)
        {
            // Stays null unless a branch below finds a face; every branch takes the first face of
            // a base Brep.
            BrepFace faceToProcess = null;

            if (feature is FaceContourFeature faceContour && faceContour.BaseFace != null)
            {
                faceToProcess = faceContour.BaseFace.Faces[0];
            }
            else if (feature is PocketFeature pocket)
            {
                // Use the parent contour's base face if available
                if (pocket.ParentFaceIndex >= 0 && validContourFaceMap.TryGetValue(pocket.ParentFaceIndex, out FaceContourFeature parentFace) &&
                    parentFace.BaseFace != null)
                {
                    faceToProcess = parentFace.BaseFace.Faces[0];
                }
                // Otherwise, use the pocket's base face
                else if (pocket.BaseFaces.Count > 0)
                {
                    faceToProcess = pocket.BaseFaces[0].Faces[0];
                }
            }
            else if (feature is HoleFeature hole)
            {
                // Holes use the first parent index present in the face map, in list order; a hole
                // without such a parent gets no face.
                if (hole.ParentFaceIndices?.Count > 0)
                {
                    foreach (int parentFaceIdx in hole.ParentFaceIndices)
                    {
                        // Each candidate index is also printed to the Rhino command line.
                        RhinoApp.WriteLine("face hole for searching home is : " + parentFaceIdx.ToString());
                        if (validContourFaceMap.TryGetValue(parentFaceIdx, out FaceContourFeature parentFace) &&
                            parentFace.BaseFace != null)
                        {
                            faceToProcess = parentFace.BaseFace.Faces[0];
                            break;
                        }
                    }
                }
            }
            else if (feature is BossFeature boss && boss.BaseFace != null)
            {
                faceToProcess = boss.BaseFace.Faces[0];
            }
            else if (feature is StepFeature step && step.BaseFace != null)
            {
                faceToProcess = step.BaseFace.Faces[0];
            }

            if (faceToProcess == null)
            {
                // Without a face the world XY plane is returned, which the caller then reorients;
                // the feature still goes on to its generator.
                return Plane.WorldXY;
            }

            // For holes the searched origin is also written to the Rhino command line.
            Plane facePlane = MovePathUtility.SearchHomePositionForFace(faceToProcess, originalBrep, faceOffset);
            if (feature is HoleFeature)
            {
                RhinoApp.WriteLine("Searched Home positions: " + facePlane.Origin.ToString());
            }
            // The home plane comes from the search helper given the face, the original Brep and
            // the offset from PathConfig.
            return MovePathUtility.SearchHomePositionForFace(faceToProcess, originalBrep, faceOffset);
        }

        /// <summary>
        /// Checks adjacent planes in the tree for large orientation changes and adds warning messages
        /// </summary>
        private static void CheckPlaneTransitions(DataTree<Plane> planeListTree, GH_Component component)
        {
            // prevPlane carries over between branches, so the first plane of a branch is compared
            // with the last plane of the previous one, such as a return plane followed by the next
            // Brep's first plane.
            Plane? prevPlane = null;
            // planeIndex counts planes across all branches in path order, so the numbers in
            // warnings are positions in that flattened sequence.
            int planeIndex = 0;

            foreach (GH_Path path in planeListTree.Paths)
            {
                foreach (Plane currentPlane in planeListTree.Branch(path))
                {
                    if (prevPlane.HasValue)
                    {
                        Plane prev = prevPlane.Value;
                        int prevIdx = planeIndex - 1;
                        int currIdx = planeIndex;

                        // Calculate X-axis rotation
                        double xDot = Vector3d.Multiply(prev.XAxis, currentPlane.XAxis);
                        // Dot products are clamped before Acos so rounding cannot produce NaN.
                        xDot = Math.Max(-1.0, Math.Min(1.0, xDot));
                        // E.g. X axes with dot -0.5 are 120° apart, over the 90° limit, so a
                        // wrist-flip warning follows.
                        double xRotation = Math.Acos(xDot) * 180.0 / Math.PI;

                        // Calculate Z-axis rotation
                        double zDot = Vector3d.Multiply(prev.ZAxis, currentPlane.ZAxis);
                        zDot = Math.Max(-1.0, Math.Min(1.0, zDot));
                        double zRotation = Math.Acos(zDot) * 180.0 / Math.PI;

                        // Check for violations (>90° rotation)
                        if (xRotation > 90.0)
                        {
                            component.AddRuntimeMessage(
                                GH_RuntimeMessageLevel.Warning,
                                $"Wrist flip: plane {prevIdx} → {currIdx} (X-axis rotates {xRotation:F1}°)");
                        }

                        // Check for violations (>60° tilt)
                        if (zRotation > 60.0)
                        {
                            // E.g. Z axes with dot 0.259 are about 75° apart, over the 60° limit.
                            // Both warnings can fire for the same pair; neither removes or changes
                            // planes.
                            component.AddRuntimeMessage(
                                GH_RuntimeMessageLevel.Warning,
                                $"Large tilt change: plane {prevIdx} → {currIdx} (Z-axis changes {zRotation:F1}°)");
                        }
                    }

                    // Every plane becomes the reference for the next, including across branch
                    // boundaries.
                    prevPlane = currentPlane;
                    planeIndex++;
                }
            }
        }

        /// <summary>
        /// Gets priority order for tool types (lower number = higher priority)
        /// </summary>
        private static int GetToolPriority(ToolType toolType)
        {
            // Saw features come first and drill features last, whatever their distance from home;
            // e.g. a far saw cut precedes a near drilled hole.
            switch (toolType)
            {
                case ToolType.Saw:
                    return 0; // Highest priority
                case ToolType.Router:
                    return 1;
                case ToolType.Ari:
                    return 2;
                case ToolType.Endmill:
                    return 3;
                case ToolType.Drill:
                    return 4; // Lowest priority
                default:
                    return 5; // Unknown tools last
            }
        }
        /// <summary>
        /// Only breaks ties between features with equal tool priority and equal distance to robot
        /// home.
        /// </summary>
        private static int GetFeatureTypePriority(FeatureType featureType)
        {
            switch (featureType)
            {
                case FeatureType.FaceContour:
                    return 0; // Highest priority
                case FeatureType.Step:
                    return 1;
                case FeatureType.Boss:
                    return 2;
                case FeatureType.Pocket:
                    return 3;
                case FeatureType.Hole:
                    return 4; // Lowest priority
                default:
                    return 5; // Unknown features last
            }
        }
    }
}
