/*
 * Turns one step feature of a solid into robot tool paths: cutting curves, linking moves and the
 * planes sampled along them. GenerateToolPath checks its inputs, sorts the tools, picks one, and
 * chooses a strategy from the feature's face count and planarity. One strategy cuts parallel line
 * passes beside a single wall. The other cuts inward offset rings of a pocket outline, repeated in
 * depth layers. Every strategy appends to the shared public lists toolPathCurve, toolPathModels,
 * planeList and toolPathPlaneModels; approach paths, plane orientation toward the home position
 * and the processed-face record are then applied in that order, and problems are reported as text
 * in warningMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using cyrolor.AllConfig;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.ToolPathGenerator
{
    /// <summary>
    /// Each instance handles one feature and never clears its lists, so calling GenerateToolPath
    /// again on the same instance appends to the existing results and adds the same tools to the
    /// classified lists a second time.
    /// </summary>
    public class StepToolPathGenerator
    {
        /// <summary>
        /// When this list is non-empty, GenerateToolPath hands it to ConfigGetter.ApplyConfigs with
        /// the names PlaneInterval and SmallestArea before any geometry is built.
        /// </summary>
        public List<IConfigBase>? allConfigs { get; set; } = new List<IConfigBase>();
        private StepFeature? stepFeature;
        private List<ToolDefinition> tools = new List<ToolDefinition>();
        private Plane homePosition = Plane.Unset;
        /// <summary>
        /// Filled by ClassifyTools; a tool of any type other than Endmill or Router goes into
        /// neither list.
        /// </summary>
        private List<ToolDefinition> endMillTools = new List<ToolDefinition>();
        private List<ToolDefinition> routerTools = new List<ToolDefinition>();

        /// <summary>
        /// The solid that BuildStepDepthLayers shoots a ray into to measure how far material rises
        /// above the base face.
        /// </summary>
        public Brep? originalBrep;

        /// <summary>
        /// The four lists below are the generator's output and are shared by every strategy and by
        /// the utility calls that add approaches and planes.
        /// </summary>
        public List<Plane> planeList = new List<Plane>();
        public List<ToolPathPlaneModel> toolPathPlaneModels = new List<ToolPathPlaneModel>();
        public List<ToolPathCurveModel> toolPathModels = new List<ToolPathCurveModel>();
        public List<Curve> toolPathCurve = new List<Curve>();
        /// <summary>
        /// Set only when a strategy gets as far as building passes; it stays empty if every branch
        /// stops early.
        /// </summary>
        public string toolIDUsed = string.Empty;

        /// <summary>
        /// Receives the base face index at the end of a run, while previouslyProcessedFaces holds
        /// the caller's list that decides whether the run happens at all.
        /// </summary>
        public List<int> currentProcessedFaces = new List<int>();
        public List<int> previouslyProcessedFaces = new List<int>();

        public List<string> errorMessages = new List<string>();
        public List<string> warningMessages = new List<string>();

        /// <summary>
        /// Spacing handed to plane generation; it can be replaced through allConfigs.
        /// </summary>
        private double PlaneInterval = DefaultPathConfig.PlaneInterval;
        /// <summary>
        /// Minimum enclosed area an offset ring must keep to be used as a path; it can be replaced
        /// through allConfigs.
        /// </summary>
        public double SmallestArea = DefaultPathConfig.SmallestArea;

        /// <summary>
        /// Serves as the minimum useful curve length, the extra clearance beyond the tool radius,
        /// the small growth applied to regions before boolean operations, and the fallback
        /// tolerance when no active document exists.
        /// </summary>
        private const double EPSILON = 0.01;
        /// <summary>
        /// Largest gap at which a base edge still counts as touching the wall, and the width of the
        /// strip along the exterior boundary in CheckCrossingExterior.
        /// </summary>
        private const double NEAR_DIST = 0.1;
        private const double NORMAL_SIMILARITY_THRESHOLD = 0.7;
        /// <summary>
        /// Fitting tolerance for offsetting the inner loops of the base face.
        /// </summary>
        private const double BUFFER_TOLERANCE = 0.001;

        /// <summary>
        /// The lists and geometry are stored as the caller's own references, so the caller's
        /// processed-face list is the same object read in GenerateToolPath.
        /// </summary>
        public StepToolPathGenerator(StepFeature _stepFeature, List<ToolDefinition> _tools,
            List<int> _processedFaces, Plane _homePosition, Brep _originalBrep)
        {
            stepFeature = _stepFeature;
            tools = _tools;
            previouslyProcessedFaces = _processedFaces;
            homePosition = _homePosition;
            originalBrep = _originalBrep;
        }

        /// <summary>
        /// Stops silently when there is no feature, no tool, the base face was already handled by
        /// the caller, or no tool is an end mill or router. Otherwise it runs one branch and then
        /// always adds approach paths, orients planes and records the face, even when the branch
        /// produced nothing.
        /// </summary>
        public void GenerateToolPath()
        {
            if (stepFeature == null || tools.Count == 0) return;
            // Skipping here keeps a face already machined by an earlier generator from being cut
            // twice.
            if (previouslyProcessedFaces.Contains(stepFeature.BaseFaceIndex)) return;

            if (allConfigs != null && allConfigs.Count > 0)
                ConfigGetter.ApplyConfigs(this, allConfigs, new List<string> { "PlaneInterval", "SmallestArea" });

            ClassifyTools();
            if (endMillTools.Count == 0 && routerTools.Count == 0) return;

            // A router is preferred; among tools of the chosen type the first in the caller's list
            // order wins.
            var toolToUse = routerTools.Count > 0 ? routerTools[0] : endMillTools[0];

            var baseFaceBrep = stepFeature.BaseFace;
            // Only the first face of each feature Brep is tested, so each Brep is treated as a
            // single face.
            bool allFacesPlanar = stepFeature.AllFaces.All(x => x.Faces[0].IsPlanar());

            // Case 1: exactly two faces, both planar, assumed to be the base and one wall.
            if (stepFeature.AllFaces.Count == 2 && allFacesPlanar)
            {
                var face0 = stepFeature.AllFaces[0].Faces[0];
                var face1 = stepFeature.AllFaces[1].Faces[0];

                // Normals are taken at the middle of each face's parameter domain, which on a
                // planar face gives the face normal. Faces meeting square have normals 90 degrees
                // apart, giving stepAngle 90 and the parallel-pass branch; normals 135 degrees
                // apart give stepAngle 45 and the other branch.
                Vector3d n0 = face0.NormalAt(face0.Domain(0).Mid, face0.Domain(1).Mid);
                Vector3d n1 = face1.NormalAt(face1.Domain(0).Mid, face1.Domain(1).Mid);
                double normalAngle = RhinoMath.ToDegrees(Vector3d.VectorAngle(n0, n1));
                double stepAngle = 180.0 - normalAngle;

                if (stepAngle >= 90.0)
                {
                    this.warningMessages.Add($"Step Case 1-1 Greater than or equal to 90 degrees: stepAngle={stepAngle} normalAngle={normalAngle}\nn0 = {n0}\nn1= {n1}");
                    Brep? sideWallBrep = stepFeature.WallFaces.Count > 0 ? stepFeature.WallFaces[0] : null;
                    GenerateParallelPassesFor90DegreeStep(baseFaceBrep, sideWallBrep, toolToUse);
                }
                else
                {
                    // In this branch only the warning is recorded, so the lists stay empty apart
                    // from what the shared steps below add.
                    this.warningMessages.Add($"Step Case 1-2 Less than 90 degrees: stepAngle={stepAngle} normalAngle={normalAngle}\nn0 = {n0}\nn1= {n1}");
                }
            }
            else if (stepFeature.AllFaces.Count >= 2 && stepFeature.BaseFace.Faces[0].IsPlanar())
            {
                this.warningMessages.Add("Case2");

                // Every wall must have a face that FaceUtility.IsDoublyCurved reports as not
                // doubly curved; an empty wall list passes this test.
                bool allWallFacesArePlanar = stepFeature.WallFaces.All(w =>
                    w != null && w.Faces.Count > 0 && !FaceUtility.IsDoublyCurved(w.Faces[0]));

                if (allWallFacesArePlanar)
                {
                    GenerateStepPocketPathForMultiPlanarFaces(baseFaceBrep, stepFeature.WallFaces, toolToUse);
                }
                else
                {
                    this.warningMessages.Add("Case2Fail");
                }
            }
            else if (stepFeature.AllFaces.Count >= 3 && allFacesPlanar)
            {
                this.warningMessages.Add("Case3");
                GenerateStepPocketPathForMultiPlanarFaces(baseFaceBrep, stepFeature.WallFaces, toolToUse);
            }

            // These three steps run after every branch, in this order: approaches are attached to
            // the finished cut, then the planes are oriented, then the face is recorded.
            AddApproachPaths();
            ToolPathUtility.OrientPlanesForRobot(this.homePosition, this.planeList, this.toolPathPlaneModels);
            MarkFacesAsProcessed();
        }

        /// <summary>
        /// Adds to the existing classified lists without clearing them first.
        /// </summary>
        private void ClassifyTools()
        {
            foreach (var tool in tools)
            {
                if (tool.Physical.Type == ToolType.Endmill)
                    endMillTools.Add(tool);
                else if (tool.Physical.Type == ToolType.Router)
                    routerTools.Add(tool);
            }
        }

        /// <summary>
        /// Reports the type GenerateToolPath would choose: Router when any router is present,
        /// otherwise Endmill, which is also the answer for a null feature or list. The feature
        /// itself is only checked for null.
        /// </summary>
        public static ToolType MatchTool(StepFeature feature, List<ToolDefinition> tools)
        {
            if (feature == null || tools == null) return ToolType.Endmill;
            bool hasRouter = tools.Any(t => t.Physical.Type == ToolType.Router);

            if (hasRouter) return ToolType.Router;
            return ToolType.Endmill;
        }

        /// <summary>
        /// Cuts straight passes parallel to the edge the base shares with the wall. The first pass
        /// lies one tool radius from that edge, and each next pass lies one step further into the
        /// face. Each pass is trimmed to the base outline, lengthened by the overrun and linked to
        /// the next by a straight move, so the passes zigzag back and forth.
        /// </summary>
        private void GenerateParallelPassesFor90DegreeStep(Brep baseFaceBrep, Brep wallFaceBrep, ToolDefinition toolToUse)
        {
            if (baseFaceBrep == null || wallFaceBrep == null) return;
            if (baseFaceBrep.Faces.Count == 0 || wallFaceBrep.Faces.Count == 0) return;

            this.toolIDUsed = toolToUse.ToolId;
            double tRadius = toolToUse.Physical.Diameter / 2.0;
            // For a diameter of 10 and StepOver 0.4, passStep is 4 and tRadius is 5, so passes lie
            // 5, 9, 13 and so on from the edge.
            double passStep = toolToUse.Physical.Diameter * toolToUse.Defaults.StepOver;
            double overrunDist = toolToUse.Defaults.Overrun;

            var baseFace = baseFaceBrep.Faces[0];
            Vector3d faceNormal = baseFace.NormalAt(baseFace.Domain(0).Mid, baseFace.Domain(1).Mid);

            // A face that does not report an exact plane gets one built from its middle point and
            // normal, so trimming still has a plane to work in.
            if (!baseFace.TryGetPlane(out Plane facePlane))
            {
                Point3d origin = baseFace.PointAt(baseFace.Domain(0).Mid, baseFace.Domain(1).Mid);
                facePlane = new Plane(origin, faceNormal);
            }

            Curve? outerCurve = baseFace.OuterLoop.To3dCurve();
            if (outerCurve == null) return;

            Curve? sharedEdge = this.FindSharedEdge(baseFace, wallFaceBrep);
            // Without an edge within NEAR_DIST of the wall there is no reference line, and nothing
            // is produced.
            if (sharedEdge == null) return;

            Point3d edgeMidpoint = sharedEdge.PointAtNormalizedLength(0.5);

            // The vector runs from the middle of the shared edge toward the face centroid, or
            // toward the face's mid-parameter point when area properties fail, so the scan moves
            // away from the wall across the face.
            var amp = AreaMassProperties.Compute(baseFace);
            Vector3d scanDir = (amp != null ? amp.Centroid : baseFace.PointAt(baseFace.Domain(0).Mid, baseFace.Domain(1).Mid)) - edgeMidpoint;

            // The in-plane part of the centroid direction picks the side to scan toward. A
            // centroid lying on the edge's normal line gives a near-zero length, and nothing is
            // produced.
            scanDir -= Vector3d.Multiply(scanDir, faceNormal) * faceNormal;

            if (scanDir.Length < EPSILON) return;
            scanDir.Unitize();

            Vector3d boundaryDir = sharedEdge.TangentAtStart;
            boundaryDir.Unitize();
            // The passes run along the edge, so they step off it square to it: each offset is
            // then the distance from the wall, one tool radius for the first pass.
            scanDir -= Vector3d.Multiply(scanDir, boundaryDir) * boundaryDir;
            if (!scanDir.Unitize()) return;

            // Twice the outline length guarantees that each pass line spans the whole face,
            // wherever its middle point falls along the edge.
            double boundaryLength = outerCurve.GetLength() * 2.0;
            var passLines = new List<Curve>();

            double pOffset = tRadius;
            // Caps the scan at 201 passes in case trimming keeps returning pieces.
            for (int k = 0; k <= 200; k++)
            {
                Point3d pBase = edgeMidpoint + scanDir * pOffset;
                Curve mainLine = new LineCurve(pBase - boundaryDir * boundaryLength, pBase + boundaryDir * boundaryLength);
                // Keeps only the pieces of the infinite-length pass line that the utility reports
                // inside the base outline.
                Curve[]? mainPieces = ToolPathUtility.TrimCurveByBoundary(mainLine, outerCurve, facePlane, true);

                // Once a pass falls beyond the face, one corrective pass half a step back is tried
                // and then the scan ends. With passStep 4, a miss at offset 17 tries 15, which
                // leaves no strip wider than half a step uncut at the far side.
                if (mainPieces == null || mainPieces.Length == 0)
                {
                    Point3d pCorrective = edgeMidpoint + scanDir * (pOffset - passStep / 2.0);
                    Curve corrLine = new LineCurve(pCorrective - boundaryDir * boundaryLength, pCorrective + boundaryDir * boundaryLength);
                    Curve[]? correctivePieces = ToolPathUtility.TrimCurveByBoundary(corrLine, outerCurve, facePlane, true);
                    // A failed corrective trim ends the scan without adding anything.
                    if (correctivePieces == null) break;
                    foreach (var piece in correctivePieces)
                        if (piece.GetLength() > EPSILON)
                            passLines.Add(ExtendCurveBothEnds(piece, overrunDist));
                    break;
                }

                bool foundPieces = false;
                foreach (var piece in mainPieces)
                {
                    if (piece.GetLength() > EPSILON)
                    {
                        passLines.Add(ExtendCurveBothEnds(piece, overrunDist));
                        foundPieces = true;
                    }
                }
                // A pass whose pieces are all shorter than EPSILON also ends the scan, even though
                // a later offset could still cross the face.
                if (!foundPieces) break;
                pOffset += passStep;
            }

            // Passes are linked in the order they were found; a pass split into several pieces
            // contributes each piece as its own pass.
            for (int j = 0; j < passLines.Count; j++)
            {
                this.toolPathCurve.Add(passLines[j]);
                this.toolPathModels.Add(new ToolPathCurveModel(passLines[j], ToolPathType.LineCut, toolToUse.ToolId));

                if (j < passLines.Count - 1)
                {
                    Point3d currEnd = passLines[j].PointAtEnd;
                    Curve nextStart = passLines[j + 1];
                    // Reversing the next pass in place before it is added on the following
                    // iteration makes it start at its end nearer the current end, so the cut
                    // alternates direction.
                    if (currEnd.DistanceTo(nextStart.PointAtEnd) < currEnd.DistanceTo(nextStart.PointAtStart))
                        nextStart.Reverse();

                    var rapidMove = new LineCurve(currEnd, nextStart.PointAtStart);
                    this.toolPathCurve.Add(rapidMove);
                    this.toolPathModels.Add(new ToolPathCurveModel(rapidMove, ToolPathType.Move, toolToUse.ToolId));
                }
            }

            // Planes for every model so far are built using the base normal as the tool direction.
            GeneratePlanesFromCurves(faceNormal);
        }

        /// <summary>
        /// Builds a pocket outline by projecting the base, the wall-adjacent faces and the walls
        /// onto the base plane and joining them. The outline is grown past any open boundary,
        /// filled with inward offset rings, and the rings are repeated at each depth layer.
        /// </summary>
        private void GenerateStepPocketPathForMultiPlanarFaces(
            Brep? baseFaceBrep,
            List<Brep> wallFaceBreps,
            ToolDefinition toolToUse)
        {
            if (baseFaceBrep == null || baseFaceBrep.Faces.Count == 0) return;

            var baseFace = baseFaceBrep.Faces[0];
            if (!baseFace.TryGetPlane(out Plane baseFacePlane)) return;

            Vector3d baseNormal = baseFace.NormalAt(baseFace.Domain(0).Mid, baseFace.Domain(1).Mid);
            baseNormal.Unitize();
            // Flips the plane when its normal points against the face normal, so projections,
            // offsets and the depth ray all use the outward side of the base.
            if (Vector3d.Multiply(baseFacePlane.Normal, baseNormal) < 0) baseFacePlane = new Plane(baseFacePlane.Origin, baseNormal);

            foreach (var wallBrep in wallFaceBreps)
            {
                if (wallBrep == null || wallBrep.Faces.Count == 0) continue;
                var wallFace = wallBrep.Faces[0];
                Vector3d wallNormal = wallFace.NormalAt(wallFace.Domain(0).Mid, wallFace.Domain(1).Mid);
                wallNormal.Unitize();

                // A dot product below -0.1 means a wall normal more than about 95.7 degrees from
                // the base normal, an overhang; the whole method then stops before any curve or
                // plane is made.
                if (Vector3d.Multiply(baseNormal, wallNormal) < -0.1)
                {
                    warningMessages.Add("tilt less than 90 degrees, skipping");
                    return;
                }
            }

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? EPSILON;

            // With no full solid or no adjacent face indices there is nothing to build the
            // exterior outline from, so the method stops without making planes.
            if (this.stepFeature.FullBrep == null || this.stepFeature.WallAdjacentFaceIndices.Count == 0) return;

            var exteriorPieces = new List<Curve>();
            // Indices outside the solid's face range are skipped.
            foreach (int wallIndex in this.stepFeature.WallAdjacentFaceIndices)
            {
                if (wallIndex >= 0 && wallIndex < this.stepFeature.FullBrep.Faces.Count)
                {
                    var rawWallCurve = this.stepFeature.FullBrep.Faces[wallIndex].OuterLoop?.To3dCurve();
                    if (rawWallCurve != null)
                    {
                        var flatCurve = Curve.ProjectToPlane(rawWallCurve, baseFacePlane);
                        if (flatCurve != null && flatCurve.IsClosed)
                        {
                            var amp = AreaMassProperties.Compute(flatCurve);
                            // Only closed projections enclosing more than the tolerance are kept;
                            // a face standing square to the base projects to a region of near-zero
                            // area and drops out here.
                            if (amp != null && amp.Area > tol)
                                exteriorPieces.Add(flatCurve);
                        }
                    }
                }
            }

            // The base outline is read before projection as well, because the unprojected curve is
            // what CheckCrossingExterior treats as the pocket.
            var rawBaseCurve = baseFace.OuterLoop?.To3dCurve();
            if (rawBaseCurve == null) return;

            var flatBaseCurve = Curve.ProjectToPlane(rawBaseCurve, baseFacePlane);
            if (flatBaseCurve != null && flatBaseCurve.IsClosed)
            {
                var amp = AreaMassProperties.Compute(flatBaseCurve);
                if (amp != null && amp.Area > tol)
                    exteriorPieces.Add(flatBaseCurve);
            }

            foreach (var wallBrep in wallFaceBreps)
            {
                if (wallBrep == null || wallBrep.Faces.Count == 0) continue;
                var rawWallCurve = wallBrep.Faces[0].OuterLoop?.To3dCurve();
                if (rawWallCurve != null)
                {
                    var flatCurve = Curve.ProjectToPlane(rawWallCurve, baseFacePlane);
                    if (flatCurve != null && flatCurve.IsClosed)
                    {
                        var amp = AreaMassProperties.Compute(flatCurve);
                        if (amp != null && amp.Area > tol)
                            exteriorPieces.Add(flatCurve);
                    }
                }
            }

            if (exteriorPieces.Count == 0) return;

            Curve rawPocketCurve;
            // Several pieces are merged by a boolean union; if the union fails, the largest single
            // piece stands in for it, and otherwise the largest union region is used.
            if (exteriorPieces.Count == 1)
            {
                rawPocketCurve = exteriorPieces[0];
            }
            else
            {
                var union = Curve.CreateBooleanUnion(exteriorPieces, tol);
                if (union == null || union.Length == 0)
                    rawPocketCurve = exteriorPieces.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).First();
                else
                    rawPocketCurve = union.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).First();
            }

            this.warningMessages.Add("appling check crossing exterior");
            // The base outline is grown where it reaches the merged exterior outline; when that
            // check returns null, the unchanged base outline is used.
            Curve? resultCurve = CheckCrossingExterior(
                rawBaseCurve, rawPocketCurve, baseFacePlane,
                toolToUse.Physical.Diameter, tol, this.warningMessages) ?? rawBaseCurve;

            this.toolIDUsed = toolToUse.ToolId;
            var isoCurves = BuildStepIsoCurves(baseFace, resultCurve, baseFacePlane, toolToUse);
            // Planes are still generated here so the plane lists match whatever models already
            // exist, though this method added none.
            if (isoCurves.Count == 0)
            {
                this.warningMessages.Add("isoCurves don't exist");
                GeneratePlanesFromCurves(baseNormal);
                return;
            }
            this.warningMessages.Add("isoCurves exist");
            // Reverse so innermost curves come first
            isoCurves.Reverse();

            // Each layer is a full copy of all rings, so the rings are cut once per depth level.
            var layers = BuildStepDepthLayers(baseFace, isoCurves, baseNormal, toolToUse);

            // Layers run from the highest level down to the base, and within a layer the rings run
            // innermost first, with no linking moves added between rings.
            foreach (var layerCurves in layers)
            {
                foreach (var c in layerCurves)
                {
                    this.toolPathCurve.Add(c);
                    this.toolPathModels.Add(new ToolPathCurveModel(c, ToolPathType.LineCut, toolToUse.ToolId));
                }
            }

            GeneratePlanesFromCurves(baseNormal);
        }

        /// <summary>
        /// Offsets the outline inward by the tool radius plus EPSILON, then keeps offsetting by the
        /// step-over until a ring encloses less than SmallestArea or the offset fails. With
        /// diameter 10 and StepOver 0.5, rings lie 5.01, 10.01, 15.01 and so on inside the outline.
        /// </summary>
        private List<Curve> BuildStepIsoCurves(
            BrepFace baseFace,
            Curve resultCurve,
            Plane facePlane,
            ToolDefinition tool)
        {
            var isoCurves = new List<Curve>();
            double toolRadius = tool.Physical.Diameter / 2.0;
            double stepOver = tool.Physical.Diameter * tool.Defaults.StepOver;

            Curve? offsetZero = CurveUtility.OffsetCurveInward(resultCurve, facePlane, toolRadius + EPSILON);
            if (offsetZero == null) return isoCurves;

            double areaZero = Math.Abs(AreaMassProperties.Compute(offsetZero)?.Area ?? 0);
            // If even the first ring is below SmallestArea the face is too small for the tool, and
            // an empty list is returned.
            if (areaZero < SmallestArea) return isoCurves;

            isoCurves.Add(offsetZero);

            // Islands inside the base face, already offset outward by the tool radius, split the
            // later rings.
            var innerCurves = BuildStepInnerBoundaries(baseFace, facePlane, toolRadius);

            if (innerCurves.Count == 0)
            {
                Curve currentCurve = offsetZero;
                // Without islands, each ring is offset from the previous one, capped at 1000
                // rings.
                for (int i = 0; i < 1000; i++)
                {
                    var offsetCurve = CurveUtility.OffsetCurveInward(currentCurve, facePlane, stepOver);
                    if (offsetCurve == null) break;

                    double area = Math.Abs(AreaMassProperties.Compute(offsetCurve)?.Area ?? 0);
                    if (area < SmallestArea) break;

                    isoCurves.Add(offsetCurve);
                    currentCurve = offsetCurve;
                }
            }
            else
            {
                // The island curves are added as paths of their own so the tool also runs around
                // each island.
                isoCurves.AddRange(innerCurves);
                var currentCurves = new List<Curve> { offsetZero };

                for (int i = 0; i < 1000 && currentCurves.Count > 0; i++)
                {
                    var offsetResults = new List<Curve>();
                    foreach (var curve in currentCurves)
                    {
                        var offsetCurve = CurveUtility.OffsetCurveInward(curve, facePlane, stepOver);
                        if (offsetCurve == null) continue;

                        double offsetArea = Math.Abs(AreaMassProperties.Compute(offsetCurve)?.Area ?? 0);
                        if (offsetArea < SmallestArea) continue;

                        // Subtracting the islands can split a ring into several regions, and each
                        // region is offset on its own in the next round.
                        var splitParts = Curve.CreateBooleanDifference(offsetCurve, innerCurves, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? EPSILON);

                        // An empty or null difference keeps the whole ring; otherwise only closed
                        // regions of at least SmallestArea survive.
                        var validParts = splitParts == null || splitParts.Length == 0
                            ? (IEnumerable<Curve>)new Curve[] { offsetCurve }
                            : splitParts.Where(c => c.IsClosed &&
                                Math.Abs(AreaMassProperties.Compute(c)?.Area ?? 0) >= SmallestArea);

                        foreach (var valid in validParts)
                        {
                            isoCurves.Add(valid);
                            offsetResults.Add(valid);
                        }
                    }
                    currentCurves = offsetResults;
                }
            }

            // Start points are adjusted across the whole list, islands and all, after every ring
            // exists.
            ToolPathUtility.OptimizeCurveStartPoints(isoCurves);
            return isoCurves;
        }

        /// <summary>
        /// Collects inner loops of the base face whose edges are all concave, which are the feet of
        /// raised islands, and offsets each by the tool radius. Edges missing or bordering fewer
        /// than two faces are not tested, so a loop made only of such edges is still kept.
        /// </summary>
        private List<Curve> BuildStepInnerBoundaries(BrepFace baseFace, Plane facePlane, double toolRadius)
        {
            var innerCurves = new List<Curve>();
            foreach (var loop in baseFace.Loops)
            {
                if (loop.LoopType != BrepLoopType.Inner) continue;
                var loopCurve = loop.To3dCurve();
                if (loopCurve == null) continue;

                bool isStepEdge = true;
                foreach (var trim in loop.Trims)
                {
                    var edge = trim.Edge;
                    if (edge == null) continue;
                    var adjFaces = edge.AdjacentFaces();
                    if (adjFaces.Length < 2) continue;

                    var faceA = baseFace.Brep.Faces[adjFaces[0]];
                    var faceB = baseFace.Brep.Faces[adjFaces[1]];
                    if (GeometryCalculations.IsConcaveEdge(edge, faceA, faceB, null, false))
                        continue;

                    isStepEdge = false;
                    break;
                }

                if (!isStepEdge)
                    continue;

                // The sign follows the loop's winding in the face plane, so clockwise and
                // counter-clockwise loops are both offset toward the same side.
                double signedOffset = loopCurve.ClosedCurveOrientation(facePlane) == CurveOrientation.Clockwise
                    ? -toolRadius
                    : toolRadius;

                var offsetResult = loopCurve.Offset(
                    facePlane,
                    signedOffset,
                    BUFFER_TOLERANCE,
                    CurveOffsetCornerStyle.Sharp);

                if (offsetResult != null && offsetResult.Length > 0)
                {
                    // Only the first offset result is used, and only when it is closed.
                    var firstOffset = offsetResult[0];
                    if (!firstOffset.IsClosed)
                        continue;
                    innerCurves.Add(firstOffset);
                }
            }
            return innerCurves;
        }

        /// <summary>
        /// Measures the material height above the base by shooting a ray along the normal into
        /// originalBrep, then copies the rings at levels spaced by StepDown down to the base. A
        /// height of 12 with StepDown 5 gives Ceiling(2.4) = 3 layers at depths 5, 10 and 12,
        /// raised 7, 2 and 0 above the base.
        /// </summary>
        private List<List<Curve>> BuildStepDepthLayers(
            BrepFace baseFace,
            List<Curve> isoCurves,
            Vector3d baseNormal,
            ToolDefinition tool)
        {
            var layers = new List<List<Curve>>();
            // A zero or negative StepDown would give no finite layer count, so it is rejected with
            // the empty-input case.
            if (isoCurves.Count == 0 || tool.Defaults.StepDown <= 0) 
            {
                warningMessages.Add("no curves found");
                return layers;
            }

            // The ray starts at the face's mid-parameter point, so the height is measured above
            // that one point.
            Point3d centroid = baseFace.PointAt(
                baseFace.Domain(0).Mid,
                baseFace.Domain(1).Mid);

            // Allowing one reflection returns at most the first hit, which is where the ray meets
            // the solid.
            var hitPoints = Rhino.Geometry.Intersect.Intersection.RayShoot(
                new Ray3d(centroid, baseNormal),
                new List<GeometryBase> { originalBrep },
                1);

            if (hitPoints == null || hitPoints.Length == 0)
            {
                warningMessages.Add("no hits found");
                return layers;
            }

            double distanceToWall = centroid.DistanceTo(hitPoints[0]);

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? EPSILON;

            // Material within the tolerance of the base leaves nothing to cut, so no layers are
            // returned.
            if (distanceToWall <= tol)
            {
                return layers;
            }

            int totalLayers = (int)Math.Ceiling(distanceToWall / tool.Defaults.StepDown);

            for (int i = 1; i <= totalLayers; i++)
            {
                // Math.Min keeps the last layer from going below the base when the height is not a
                // whole number of steps.
                double currentDepth = Math.Min(i * tool.Defaults.StepDown, distanceToWall);
                double translationAmount = distanceToWall - currentDepth;
                var translationVector = baseNormal * translationAmount;

                var translatedLayerCurves = new List<Curve>();

                foreach (var isoCurve in isoCurves)
                {
                    // Each layer gets its own copies, because translating a shared curve would
                    // move it in every layer.
                    var copy = isoCurve.DuplicateCurve();
                    copy.Translate(translationVector);
                    translatedLayerCurves.Add(copy);
                }

                layers.Add(translatedLayerCurves);
            }

            return layers;
        }

        /// <summary>
        /// Where the pocket reaches within NEAR_DIST of the exterior outline, it is extended past
        /// that outline by about one mill diameter, so the tool can run off an open side. Returns
        /// null when an offset or boolean step fails, which the caller replaces with the base
        /// outline, and returns the pocket unchanged when there is no overlap or nothing to add.
        /// </summary>
        private static Curve? CheckCrossingExterior(
            Curve pocketCurve,
            Curve exteriorCurve,
            Plane plane,
            double millDiameter,
            double tol,
            List<string> logs)
        {
            logs.Add($"[CheckCrossingExterior] Start — millDiameter={millDiameter:F3} tol={tol:F4}");

            // Orientation signs are first guesses at the outward offset sign; steps 1 and 5 check
            // them by comparing areas and flip them if the region shrank.
            int pocketOrientation = pocketCurve.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise ? -1 : 1;
            int exteriorOrientation = exteriorCurve.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise ? -1 : 1;
            logs.Add($"[Step1] pocketOrientation={(pocketOrientation == 1 ? "CCW" : "CW")} exteriorOrientation={(exteriorOrientation == 1 ? "CCW" : "CW")}");

            var originalPocketArea = AreaMassProperties.Compute(pocketCurve)?.Area ?? 0;

            // Growing the pocket by EPSILON makes a pocket that only touches the exterior register
            // as intersecting it.
            var enlargedPockets = pocketCurve.Offset(plane, pocketOrientation * EPSILON, tol, CurveOffsetCornerStyle.Sharp);
            if (enlargedPockets == null || enlargedPockets.Length == 0)
            {
                logs.Add("[Step1] FAIL — pocket offset by EPSILON returned null/empty. Returning null.");
                return null;
            }
            var enlargedPocket = enlargedPockets[0];
            var areaAfterStep1 = AreaMassProperties.Compute(enlargedPocket)?.Area ?? 0;
            if (areaAfterStep1 < originalPocketArea - tol)
            {
                logs.Add("[Step1] WARNING — offset went inward (area shrank). Flipping sign.");
                pocketOrientation = -pocketOrientation;
                enlargedPockets = pocketCurve.Offset(plane, pocketOrientation * EPSILON, tol, CurveOffsetCornerStyle.Sharp);
                if (enlargedPockets == null || enlargedPockets.Length == 0)
                {
                    logs.Add("[Step1] FAIL — pocket offset after sign flip returned null/empty. Returning null.");
                    return null;
                }
                enlargedPocket = enlargedPockets[0];
            }
            logs.Add($"[Step1] OK — pocket enlarged by EPSILON={EPSILON}");

            var relationship = Curve.PlanarClosedCurveRelationship(enlargedPocket, exteriorCurve, plane, tol);
            logs.Add($"[Step2] PlanarClosedCurveRelationship = {relationship}");

            // Mutual intersection and either containment all count as overlap; only a disjoint or
            // failed relationship returns the pocket unchanged.
            bool hasOverlap = relationship == RegionContainment.MutualIntersection || relationship == RegionContainment.AInsideB || relationship == RegionContainment.BInsideA;
            if (!hasOverlap)
            {
                logs.Add("[Step2] No overlap detected — returning original pocketCurve unchanged.");
                return pocketCurve;
            }
            logs.Add("[Step2] Overlap detected — proceeding with expansion.");

            // Shrinking the exterior by NEAR_DIST leaves a band along its boundary; the part of
            // the pocket in that band is the near-edge strip.
            var exInnerResults = exteriorCurve.Offset(plane, -exteriorOrientation * NEAR_DIST, tol, CurveOffsetCornerStyle.Sharp);
            if (exInnerResults == null || exInnerResults.Length == 0)
            {
                logs.Add("[Step3] FAIL — inward exterior offset returned null/empty. Returning null.");
                return null;
            }
            var joinedExInner = Curve.JoinCurves(exInnerResults, tol);
            // A closed joined curve is preferred, falling back to any closed raw offset piece.
            Curve? exInner = joinedExInner?.FirstOrDefault(c => c.IsClosed) ?? exInnerResults.FirstOrDefault(c => c.IsClosed);
            if (exInner == null)
            {
                logs.Add("[Step3] FAIL — inward exterior offset produced no closed curve. Returning null.");
                return null;
            }
            logs.Add($"[Step3] OK — exterior inward offset by NEAR_DIST={NEAR_DIST} produced closed curve");

            // Only the first region of the difference is used as the strip.
            var nearEdgeStrips = Curve.CreateBooleanDifference(enlargedPocket, exInner, tol);
            if (nearEdgeStrips == null || nearEdgeStrips.Length == 0)
            {
                logs.Add("[Step4] FAIL — BooleanDifference(enlargedPocket, exInner) returned null/empty. Returning null.");
                return null;
            }
            var nearEdgeStrip = nearEdgeStrips[0];
            logs.Add($"[Step4] OK — near-edge strip produced ({nearEdgeStrips.Length} curve(s))");

            int stripOrientation = nearEdgeStrip.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise ? -1 : 1;
            // For a diameter of 10 the strip grows by 9.99, about one tool width beyond the
            // boundary.
            double stripExpandDist = millDiameter - EPSILON;
            var stripAreaStep4 = AreaMassProperties.Compute(nearEdgeStrip)?.Area ?? 0;
            var expandedStripResults = nearEdgeStrip.Offset(plane, stripOrientation * stripExpandDist, tol, CurveOffsetCornerStyle.Sharp);
            if (expandedStripResults == null || expandedStripResults.Length == 0)
            {
                logs.Add($"[Step5] FAIL — strip outward offset by {stripExpandDist:F3} returned null/empty. Returning null.");
                return null;
            }
            var joinedStrip = Curve.JoinCurves(expandedStripResults, tol);
            Curve? expandedStrip = joinedStrip?.FirstOrDefault(c => c.IsClosed) ?? expandedStripResults.FirstOrDefault(c => c.IsClosed);
            if (expandedStrip == null)
            {
                logs.Add($"[Step5] FAIL — expanded strip is not a closed curve after joining ({expandedStripResults.Length} raw segment(s)). Returning null.");
                return null;
            }
            var expandedStripArea = AreaMassProperties.Compute(expandedStrip)?.Area ?? 0;
            if (expandedStripArea < stripAreaStep4 - tol)
            {
                logs.Add("[Step5] WARNING — strip offset went inward. Flipping sign.");
                stripOrientation = -stripOrientation;
                expandedStripResults = nearEdgeStrip.Offset(plane, stripOrientation * stripExpandDist, tol, CurveOffsetCornerStyle.Sharp);
                if (expandedStripResults == null || expandedStripResults.Length == 0)
                {
                    logs.Add("[Step5] FAIL — strip offset after sign flip returned null/empty. Returning null.");
                    return null;
                }
                var joinedStrip2 = Curve.JoinCurves(expandedStripResults, tol);
                expandedStrip = joinedStrip2?.FirstOrDefault(c => c.IsClosed) ?? expandedStripResults.FirstOrDefault(c => c.IsClosed);
                if (expandedStrip == null)
                {
                    logs.Add("[Step5] FAIL — expanded strip after flip is not closed. Returning null.");
                    return null;
                }
            }
            logs.Add($"[Step5] OK — strip expanded by millDiameter-EPSILON={stripExpandDist:F3}");

            // Cutting away the exterior leaves only the part of the grown strip lying outside it,
            // the overshoot the tool needs.
            var overshootResults = Curve.CreateBooleanDifference(expandedStrip, exteriorCurve, tol);
            Curve[]? overshoots;
            if (overshootResults == null || overshootResults.Length == 0)
            {
                var rel = Curve.PlanarClosedCurveRelationship(expandedStrip, exteriorCurve, plane, tol);
                logs.Add($"[Step6] BooleanDifference null (relationship={rel}). Using expanded strip boundary as fallback overshoot.");
                // With no difference result the whole grown strip stands in as the overshoot.
                overshoots = new Curve[] { expandedStrip };
            }
            else
            {
                logs.Add($"[Step6] OK — overshoot region produced ({overshootResults.Length} curve(s))");
                overshoots = overshootResults;
            }

            var overshootPieces = new List<Curve>();
            foreach (var rawOvershoot in overshoots)
            {
                if (!rawOvershoot.IsClosed) continue;
                int ovOrientation = rawOvershoot.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise ? -1 : 1;
                // The EPSILON growth makes each piece overlap the pocket instead of meeting it
                // along an edge, which helps the union below; the unshifted piece is kept when
                // that offset fails.
                var expandedOverResults = rawOvershoot.Offset(plane, ovOrientation * EPSILON, tol, CurveOffsetCornerStyle.Sharp);
                var overEdgePiece = expandedOverResults?.FirstOrDefault(c => c.IsClosed) ?? rawOvershoot;
                overshootPieces.Add(overEdgePiece);
            }

            if (overshootPieces.Count == 0)
            {
                logs.Add("[Step7] FAIL — no valid overshoot pieces after epsilon expand. Returning pocketCurve.");
                return pocketCurve;
            }
            logs.Add($"[Step7] OK — {overshootPieces.Count} overshoot piece(s) after epsilon expand");

            var unionSources = new List<Curve> { pocketCurve };
            // A single piece is always unioned; with several, only those not disjoint from the
            // pocket are kept, so stray regions stay out.
            if (overshootPieces.Count == 1)
            {
                unionSources.Add(overshootPieces[0]);
            }
            else
            {
                foreach (var piece in overshootPieces)
                {
                    var rel = Curve.PlanarClosedCurveRelationship(pocketCurve, piece, plane, tol);
                    if (rel != RegionContainment.Disjoint)
                        unionSources.Add(piece);
                }
            }
            logs.Add($"[Step8] Unioning {unionSources.Count - 1} overshoot piece(s) with pocket");

            var unionResult = Curve.CreateBooleanUnion(unionSources, tol);
            if (unionResult == null || unionResult.Length == 0)
            {
                logs.Add("[Step8] FAIL — BooleanUnion(pocket, overshoot) returned null/empty. Returning pocketCurve.");
                return pocketCurve;
            }
            logs.Add($"[Step8] OK — union produced {unionResult.Length} curve(s)");

            // The largest union region becomes the new pocket outline.
            var finalResult = unionResult.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).First();
            var finalArea = AreaMassProperties.Compute(finalResult)?.Area ?? 0;
            logs.Add($"[Step9] OK — final curve area={finalArea:F2}. Done.");
            return finalResult;
        }

        /// <summary>
        /// Replaces the piece with a straight line along its start tangent, lengthened at both
        /// ends; a piece of length 20 with overrun 2 becomes a line of length 24. The pieces passed
        /// in come from straight pass lines.
        /// </summary>
        private Curve ExtendCurveBothEnds(Curve curve, double distance)
        {
            if (distance <= 0 || curve == null) return curve;
            Vector3d direction = curve.TangentAtStart;
            return new LineCurve(curve.PointAtStart - direction * distance, curve.PointAtEnd + direction * distance);
        }

        /// <summary>
        /// Picks the outer-loop edge of the base whose midpoint lies closest to the wall, and
        /// returns it only when that gap is under NEAR_DIST.
        /// </summary>
        private Curve? FindSharedEdge(BrepFace baseFace, Brep wallBrep)
        {
            var outerLoop = baseFace.OuterLoop;
            if (outerLoop == null) return null;

            Curve? closestEdge = null;
            double minDist = double.MaxValue;

            foreach (var trim in outerLoop.Trims)
            {
                var edge = trim.Edge;
                if (edge == null) continue;
                var edgeCurve = edge.EdgeCurve;
                if (edgeCurve == null) continue;

                Point3d mid = edgeCurve.PointAtNormalizedLength(0.5);
                // A maximum distance of 0 places no limit on the search, so every edge gets a
                // distance.
                wallBrep.ClosestPoint(mid, out Point3d cp, out _, out _, out _, 0.0, out _);
                double d = mid.DistanceTo(cp);

                if (d < minDist)
                {
                    minDist = d;
                    closestEdge = edgeCurve;
                }
            }

            return minDist < NEAR_DIST ? closestEdge : null;
        }

        /// <summary>
        /// Hands every output list and the home position to the shared utility after all cutting
        /// curves exist.
        /// </summary>
        private void AddApproachPaths()
        {
            ToolPathUtility.AddApproachPaths(
                this.planeList,
                this.toolPathPlaneModels,
                this.toolPathCurve,
                this.toolPathModels,
                this.homePosition,
                false);
        }

        /// <summary>
        /// Builds planes from all models collected so far, with the given normal as the tool axis
        /// and PlaneInterval as spacing.
        /// </summary>
        private void GeneratePlanesFromCurves(Vector3d faceNormal)
        {
            ToolPathUtility.GeneratePlanesFromToolPathModels(
                this.toolPathModels, this.planeList, this.toolPathPlaneModels,
                faceNormal, this.PlaneInterval);
        }

        /// <summary>
        /// A negative base index is not recorded, and the index is added at most once.
        /// </summary>
        private void MarkFacesAsProcessed()
        {
            if (stepFeature != null && stepFeature.BaseFaceIndex >= 0 && !currentProcessedFaces.Contains(stepFeature.BaseFaceIndex))
            {
                currentProcessedFaces.Add(stepFeature.BaseFaceIndex);
            }
        }
    }
}
