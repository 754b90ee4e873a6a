/*
 * Builds test solids from planar faces and extruded walls, then checks the feature side of the
 * plugin: the Create components, the checkers, the geometry-set collectors and organizer, the
 * exporter and the feature engine. Parts joins faces drawn at fixed coordinates, so expected
 * lengths, centres and heights follow directly from the drawing. FeaturesTests solves components
 * through Host and reads their outputs, and SeveralKinds builds one feature of each kind, which
 * the tool path tests reuse. Some tests set feature fields by hand and call DetermineProperties to
 * check what a feature derives on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cyrolor.Components.Analyze;
using cyrolor.Components.Debug;
using cyrolor.Components.Generate;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.Types;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static cyrolor.Tests.Host;

namespace cyrolor.Tests
{
    /// <summary>Parts drawn as a user draws them in Rhino: planar faces, extruded walls, joined.</summary>
    internal static class Parts
    {
        /// <summary>
        /// A closed rectangle at height z: five points, with the first repeated last.
        /// </summary>
        public static PolylineCurve Rect(double x0, double y0, double x1, double y1, double z) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, z), new Point3d(x1, y0, z), new Point3d(x1, y1, z), new Point3d(x0, y1, z), new Point3d(x0, y0, z) });

        /// <summary>
        /// Takes the first Brep built from the loops at 0.001 tolerance, where loops inside the
        /// first one become holes in the face.
        /// </summary>
        public static Brep Planar(params Curve[] loops) => Brep.CreatePlanarBreps(loops, 0.001)[0];

        /// <summary>
        /// Extrudes the profile straight up by height into a wall.
        /// </summary>
        public static Brep Walls(Curve profile, double height) => Surface.CreateExtrusion(profile, new Vector3d(0, 0, height)).ToBrep();

        /// <summary>
        /// Picks the first face whose normal at its domain centre and whose bounding-box centre
        /// pass the test, and returns it as a separate Brep. First throws if no face passes.
        /// </summary>
        public static Brep Face(Brep brep, Func<Vector3d, Point3d, bool> pick) =>
            brep.Faces.First(f => pick(f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid), f.GetBoundingBox(true).Center)).DuplicateFace(false);

        /// <summary>
        /// A 200×100×20 plate with a Ø20 through hole at (50,50), its wall two half-cylinders: the
        /// hole's rim is drawn as the two half circles, so that the faces share whole edges.
        /// </summary>
        public static Brep PlateWithHole()
        {
            // The bottom outline lies at Z 0, and the top is a copy of the holed bottom raised by
            // 20.
            var outline = Rect(0, 0, 200, 100, 0);
            var hole = Curve.JoinCurves(new[] { HalfCircle(0, Math.PI), HalfCircle(Math.PI, 2 * Math.PI) })[0];
            var bottom = Planar(outline, hole);
            var top = bottom.DuplicateBrep();
            top.Translate(new Vector3d(0, 0, 20));
            // The first of the joined pieces is taken as the whole plate.
            return Brep.JoinBreps(new[] { bottom, top, Walls(outline, 20), HoleWall(0, Math.PI), HoleWall(Math.PI, 2 * Math.PI) }, 0.001)[0];
        }

        /// <summary>
        /// Takes x, y, z triples and closes the loop. With n points it makes n + 1, since i % n
        /// wraps the last index back to the first; four triples give five points.
        /// </summary>
        public static PolylineCurve Polygon(params double[] xyz) =>
            new PolylineCurve(Enumerable.Range(0, xyz.Length / 3 + 1).Select(i => new Point3d(xyz[3 * (i % (xyz.Length / 3))], xyz[3 * (i % (xyz.Length / 3)) + 1], xyz[3 * (i % (xyz.Length / 3)) + 2])));

        /// <summary>
        /// The plates' hole rim at height z, joined from two half circles.
        /// </summary>
        public static Curve HoleRim(double z)
        {
            var halves = new[] { HalfCircle(0, Math.PI), HalfCircle(Math.PI, 2 * Math.PI) };
            // Translate moves each arc in place before the join.
            foreach (var h in halves) h.Translate(new Vector3d(0, 0, z));
            return Curve.JoinCurves(halves)[0];
        }

        /// <summary>
        /// The plate with its Ø20 through hole at (50,50), a 40×30 pocket 10 deep at (100,30), and
        /// a step 10 deep along its right end from x = 170.
        /// </summary>
        public static Brep SteppedPlate()
        {
            // The front face at y 0 in the XZ plane: the 200 long profile, with its last 30
            // stepped down to Z 10.
            var front = Planar(Polygon(0, 0, 0, 200, 0, 0, 200, 0, 10, 170, 0, 10, 170, 0, 20, 0, 0, 20));
            var back = front.DuplicateBrep();
            // The back face is the front moved 100 in Y.
            back.Translate(new Vector3d(0, 100, 0));
            // Each face is drawn so its edges match its neighbours'. The top keeps the hole rim
            // and the pocket opening as holes, and the pocket's floor and walls start at Z 10.
            var faces = new[]
            {
                Planar(Rect(0, 0, 200, 100, 0), HoleRim(0)),
                Planar(Rect(0, 0, 170, 100, 20), HoleRim(20), Rect(100, 30, 140, 60, 20)),
                Planar(Rect(170, 0, 200, 100, 10)),
                front, back,
                Planar(Polygon(0, 0, 0, 0, 100, 0, 0, 100, 20, 0, 0, 20)),
                Planar(Polygon(200, 0, 0, 200, 100, 0, 200, 100, 10, 200, 0, 10)),
                Planar(Polygon(170, 0, 10, 170, 100, 10, 170, 100, 20, 170, 0, 20)),
                HoleWall(0, Math.PI), HoleWall(Math.PI, 2 * Math.PI),
                Planar(Rect(100, 30, 140, 60, 10)), Walls(Rect(100, 30, 140, 60, 10), 10),
            };
            // Single throws unless the faces join into exactly one piece.
            return Brep.JoinBreps(faces, 0.001).Single();
        }

        /// <summary>
        /// An arc of the Ø20 hole circle at (50, 50, 0), from angle a0 to a1.
        /// </summary>
        public static Curve HalfCircle(double a0, double a1) => new ArcCurve(new Arc(new Circle(new Point3d(50, 50, 0), 10), new Interval(a0, a1)));

        /// <summary>
        /// A 20 high half-cylinder of the hole's wall.
        /// </summary>
        public static Brep HoleWall(double a0, double a1) => Walls(HalfCircle(a0, a1), 20);

        /// <summary>A 100×100×20 block: a 60×60 pocket 10 deep holding a 20×20 boss 5 high, and a Ø8 hole 8 deep at (10,50).</summary>
        public static Brep IslandBlock()
        {
            // The two half circles of the Ø8 hole at (10, 50), at height z.
            Curve[] Halves(double z) => new[] { 0.0, Math.PI }.Select(a => (Curve)new ArcCurve(new Arc(new Circle(new Point3d(10, 50, z), 4), new Interval(a, a + Math.PI)))).ToArray();
            var faces = new List<Brep>
            {
                Planar(Rect(0, 0, 100, 100, 0)),
                Planar(Rect(0, 0, 100, 100, 20), Rect(20, 20, 80, 80, 20), Curve.JoinCurves(Halves(20))[0]),
                Walls(Rect(0, 0, 100, 100, 0), 20),
                Walls(Rect(20, 20, 80, 80, 10), 10),
                Planar(Rect(20, 20, 80, 80, 10), Rect(40, 40, 60, 60, 10)),
                Walls(Rect(40, 40, 60, 60, 10), 5),
                Planar(Rect(40, 40, 60, 60, 15)),
                Planar(Curve.JoinCurves(Halves(12))[0]),
            };
            // The hole's walls rise 8 from its floor at Z 12 to the top at 20.
            faces.AddRange(Halves(12).Select(h => Walls(h, 8)));
            // Single requires the faces to join into one solid.
            return Brep.JoinBreps(faces, 0.001).Single();
        }
    }

    /// <summary>The feature and geometry-set components, each solved as Grasshopper solves it.</summary>
    public class FeaturesTests
    {
        /// <summary>
        /// Reads the one item on an output, which is the feature output 1 by default. Single throws
        /// on none or on more than one.
        /// </summary>
        private static T Feature<T>(GH_Component c, int output = 1) => (T)Out(c, output).Single();

        [Fact]
        public void FaceContourOfATopFaceWithAHole()
        {
            // The plate's top face, picked by its upward normal.
            var top = Parts.Face(Parts.PlateWithHole(), (n, c) => n.Z > 0.5);
            var fc = Feature<FaceContourFeature>(Solve(new CreateFaceContourFeatureComponent(), top));
            Assert.Equal((FaceContourType.PlanarWithFeatures, FeatureType.FaceContour), (fc.OuterContourType, fc.FeatureType));
            // The outer loop is the 200 by 100 rectangle: 2 × (200 + 100) = 600.
            Assert.Equal(600, fc.FaceExteriorCurve.GetLength(), 9);
            Assert.True(fc.FaceInteriorCurves.Single().TryGetCircle(out Circle hole));
            // The inner loop is the Ø20 hole at the top, Z 20.
            Assert.Equal((10.0, new Point3d(50, 50, 20)), (hole.Radius, hole.Center));
            // The top is reached from above, so its access vector points down.
            Assert.Equal(new Vector3d(0, 0, -1), fc.FaceAccessVectors.Single().AccessVector);
            Assert.True(fc.IsCutableBySaw);
        }

        [Fact]
        public void HoleFromItsWallsAndParentFace()
        {
            var plate = Parts.PlateWithHole();
            var walls = new List<Brep> { Parts.HoleWall(0, Math.PI), Parts.HoleWall(Math.PI, 2 * Math.PI) };
            // The two half-cylinder walls, with the top face as the parent.
            var hole = Feature<HoleFeature>(Solve(new CreateHoleFeatureComponent(), walls, Parts.Face(plate, (n, c) => n.Z > 0.5)));
            Assert.Equal((HoleShape.Circular, HoleType.straight, FeatureType.Hole), (hole.HoleShape, hole.HoleType, hole.FeatureType));
            Assert.True(hole.HoleStartCurve.TryGetCircle(out Circle start));
            Assert.True(hole.HoleEndCurve.TryGetCircle(out Circle end));
            // The hole runs from Z 20 at the top down to Z 0, with radius 10.
            Assert.Equal((20.0, 0.0, 10.0), (start.Center.Z, end.Center.Z, start.Radius));
            Assert.Equal(new Vector3d(0, 0, -1), hole.HoleAxis);
            // The single parent passed in gets index 0.
            Assert.Equal(new[] { 0 }, hole.ParentFaceIndices);
            // A through hole can be reached from both ends.
            Assert.True(hole.FaceAccessVectors.Single().isBidirectional);
        }

        [Fact]
        public void PocketFromFloorAndWalls()
        {
            // A 40×30 floor at (60, 30) and Z 10, with walls 10 high.
            var floor = Parts.Planar(Parts.Rect(60, 30, 100, 60, 10));
            var walls = Parts.Walls(Parts.Rect(60, 30, 100, 60, 10), 10);
            var wallFaces = walls.Faces.Select(f => f.DuplicateFace(false)).ToList();
            var pocket = Feature<PocketFeature>(Solve(new CreatePocketFeatureComponent(), floor, wallFaces));
            // The four wall faces are kept apart from the floor.
            Assert.Equal((PocketShape.Rectangular, PocketType.straight, PocketBaseShape.Flat, 4), (pocket.PocketShape, pocket.PocketType, pocket.PocketBaseShape, pocket.OtherFaces.Count));
            Assert.True(pocket.PocketEdgeLoopCurve.IsClosed);
            // The edge loop is the opening at Z 20, the top of the walls: 2 × (40 + 30) = 140.
            Assert.Equal((140.0, 20.0), (pocket.PocketEdgeLoopCurve.GetLength(), pocket.PocketEdgeLoopCurve.PointAtStart.Z));
            Assert.Equal(new Vector3d(0, 0, -1), pocket.PocketAxis);
            Assert.Equal(20, pocket.OffsetedBaseFaceCurve.PointAtStart.Z, 9);
        }
    
        /// <summary>A contour, a hole, a pocket and a boss, as the Create components and the engine make them.</summary>
        internal static List<IFeatureBase> SeveralKinds()
        {
            // The order is fixed because other tests index into it: contours of the top and the
            // front, then the hole, the pocket and the boss.
            var plate = Parts.PlateWithHole();
            var top = Parts.Face(plate, (n, c) => n.Z > 0.5);
            var front = Parts.Face(plate, (n, c) => n.Y < -0.5);
            var features = new List<IFeatureBase>
            {
                Feature<FaceContourFeature>(Solve(new CreateFaceContourFeatureComponent(), top)),
                Feature<FaceContourFeature>(Solve(new CreateFaceContourFeatureComponent(), front)),
                Feature<HoleFeature>(Solve(new CreateHoleFeatureComponent(), new List<Brep> { Parts.HoleWall(0, Math.PI), Parts.HoleWall(Math.PI, 2 * Math.PI) }, top)),
            };
            var floor = Parts.Planar(Parts.Rect(60, 30, 100, 60, 10));
            var walls = Parts.Walls(Parts.Rect(60, 30, 100, 60, 10), 10).Faces.Select(f => f.DuplicateFace(false)).ToList();
            features.Add(Feature<PocketFeature>(Solve(new CreatePocketFeatureComponent(), floor, walls)));
            // The boss is set up by hand with index 3, based on the top face, with the hole as its
            // sibling 0.
            features.Add(new BossFeature { Index = 3, BaseFace = top, BaseFaceIndex = 1, AllFaces = { top }, FaceIndices = { 1 }, TopFaces = { floor }, BossBaseCurve = Parts.Rect(60, 30, 100, 60, 20), BossSiblingFeatures = { [0] = features[2] } });
            return features;
        }

        [Fact]
        public void CheckersLogEachKindAndItsGeometry()
        {
            var features = SeveralKinds();
            // One branch per feature gives five in all, and branch 2 holds the hole.
            var all = Solve(new FeatureCheckerComponent(), features).Params.Output[0].VolatileData;
            Assert.Equal(5, all.PathCount);
            Assert.Contains("  HoleShape: Circular", all.get_Branch(new GH_Path(2)).Cast<GH_String>().Select(g => g.Value));

            var contour = Solve(new FaceContourFeatureCheckerComponent(), features);
            // The two contours get one branch each on output 1.
            Assert.Equal(2, contour.Params.Output[1].VolatileData.PathCount);
            Assert.Contains("OuterContourType: PlanarWithFeatures", Out(contour, 0));
            Assert.Single(Out(contour, 4));

            var hole = Solve(new HoleFeatureCheckerComponent(), features);
            Assert.Equal(new Vector3d(0, 0, -1), Out<Vector3d>(hole, 3));
            Assert.Equal(2, Out(hole, 4).Count);
            Assert.Contains("Total hole features: 1", Out(hole, 0));

            var pocket = Solve(new PocketFeatureCheckerComponent(), features);
            Assert.Contains("PocketShape: Rectangular", Out(pocket, 0));
            Assert.Equal((4, 5), (Out(pocket, 6).Count, Out(pocket, 7).Count));

            var boss = Solve(new BossFeatureCheckerComponent(), features);
            // The boss lists its hole sibling by index and kind.
            Assert.Contains("  Sibling[0]: Hole", Out(boss, 0));
            Assert.Single(Out(boss, 5));
        }

        [Fact]
        public void GeometryCollectorsBuildGeometrySets()
        {
            var sheets = new GH_Structure<GH_Rectangle>();
            // One 200×100 sheet and one 200 long cut line, both on {0}.
            sheets.Append(new GH_Rectangle(new Rectangle3d(Plane.WorldXY, 200, 100)), new GH_Path(0));
            var cuts = new GH_Structure<GH_Curve>();
            cuts.Append(new GH_Curve(new LineCurve(Point3d.Origin, new Point3d(200, 0, 0))), new GH_Path(0));
            var set = Out<GeometrySet>(Solve(new GeometryCollectorComponent(), sheets, cuts), 0);
            // The summary counts only what was given.
            Assert.Equal("1 sheets, 1 cuts", set.GetSummary());
            // An empty sheet tree draws exactly one warning.
            Assert.Single(Messages(Solve(new GeometryCollectorComponent(), new GH_Structure<GH_Rectangle>()), GH_RuntimeMessageLevel.Warning));

            var features = new GH_Structure<GH_Feature>();
            // All five features go on one branch, with the same sheet.
            foreach (var f in SeveralKinds()) features.Append(new GH_Feature(f), new GH_Path(0));
            var c = Solve(new FeatureGeometryCollectorComponent(), sheets, features);
            var fromFeatures = Out<GeometrySet>(c, 0);
            // The top face (horizontal, with a hole) gives no cut; the front face gives its top and bottom edges.
            Assert.Equal("1 sheets, 1 cuts, 1 surfaces, 1 circles", fromFeatures.GetSummary());
            Assert.Equal((20.0, 0.0), (Out<Curve>(c, 2).PointAtStart.Z, Out<Curve>(c, 3).PointAtStart.Z));
            // Outputs 8 and 9 hold the hole's circles at the top and at the bottom.
            Assert.Equal((new Point3d(50, 50, 20), new Point3d(50, 50, 0)), (Out<Circle>(c, 8).Center, Out<Circle>(c, 9).Center));
            Assert.Equal(3, c.Params.Output[10].VolatileData.PathCount);

            var merged = Out<GeometrySet>(Solve(new MergeGeometrySetsComponent(), new List<GeometrySet> { set, fromFeatures }), 0);
            // The merged set is grouped, and each source set's cut lines take their own group
            // under sheet 0.
            Assert.True(merged.HasGroups);
            Assert.Equal(new[] { "{0;0}", "{0;1}" }, merged.CutLines.Paths.Select(p => p.ToString()));
        }

        [Fact]
        public void SheetOrganizerMovesPartsToTheirSheet()
        {
            // Two 100×100 sheets, at X 0 and at X 300.
            var sheets = new List<Rectangle3d> { new Rectangle3d(Plane.WorldXY, 100, 100), new Rectangle3d(new Plane(new Point3d(300, 0, 0), Vector3d.ZAxis), 100, 100) };
            // One cut lies on the second sheet, one on the first, and one on neither.
            var cuts = new List<Curve> { new LineCurve(new Point3d(310, 10, 0), new Point3d(390, 10, 0)), new LineCurve(new Point3d(10, 10, 0), new Point3d(20, 10, 0)), new LineCurve(new Point3d(1000, 0, 0), new Point3d(1010, 0, 0)) };
            var drills = new List<Point3d> { new Point3d(350, 50, 0) };
            var c = Solve(new SheetGeometryOrganizerComponent(), sheets, null, cuts, null, null, null, drills);
            var cutTree = c.Params.Output[2].VolatileData;
            // The cut at (310, 10) is moved with its sheet to the origin: less 300, it starts at
            // (10, 10).
            Assert.Equal(new Point3d(10, 10, 0), ((GH_Curve)cutTree.get_Branch(new GH_Path(1))[0]).Value.PointAtStart);
            Assert.Single(cutTree.get_Branch(new GH_Path(0)));
            Assert.Equal(new Point3d(50, 50, 0), ((GH_Point)c.Params.Output[6].VolatileData.get_Branch(new GH_Path(1))[0]).Value);
            // Output 11 gives each sheet's move to the origin.
            Assert.Equal(new[] { new Vector3d(0, 0, 0), new Vector3d(-300, 0, 0) }, Out(c, 11).Cast<Vector3d>());
            // The cut at X 1000 fits no sheet and is reported last.
            Assert.Equal("⚠ 1 item(s) not contained in any sheet (skipped).", Out(c, 12).Last());
        }
    
        [Fact]
        public void ConcaveEdgesAreTheInnerCornersOfAStep()
        {
            // A 100×50×20 block with a 40 wide, 10 deep step cut from its top right.
            var profile = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 0, 10), new Point3d(60, 0, 10), new Point3d(60, 0, 20), new Point3d(0, 0, 20), new Point3d(0, 0, 0) });
            var front = Parts.Planar(profile);
            var back = front.DuplicateBrep();
            back.Translate(new Vector3d(0, 50, 0));
            // The front, the back and the extruded sides join into one closed solid.
            var block = Brep.JoinBreps(new[] { front, back, Surface.CreateExtrusion(profile, new Vector3d(0, 50, 0)).ToBrep() }, 0.001).Single();
            Assert.True(block.IsSolid);
            // Finds the one edge whose midpoint lies at (x, 25, z) on the mid plane.
            BrepEdge EdgeAt(double x, double z) => block.Edges.Single(e => e.PointAtNormalizedLength(0.5).DistanceTo(new Point3d(x, 25, z)) < 1e-6);
            // Tests an edge against its two adjacent faces.
            bool Concave(BrepEdge e) { var f = e.AdjacentFaces(); return GeometryCalculations.IsConcaveEdge(e, block.Faces[f[0]], block.Faces[f[1]], null, false); }
            // The step's inner corner, where its floor meets its wall, is concave; the top corner
            // above it and the right end's top corner are not.
            Assert.True(Concave(EdgeAt(60, 10)));
            Assert.False(Concave(EdgeAt(60, 20)));
            Assert.False(Concave(EdgeAt(100, 10)));
            // The step floor at Z 10 faces up.
            Assert.Equal(new Vector3d(0, 0, 1), GeometryCalculations.GetFaceNormal(Parts.Face(block, (n, c) => n.Z > 0.5 && c.Z < 15)));
            // A null face gives an invalid normal instead of throwing.
            Assert.False(GeometryCalculations.GetFaceNormal(null).IsValid);
        }

        [Fact]
        public void BlindHoleEndsAtItsBottom()
        {
            // A Ø10 rim at Z 20, with its floor 8 below at Z 12.
            var rim = new ArcCurve(new Circle(new Point3d(50, 50, 20), 5));
            var bottom = new ArcCurve(new Circle(new Point3d(50, 50, 12), 5));
            var hole = new HoleFeature { HoleStartCurve = rim, BaseFace = Parts.Planar(bottom), AllFaces = { Parts.Walls(bottom, 8) } };
            // The hole's end, shape, axis and access are all derived from the faces given.
            hole.DetermineProperties();
            Assert.Equal(12, hole.HoleEndCurve.PointAtStart.Z, 9);
            Assert.Equal((HoleShape.Circular, HoleType.straight, new Vector3d(0, 0, -1)), (hole.HoleShape, hole.HoleType, hole.HoleAxis));
            // A blind hole is reached only from its rim.
            Assert.False(hole.FaceAccessVectors.Single().isBidirectional);

            // A rim alone points its axis into the walls.
            var single = new HoleFeature { HoleStartCurve = rim, AllFaces = { Parts.Walls(bottom, 8) } };
            // No base face is given this time.
            single.DetermineProperties();
            Assert.Equal(new Vector3d(0, 0, -1), single.HoleAxis);
        }

        [Fact]
        public void CircularPocketBecomesCircles()
        {
            var circle = new Circle(new Point3d(100, 50, 10), 15);
            // A Ø30 circle at Z 10 drawn as two half arcs, each extruded into a wall 10 high.
            var halves = new[] { new ArcCurve(new Arc(circle, new Interval(0, Math.PI))), new ArcCurve(new Arc(circle, new Interval(Math.PI, 2 * Math.PI))) };
            var floor = Parts.Planar(Curve.JoinCurves(halves)[0]);
            var pocket = Feature<PocketFeature>(Solve(new CreatePocketFeatureComponent(), floor, halves.Select(h => Parts.Walls(h, 10)).ToList()));
            Assert.Equal(PocketShape.Circular, pocket.PocketShape);
            var builder = new GeometrySetBuilder();
            builder.Process(pocket, new GH_Path(0), new GH_Path(0, 0));
            var top = ((GH_Circle)builder.TopCircles.get_Branch(new GH_Path(0)).Single()).Value;
            // The top circle keeps the radius of 15 and sits at the top of the walls, Z 20.
            Assert.Equal((15.0, 20.0), (top.Radius, top.Center.Z));
            Assert.Empty(builder.Warnings);
        }
    
        [Fact]
        public void ExtractBrepFeaturesFindsHolePocketStepAndFaces()
        {
            var box = new Box(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10), new Interval(0, 10)).ToBrep();
            // The null Brep between two solids checks that it leaves only its own branch empty
            // while the others are still solved.
            var c = Solve(new ExtractBFeaturesComponent(), new List<Brep> { Parts.SteppedPlate(), null, box });
            var features = c.Params.Output[1].VolatileData.get_Branch(new GH_Path(0)).Cast<GH_Feature>().Select(g => g.Value).ToList();
            var contours = features.OfType<FaceContourFeature>().ToList();
            // There are seven contours, each on a different base face.
            Assert.Equal(7, contours.Count);
            Assert.Equal(contours.Count, contours.Select(f => f.BaseFaceIndex).Distinct().Count());
            // The top is the contour whose face starts at Z 20.
            int top = contours.Single(f => f.BaseFace.GetBoundingBox(true).Min.Z == 20).BaseFaceIndex;

            var hole = features.OfType<HoleFeature>().Single();
            // The hole has two wall faces and the top as its one parent.
            Assert.Equal((HoleShape.Circular, 2, top), (hole.HoleShape, hole.AllFaces.Count, hole.ParentFaceIndices.Single()));
            Assert.Equal((20.0, 0.0), (hole.HoleStartCurve.PointAtStart.Z, hole.HoleEndCurve.PointAtStart.Z));

            var pocket = features.OfType<PocketFeature>().Single();
            Assert.Equal((PocketShape.Rectangular, PocketType.straight, PocketBaseShape.Flat, top), (pocket.PocketShape, pocket.PocketType, pocket.PocketBaseShape, pocket.ParentFaceIndex));
            // The pocket's five faces are its floor at Z 10 and its four walls.
            Assert.Equal((5, 10.0), (pocket.AllFaces.Count, pocket.BaseFaces[0].GetBoundingBox(true).Max.Z));
            Assert.Equal(140, pocket.PocketEdgeLoopCurve.GetLength(), 9);

            var step = features.OfType<StepFeature>().Single();
            Assert.Equal(10, step.BaseFace.GetBoundingBox(true).Max.Z, 9);
            // A copy keys its walls by its own faces.
            var copy = (StepFeature)step.Clone();
            // The clone's dictionary key is its own base face, not the original's.
            Assert.Contains(copy.BaseAndWallFacesPair.Keys.Single(), copy.AllFaces);
            Assert.Same(copy.BaseFace, copy.BaseAndWallFacesPair.Keys.Single());
            Assert.Contains(step.BaseFaceIndex, contours.Select(f => f.BaseFaceIndex));
            Assert.Contains(top, step.WallAdjacentFaceIndices);
            // Geometry per feature: {brep;feature}, the contours' faces one each, the others all theirs.
            int Faces(int output) => c.Params.Output[output].VolatileData.Paths.Where(p => p[0] == 0).Sum(p => c.Params.Output[output].VolatileData.get_Branch(p).Count);
            Assert.Equal((7, 2, 5, 2), (Faces(2), Faces(3), Faces(4), Faces(6)));

            // A plain box is six faces, nothing else; the null Brep's branch stays empty.
            var boxFeatures = c.Params.Output[1].VolatileData.get_Branch(new GH_Path(2)).Cast<GH_Feature>().Select(g => g.Value).ToList();
            // All six faces of the box become contours.
            Assert.Equal(6, boxFeatures.OfType<FaceContourFeature>().Count());
            Assert.Equal(6, boxFeatures.Count);
            // The null Brep's path {1} has no branch at all, so get_Branch returns null.
            Assert.Null(c.Params.Output[1].VolatileData.get_Branch(new GH_Path(1)));
        }

        [Fact]
        public void StepExporterListsAndWritesSheetFiles()
        {
            var sheets = new GH_Structure<GH_Rectangle>();
            var drills = new GH_Structure<GH_Point>();
            var circles = new GH_Structure<GH_Circle>();
            var walls = new GH_Structure<GH_Brep>();
            var pads = new GH_Structure<GH_Point>();
            for (int s = 0; s < 2; s++)
            {
                // Two 800×600 sheets, the second 1000 to the right, each with a 10 cube as its
                // walls.
                sheets.Append(new GH_Rectangle(new Rectangle3d(new Plane(new Point3d(1000 * s, 0, 0), Vector3d.ZAxis), 800, 600)), new GH_Path(s));
                walls.Append(new GH_Brep(new Box(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10), new Interval(0, 10)).ToBrep()), new GH_Path(s));
            }
            drills.Append(new GH_Point(new Point3d(10, 20, 18)), new GH_Path(0));
            circles.Append(new GH_Circle(new Circle(new Point3d(50, 50, 18), 6)), new GH_Path(1));
            // Five pads on sheet {1}, spaced 100 apart along X.
            for (int i = 0; i < 5; i++) pads.Append(new GH_Point(new Point3d(i * 100, 5, 0)), new GH_Path(1));
            var dir = TempDir();

            // Without the write flag the component only lists a summary per sheet and the planned
            // file paths, and it creates no folder.
            var dry = Solve(new StepExporterComponent(), dir, sheets, walls, null, null, null, null, drills, null, circles, null, pads);
            Assert.Equal(new[] { "Sheet1: sheet(800.0x600.0) walls(1) drill(1)", "Sheet2: sheet(800.0x600.0) walls(1) topCir(1) pads(5)" }, Out(dry, 1));
            Assert.Contains(System.IO.Path.Combine(dir, "Sheet2", "pad_positions.csv"), Out(dry, 0));
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(dir, "Sheet1")));

            // Sheets follow their path numbers, {2} before {10}.
            var numbered = new GH_Structure<GH_Rectangle>();
            numbered.Append(new GH_Rectangle(new Rectangle3d(Plane.WorldXY, 800, 600)), new GH_Path(2));
            numbered.Append(new GH_Rectangle(new Rectangle3d(Plane.WorldXY, 100, 100)), new GH_Path(10));
            // Sheets are named Sheet1 and Sheet2 in path-number order, so {2} comes before {10}.
            Assert.Equal(new[] { "Sheet1: sheet(800.0x600.0)", "Sheet2: sheet(100.0x100.0)" }, Out(Solve(new StepExporterComponent(), dir, numbered), 1));

            // Console output is captured for the STEP message, and the finally block restores it
            // even if the solve throws.
            var console = new System.IO.StringWriter();
            var previous = Console.Out;
            Console.SetOut(console);
            // Here the write flag is passed after the "Sheet" prefix.
            try { Solve(new StepExporterComponent(), dir, sheets, walls, null, null, null, null, drills, null, circles, null, pads, "Sheet", true); }
            finally { Console.SetOut(previous); }
            string Read(params string[] parts) => System.IO.File.ReadAllText(System.IO.Path.Combine(new[] { dir }.Concat(parts).ToArray()));
            // sheet.json records the second sheet's origin at X 1000.
            Assert.Contains("\"origin\": { \"x\": 1000.000, \"y\": 0.000, \"z\": 0.000 }", Read("Sheet2", "sheet.json"));
            // Drill points are written with a downward normal.
            Assert.Contains("{ \"x\": 10.000, \"y\": 20.000, \"z\": 18.000, \"nx\": 0.0000, \"ny\": 0.0000, \"nz\": -1.0000 }", Read("Sheet1", "drill_points.json"));
            Assert.Contains("\"r\": 6.000", Read("Sheet2", "top_circles.json"));
            // The expected rows put four pads on rail 1 and the fifth on rail 2, both numbered
            // from 1.
            Assert.Equal(new[] { "Sheet,Rail,Pad,X,Y", "2,1,1,0.00,5.00", "2,1,2,100.00,5.00", "2,1,3,200.00,5.00", "2,1,4,300.00,5.00", "2,2,1,400.00,5.00" },
                Read("Sheet2", "pad_positions.csv").Trim().Split('\n').Select(l => l.Trim()));
            // An output folder is made for each sheet.
            Assert.True(System.IO.Directory.Exists(System.IO.Path.Combine(dir, "Sheet1", "output")));
            // STEP export needs Rhino: the .stp files are not written, and the stand-in says so.
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(dir, "Sheet1", "walls.stp")));
            Assert.Contains("walls.stp was not written", console.ToString());
        }
    
        [Fact]
        public void EngineFindsAnIslandBossAndABlindHole()
        {
            // The island block must join into a solid before the engine sees it.
            var block = Parts.IslandBlock();
            Assert.True(block.IsSolid);
            var engine = new FeatureEngine.FeatureEngine(block, null);
            engine.ExtractFeatures();

            var pocket = engine.ExtractedFeatures.OfType<PocketFeature>().Single();
            Assert.True(pocket.HasIsland);
            // The island flag survives Clone.
            Assert.True(((PocketFeature)pocket.Clone()).HasIsland);
            var boss = engine.ExtractedFeatures.OfType<BossFeature>().Single();
            // The boss stands on the pocket floor and is straight and polygonal.
            Assert.Equal((pocket.BaseFacesIndices.Single(), BossShape.Polygonal, BossType.straight), (boss.BaseFaceIndex, boss.BossShape, boss.BossType));
            // The boss has four walls, a top at Z 15, and a base curve of 4 × 20 = 80.
            Assert.Equal((4, 15.0, 80.0), (boss.WallFacesIndices.Count, boss.TopFaces.Single().GetBoundingBox(true).Min.Z, boss.BossBaseCurve.GetLength()));

            var hole = engine.ExtractedFeatures.OfType<HoleFeature>().Single();
            Assert.NotNull(hole.BaseFace);
            // The hole runs from the top at 20 down to its floor at 12 and is reached only from
            // above.
            Assert.Equal((20.0, 12.0, false), (hole.HoleStartCurve.PointAtStart.Z, hole.HoleEndCurve.PointAtStart.Z, hole.FaceAccessVectors.Single().isBidirectional));
            // The top, the bottom and the four sides; the hole's floor belongs to the hole.
            Assert.Equal(6, engine.ExtractedFeatures.OfType<FaceContourFeature>().Count());
            Assert.Empty(engine.ExtractedFeatures.OfType<StepFeature>());

            // Three faces, none on the Z axis: the largest is the base, counted or not.
            var floor = Parts.Planar(Parts.Rect(0, 0, 100, 100, 10));
            // A 100×100 floor at Z 10, with two upright triangles on its X = 0 and Y = 0 edges;
            // only faces 1 and 2 get connection counts.
            var three = new StepFeature { AllFaces = { floor, Parts.Planar(Parts.Polygon(0, 0, 10, 0, 100, 10, 0, 100, 20)), Parts.Planar(Parts.Polygon(0, 0, 10, 100, 0, 10, 100, 0, 20)) }, FaceIndices = { 0, 1, 2 }, FaceConnectionCounts = { [1] = 1, [2] = 1 } };
            three.DetermineProperties();
            // The base must be the very floor Brep passed in, not a copy of it.
            Assert.Same(floor, three.BaseFace);
        }
    }
}
