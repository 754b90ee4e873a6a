/*
 * Recognises holes, pockets, bosses and steps on a solid, then makes a face contour for each face
 * no feature took. The four finders run in a fixed order and share one claimed set of face
 * indices: each skips faces an earlier finder took, so a hole wall is never read as a pocket or
 * boss wall. Contours come first in ExtractedFeatures, then holes, pockets, bosses and steps, and
 * boss siblings are keyed by positions in that list. Edge convexity is computed once per edge and
 * cached. Neighbouring faces are found by walking trims to edges and crossing each edge to the
 * face on its other side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// Recognises machining features on a solid from its faces and the convexity of its edges:
    /// holes (cylindrical walls curving round the hole), pockets (a floor whose whole outline is an
    /// inner corner, with walls opening onto one face), bosses (an island of walls standing on an
    /// inner loop of a face), steps (faces meeting in inner corners that are left over), and every
    /// other face, with each step's base, as a face contour. Feature faces are one-face Breps and
    /// face indices are the solid's.
    /// </summary>
    public class FeatureEngine
    {
        private readonly Brep _brep;
        private readonly double _tolerance;
        /// <summary>
        /// Convexity per edge index, filled lazily by IsConcave and never cleared; valid only
        /// because the Brep is fixed for the engine's life.
        /// </summary>
        private readonly Dictionary<int, bool> _concave = new Dictionary<int, bool>();

        /// <param name="tolerance">Model tolerance; null takes the document's.</param>
        public FeatureEngine(Brep brep, double? tolerance)
        {
            _brep = brep;
            // Falls back from the given value to the active document's absolute tolerance, then to
            // 0.001 when no document is open.
            _tolerance = tolerance ?? RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        }

        /// <summary>
        /// Log lines keep accumulating over repeated ExtractFeatures calls, while ExtractedFeatures
        /// is cleared at the start of each run.
        /// </summary>
        public List<string> Logs { get; } = new List<string>();
        public List<IFeatureBase> ExtractedFeatures { get; } = new List<IFeatureBase>();

        public void ExtractFeatures()
        {
            ExtractedFeatures.Clear();
            if (_brep == null || _brep.Faces.Count == 0)
            {
                Logs.Add("No faces to analyse");
                return;
            }
            Logs.Add($"Faces: {_brep.Faces.Count}, edges: {_brep.Edges.Count}");

            // Filled by each finder in turn, so the call order below decides which feature a
            // shared face belongs to.
            var claimed = new HashSet<int>();
            var holes = FindHoles(claimed);
            var pockets = FindPockets(claimed);
            var bosses = FindBosses(claimed);
            var steps = FindSteps(claimed);

            // Every face not taken by a feature, and each step's base, is a contour face.
            int contourIndex = 0;
            // Step bases are claimed yet still get a contour, so a step's floor appears both in
            // the step and as a contour of its own.
            var stepBases = new HashSet<int>(steps.Select(s => s.BaseFaceIndex));
            foreach (var face in _brep.Faces)
            {
                if (claimed.Contains(face.FaceIndex) && !stepBases.Contains(face.FaceIndex)) continue;
                var contour = new FaceContourFeature
                {
                    Index = contourIndex++,
                    FaceIndices = { face.FaceIndex },
                    BaseFace = face.DuplicateFace(false),
                    BaseFaceIndex = face.FaceIndex,
                };
                // contourIndex counts only contours, so the log line at the end reports exactly
                // how many were made.
                contour.AllFaces.Add(contour.BaseFace);
                contour.DetermineProperties();
                ExtractedFeatures.Add(contour);
            }

            // Contours occupy the first positions, so any index into this list counts contours
            // before holes, pockets, bosses and steps.
            ExtractedFeatures.AddRange(holes);
            ExtractedFeatures.AddRange(pockets);
            ExtractedFeatures.AddRange(bosses);
            ExtractedFeatures.AddRange(steps);

            // A boss's siblings are the other features standing on the same base face.
            foreach (var boss in bosses)
                for (int i = 0; i < ExtractedFeatures.Count; i++)
                    if (ExtractedFeatures[i] != boss && ParentsOf(ExtractedFeatures[i]).Contains(boss.BaseFaceIndex))
                        boss.BossSiblingFeatures[i] = ExtractedFeatures[i];

            Logs.Add($"Contours: {contourIndex}, holes: {holes.Count}, pockets: {pockets.Count}, bosses: {bosses.Count}, steps: {steps.Count}");
        }

        /// <summary>
        /// Steps and contours yield no parents, so they are never a boss's sibling; a boss lists
        /// its own base face, so other bosses on that face qualify, and the reference check skips
        /// the boss itself.
        /// </summary>
        private static IEnumerable<int> ParentsOf(IFeatureBase feature)
        {
            switch (feature)
            {
                case HoleFeature h: return h.ParentFaceIndices;
                case PocketFeature p: return new[] { p.ParentFaceIndex };
                case BossFeature b: return b.ParentFaceIndices;
                default: return Enumerable.Empty<int>();
            }
        }

        // ---------- topology ----------

        private IEnumerable<BrepEdge> EdgesOf(BrepFace face, BrepLoopType? type = null) =>
            face.Loops.Where(l => type == null || l.LoopType == type).SelectMany(l => l.Trims).Select(t => t.Edge).Where(e => e != null);

        /// <summary>The face across the edge from face, or null for a naked or seam edge.</summary>
        private BrepFace Across(BrepEdge edge, BrepFace face)
        {
            // A seam edge lists the same face twice and a naked edge lists one, so both leave no
            // other face and give null; an edge shared by more than two faces also gives null.
            var other = edge.AdjacentFaces().Where(i => i != face.FaceIndex).ToList();
            return other.Count == 1 ? _brep.Faces[other[0]] : null;
        }

        private bool IsConcave(BrepEdge edge)
        {
            if (!_concave.TryGetValue(edge.EdgeIndex, out bool concave))
            {
                // Distinct collapses a seam edge to one face, so seam and naked edges always count
                // as convex; verbose is false, so nothing is logged.
                var faces = edge.AdjacentFaces().Distinct().ToList();
                concave = faces.Count == 2 && GeometryCalculations.IsConcaveEdge(edge, _brep.Faces[faces[0]], _brep.Faces[faces[1]], Logs, false);
                _concave[edge.EdgeIndex] = concave;
            }
            return concave;
        }

        /// <summary>
        /// Copies the face on every call and takes the normal at the domain midpoint; the result is
        /// Unset if it cannot be unitized.
        /// </summary>
        private Vector3d Normal(BrepFace face) => GeometryCalculations.GetFaceNormal(face.DuplicateFace(false));

        private static bool IsCurved(BrepFace face)
        {
            // Curvature is sampled only at the parameter midpoint: a plane gives zero for both
            // principal curvatures, while a radius 5 cylinder gives 0.2 and 0.
            var k = face.CurvatureAt(face.Domain(0).Mid, face.Domain(1).Mid);
            return Math.Abs(k.Kappa(0)) > 1e-9 || Math.Abs(k.Kappa(1)) > 1e-9;
        }

        /// <summary>A curved face that wraps round an axis with its outward normal toward the axis.</summary>
        private bool IsHoleWall(BrepFace face)
        {
            if (!IsCurved(face)) return false;
            // The hole axis comes from the first edge that reads as an arc: its centre and plane
            // normal.
            var arc = EdgesOf(face).Select(e => e.TryGetArc(out Arc a, _tolerance) ? (Arc?)a : null).FirstOrDefault(a => a != null);
            if (arc == null) return false;
            var point = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
            var radial = point - arc.Value.Center;
            // Removes the axial part so radial points straight out from the axis, whatever the
            // height of the sample point.
            radial -= arc.Value.Normal * (radial * arc.Value.Normal);
            // For a sample point at (5,0,0) around a Z axis at the origin, radial is (5,0,0); a
            // hole wall's normal (-1,0,0) gives -5, a hole wall, while a cylindrical boss's
            // (1,0,0) gives +5, not one.
            return Normal(face) * radial < 0;
        }

        /// <summary>Faces reached from start through edges that pass the test, staying within allowed.</summary>
        private List<BrepFace> Connected(BrepFace start, Func<BrepEdge, BrepFace, bool> through)
        {
            // Breadth-first flood in which the list doubles as the queue; the start face is always
            // included even if the test would reject it.
            var found = new List<BrepFace> { start };
            for (int i = 0; i < found.Count; i++)
                foreach (var edge in EdgesOf(found[i]))
                {
                    var next = Across(edge, found[i]);
                    if (next != null && !found.Contains(next) && through(edge, next)) found.Add(next);
                }
            return found;
        }

        /// <summary>
        /// Keeps the longest of the joined curves and returns null when the edges join into
        /// nothing.
        /// </summary>
        private Curve Join(IEnumerable<BrepEdge> edges) =>
            Curve.JoinCurves(edges.Select(e => e.EdgeCurve), _tolerance).OrderByDescending(c => c.GetLength()).FirstOrDefault();

        // ---------- holes ----------

        private List<HoleFeature> FindHoles(HashSet<int> claimed)
        {
            var holes = new List<HoleFeature>();
            foreach (var face in _brep.Faces.Where(IsHoleWall))
            {
                // A wall already gathered into an earlier hole's group is not started again.
                if (claimed.Contains(face.FaceIndex)) continue;
                // Groups every hole wall reachable through any edge, so a hole split into several
                // cylindrical patches is one feature.
                var walls = Connected(face, (e, f) => IsHoleWall(f));
                foreach (var w in walls) claimed.Add(w.FaceIndex);
                var wallIndices = walls.Select(w => w.FaceIndex).ToList();

                // The rims: wall edges against other faces, grouped by that face.
                var rims = walls.SelectMany(w => EdgesOf(w).Select(e => (Edge: e, Other: Across(e, w))))
                    .Where(x => x.Other != null && !wallIndices.Contains(x.Other.FaceIndex))
                    .GroupBy(x => x.Other.FaceIndex)
                    .ToList();
                // Openings are rims whose first edge is convex, where the wall meets an outer
                // face; the one whose face normal points most toward +Z comes first. Only one edge
                // per rim is tested.
                var openings = rims.Where(g => !IsConcave(g.First().Edge)).OrderByDescending(g => Normal(_brep.Faces[g.Key]).Z).ToList();
                // A rim meeting the walls in an inner corner is the bottom of a blind hole.
                var floor = rims.FirstOrDefault(g => IsConcave(g.First().Edge));
                // A wall group with no opening is dropped, yet its faces stay claimed from the
                // step above.
                if (openings.Count == 0) continue;

                // With a single opening, HoleEndCurve stays null here and DetermineProperties
                // derives it from the floor's outer loop.
                var hole = new HoleFeature
                {
                    Index = holes.Count,
                    FaceIndices = wallIndices,
                    WallFacesIndices = new List<int>(wallIndices),
                    AllFaces = walls.Select(w => w.DuplicateFace(false)).ToList(),
                    // The machining side: the opening facing up the most.
                    ParentFaceIndices = { openings[0].Key },
                    HoleStartCurve = Join(openings[0].Select(x => x.Edge)),
                    HoleEndCurve = openings.Count > 1 ? Join(openings[1].Select(x => x.Edge)) : null,
                };
                if (floor != null)
                {
                    hole.BaseFace = _brep.Faces[floor.Key].DuplicateFace(false);
                    hole.BaseFaceIndex = floor.Key;
                    // Claiming the floor keeps it out of later finders and out of the contours.
                    claimed.Add(floor.Key);
                }
                hole.DetermineProperties();
                holes.Add(hole);
            }
            return holes;
        }

        // ---------- pockets ----------

        private List<PocketFeature> FindPockets(HashSet<int> claimed)
        {
            var pockets = new List<PocketFeature>();
            foreach (var floor in _brep.Faces)
            {
                // Only planar, unclaimed faces can be pocket floors.
                if (claimed.Contains(floor.FaceIndex) || !floor.IsPlanar()) continue;
                var outline = EdgesOf(floor, BrepLoopType.Outer).ToList();
                // Every outer-loop edge being an inner corner means the floor lies below all its
                // neighbours.
                if (outline.Count == 0 || !outline.All(IsConcave)) continue;
                var walls = outline.Select(e => Across(e, floor)).Where(f => f != null).Distinct().ToList();
                // Any wall already claimed, such as a hole wall, rejects the whole pocket.
                if (walls.Count == 0 || walls.Any(w => claimed.Contains(w.FaceIndex))) continue;

                // The opening: the one face the walls' outer edges meet, in an inner loop of it.
                var wallIndices = walls.Select(w => w.FaceIndex).ToList();
                var rim = walls.SelectMany(w => EdgesOf(w).Select(e => (Edge: e, Other: Across(e, w))))
                    .Where(x => x.Other != null && x.Other != floor && !wallIndices.Contains(x.Other.FaceIndex) && !IsConcave(x.Edge))
                    .ToList();
                var parents = rim.Select(x => x.Other.FaceIndex).Distinct().ToList();
                // Exactly one face must receive the walls' convex rim edges; walls opening onto
                // two faces, as at a corner, do not form a pocket.
                if (parents.Count != 1) continue;
                var parent = _brep.Faces[parents[0]];
                // The rim must lie in an inner loop of that face, so a slot opening through the
                // parent's outer boundary is rejected.
                var openingLoop = parent.Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Inner && l.Trims.Any(t => rim.Any(x => x.Edge.EdgeIndex == t.Edge.EdgeIndex)));
                if (openingLoop == null) continue;

                // One flag per inner loop of the floor, in loop order: true when every edge is
                // concave, as for an island standing in the pocket.
                var islands = floor.Loops.Where(l => l.LoopType == BrepLoopType.Inner)
                    .Select(l => l.Trims.All(t => t.Edge != null && IsConcave(t.Edge))).ToList();
                var pocket = new PocketFeature
                {
                    Index = pockets.Count,
                    // Derived by the pocket's own rules below.
                    PocketType = PocketType.other,
                    PocketBaseShape = PocketBaseShape.Other,
                    BaseFaces = { floor.DuplicateFace(false) },
                    BaseFacesIndices = { floor.FaceIndex },
                    OtherFaces = walls.Select(w => w.DuplicateFace(false)).ToList(),
                    OtherFacesIndices = wallIndices,
                    ParentFaceIndex = parent.FaceIndex,
                    ParentFace = parent.DuplicateFace(false),
                    PocketEdgeLoopCurve = openingLoop.To3dCurve(),
                    HasIsland = islands.Any(concave => concave),
                    BaseFaceInnerLoopIsConcave = { islands },
                };
                pocket.PocketEdgeLoopIndices.AddRange(openingLoop.Trims.Select(t => t.Edge.EdgeIndex));
                pocket.AllFaces = new List<Brep> { pocket.BaseFaces[0] };
                pocket.AllFaces.AddRange(pocket.OtherFaces);
                pocket.FaceIndices = new List<int> { floor.FaceIndex };
                pocket.FaceIndices.AddRange(wallIndices);
                var box = BoundingBox.Empty;
                foreach (var f in pocket.AllFaces) box.Union(f.GetBoundingBox(true));
                pocket.BoundingBox = box;
                pocket.DetermineProperties();
                // Floor and walls are claimed only once every test has passed, so a rejected floor
                // stays free for bosses and steps.
                claimed.Add(floor.FaceIndex);
                foreach (var w in wallIndices) claimed.Add(w);
                pockets.Add(pocket);
            }
            return pockets;
        }

        // ---------- bosses ----------

        private List<BossFeature> FindBosses(HashSet<int> claimed)
        {
            var bosses = new List<BossFeature>();
            // The base face itself may already be claimed; only the walls are checked.
            foreach (var baseFace in _brep.Faces)
                foreach (var loop in baseFace.Loops.Where(l => l.LoopType == BrepLoopType.Inner))
                {
                    var edges = loop.Trims.Select(t => t.Edge).Where(e => e != null).ToList();
                    // A fully concave inner loop marks walls rising from the face.
                    if (edges.Count == 0 || !edges.All(IsConcave)) continue;
                    var walls = edges.Select(e => Across(e, baseFace)).Where(f => f != null).Distinct().ToList();
                    if (walls.Any(w => claimed.Contains(w.FaceIndex))) continue;
                    var wallIndices = walls.Select(w => w.FaceIndex).ToList();
                    // Everything standing on the loop: walls, and the faces beyond them up to the top.
                    var island = walls.SelectMany(w => Connected(w, (e, f) => f != baseFace && !IsConcave(e))).Distinct().ToList();
                    var tops = island.Where(f => !wallIndices.Contains(f.FaceIndex)).ToList();

                    var boss = new BossFeature
                    {
                        Index = bosses.Count,
                        BaseFace = baseFace.DuplicateFace(false),
                        BaseFaceIndex = baseFace.FaceIndex,
                        ParentFaceIndices = { baseFace.FaceIndex },
                        WallFacesIndices = wallIndices,
                        AllFaces = island.Select(f => f.DuplicateFace(false)).ToList(),
                        FaceIndices = island.Select(f => f.FaceIndex).ToList(),
                        TopFacesIndices = tops.Select(f => f.FaceIndex).ToList(),
                        TopFaces = tops.Select(f => f.DuplicateFace(false)).ToList(),
                        BossBaseCurve = loop.To3dCurve(),
                    };
                    var segments = boss.BossBaseCurve.DuplicateSegments();
                    // All straight segments give Polygonal, all arcs give Circular, and any mix
                    // gives Other.
                    boss.BossShape = segments.All(s => s.IsLinear()) ? BossShape.Polygonal
                        : segments.All(s => s.TryGetArc(out _, _tolerance)) ? BossShape.Circular : BossShape.Other;
                    boss.BossType = BossTypeOf(baseFace, walls, boss);
                    var box = BoundingBox.Empty;
                    foreach (var f in boss.AllFaces) box.Union(f.GetBoundingBox(true));
                    boss.BoundingBox = box;
                    foreach (var f in island) claimed.Add(f.FaceIndex);
                    bosses.Add(boss);
                }
            return bosses;
        }

        /// <summary>Straight walls stand square on the base; otherwise the top's size against the foot's decides.</summary>
        private BossType BossTypeOf(BrepFace baseFace, List<BrepFace> walls, BossFeature boss)
        {
            var n = Normal(baseFace);
            // |cos| below 0.1 means each flat wall's normal is more than about 84° off the base
            // normal; curved walls count as straight regardless of draft.
            if (walls.All(w => IsCurved(w) || Math.Abs(Normal(w) * n) < 0.1)) return BossType.straight;
            double foot = AreaMassProperties.Compute(boss.BossBaseCurve)?.Area ?? 0;
            double top = boss.TopFaces.Sum(f => AreaMassProperties.Compute(f)?.Area ?? 0);
            if (foot <= 0 || top <= 0) return BossType.other;
            // A foot of 100 with a top of 98 gives 0.98, so inclined, which means tilted walls of
            // unchanged size; a top of 60 gives 0.6 and, being the smaller, taperedUp.
            if (Math.Min(foot, top) / Math.Max(foot, top) >= 0.95) return BossType.inclined;
            return top < foot ? BossType.taperedUp : BossType.taperedDown;
        }

        // ---------- steps ----------

        /// <summary>Faces that still meet in inner corners, grouped; each group is a step.</summary>
        private List<StepFeature> FindSteps(HashSet<int> claimed)
        {
            var steps = new List<StepFeature>();
            var used = new HashSet<int>();
            foreach (var face in _brep.Faces)
            {
                if (claimed.Contains(face.FaceIndex) || used.Contains(face.FaceIndex)) continue;
                // A face starts a step only if at least one inner-corner edge leads to a
                // still-unclaimed face.
                if (!EdgesOf(face).Any(e => IsConcave(e) && Across(e, face) is BrepFace f && !claimed.Contains(f.FaceIndex))) continue;
                // Grows the group only through inner-corner edges into unclaimed faces.
                var group = Connected(face, (e, f) => IsConcave(e) && !claimed.Contains(f.FaceIndex));
                foreach (var f in group) used.Add(f.FaceIndex);

                var step = new StepFeature
                {
                    FaceIndices = group.Select(f => f.FaceIndex).ToList(),
                    AllFaces = group.Select(f => f.DuplicateFace(false)).ToList(),
                    FullBrep = _brep.DuplicateBrep(),
                };
                foreach (var f in group)
                {
                    var n = Normal(f);
                    // A normal at least as much along Z as along X or Y makes a base candidate:
                    // (0,0,1) qualifies, and so does (1,0,1) on the tie.
                    if (Math.Abs(n.Z) >= Math.Max(Math.Abs(n.X), Math.Abs(n.Y))) step.BaseFaceCandidateIndices.Add(f.FaceIndex);
                    // Counts group faces that share an edge with f and stand roughly perpendicular
                    // to it.
                    step.FaceConnectionCounts[f.FaceIndex] = group.Count(g => g != f
                        && EdgesOf(f).Any(e => Across(e, f) == g) && Math.Abs(Normal(g) * n) < 0.1);
                }
                var box = BoundingBox.Empty;
                foreach (var f in step.AllFaces) box.Union(f.GetBoundingBox(true));
                step.BoundingBox = box;
                // The wall loop below treats every group face except BaseFaceIndex, as it stands
                // after this call, as a wall.
                step.DetermineProperties();
                // The faces next to the walls, outside the step.
                foreach (var wall in group.Where(f => f.FaceIndex != step.BaseFaceIndex))
                    foreach (var e in EdgesOf(wall))
                        if (Across(e, wall) is BrepFace next && !step.FaceIndices.Contains(next.FaceIndex) && !step.WallAdjacentFaceIndices.Contains(next.FaceIndex))
                            step.WallAdjacentFaceIndices.Add(next.FaceIndex);
                // Claiming the group keeps its faces out of later step groups and out of the
                // contours, except the base.
                foreach (var f in group) claimed.Add(f.FaceIndex);
                steps.Add(step);
            }
            return steps;
        }
    }
}
