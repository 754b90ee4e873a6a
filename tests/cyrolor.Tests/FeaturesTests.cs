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
        public static PolylineCurve Rect(double x0, double y0, double x1, double y1, double z) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, z), new Point3d(x1, y0, z), new Point3d(x1, y1, z), new Point3d(x0, y1, z), new Point3d(x0, y0, z) });

        public static Brep Planar(params Curve[] loops) => Brep.CreatePlanarBreps(loops, 0.001)[0];

        public static Brep Walls(Curve profile, double height) => Surface.CreateExtrusion(profile, new Vector3d(0, 0, height)).ToBrep();

        public static Brep Face(Brep brep, Func<Vector3d, Point3d, bool> pick) =>
            brep.Faces.First(f => pick(f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid), f.GetBoundingBox(true).Center)).DuplicateFace(false);

        /// <summary>
        /// A 200×100×20 plate with a Ø20 through hole at (50,50), its wall two half-cylinders: the
        /// hole's rim is drawn as the two half circles, so that the faces share whole edges.
        /// </summary>
        public static Brep PlateWithHole()
        {
            var outline = Rect(0, 0, 200, 100, 0);
            var hole = Curve.JoinCurves(new[] { HalfCircle(0, Math.PI), HalfCircle(Math.PI, 2 * Math.PI) })[0];
            var bottom = Planar(outline, hole);
            var top = bottom.DuplicateBrep();
            top.Translate(new Vector3d(0, 0, 20));
            return Brep.JoinBreps(new[] { bottom, top, Walls(outline, 20), HoleWall(0, Math.PI), HoleWall(Math.PI, 2 * Math.PI) }, 0.001)[0];
        }

        public static Curve HalfCircle(double a0, double a1) => new ArcCurve(new Arc(new Circle(new Point3d(50, 50, 0), 10), new Interval(a0, a1)));

        public static Brep HoleWall(double a0, double a1) => Walls(HalfCircle(a0, a1), 20);
    }

    /// <summary>The feature and geometry-set components, each solved as Grasshopper solves it.</summary>
    public class FeaturesTests
    {
        private static T Feature<T>(GH_Component c, int output = 1) => (T)Out(c, output).Single();

        [Fact]
        public void FaceContourOfATopFaceWithAHole()
        {
            var top = Parts.Face(Parts.PlateWithHole(), (n, c) => n.Z > 0.5);
            var fc = Feature<FaceContourFeature>(Solve(new CreateFaceContourFeatureComponent(), top));
            Assert.Equal((FaceContourType.PlanarWithFeatures, FeatureType.FaceContour), (fc.OuterContourType, fc.FeatureType));
            Assert.Equal(600, fc.FaceExteriorCurve.GetLength(), 9);
            Assert.True(fc.FaceInteriorCurves.Single().TryGetCircle(out Circle hole));
            Assert.Equal((10.0, new Point3d(50, 50, 20)), (hole.Radius, hole.Center));
            Assert.Equal(new Vector3d(0, 0, -1), fc.FaceAccessVectors.Single().AccessVector);
            Assert.True(fc.IsCutableBySaw);
        }

        [Fact]
        public void HoleFromItsWallsAndParentFace()
        {
            var plate = Parts.PlateWithHole();
            var walls = new List<Brep> { Parts.HoleWall(0, Math.PI), Parts.HoleWall(Math.PI, 2 * Math.PI) };
            var hole = Feature<HoleFeature>(Solve(new CreateHoleFeatureComponent(), walls, Parts.Face(plate, (n, c) => n.Z > 0.5)));
            Assert.Equal((HoleShape.Circular, HoleType.straight, FeatureType.Hole), (hole.HoleShape, hole.HoleType, hole.FeatureType));
            Assert.True(hole.HoleStartCurve.TryGetCircle(out Circle start));
            Assert.True(hole.HoleEndCurve.TryGetCircle(out Circle end));
            Assert.Equal((20.0, 0.0, 10.0), (start.Center.Z, end.Center.Z, start.Radius));
            Assert.Equal(new Vector3d(0, 0, -1), hole.HoleAxis);
            Assert.Equal(new[] { 0 }, hole.ParentFaceIndices);
            Assert.True(hole.FaceAccessVectors.Single().isBidirectional);
        }

        [Fact]
        public void PocketFromFloorAndWalls()
        {
            var floor = Parts.Planar(Parts.Rect(60, 30, 100, 60, 10));
            var walls = Parts.Walls(Parts.Rect(60, 30, 100, 60, 10), 10);
            var wallFaces = walls.Faces.Select(f => f.DuplicateFace(false)).ToList();
            var pocket = Feature<PocketFeature>(Solve(new CreatePocketFeatureComponent(), floor, wallFaces));
            Assert.Equal((PocketShape.Rectangular, PocketBaseShape.None, 4), (pocket.PocketShape, pocket.PocketBaseShape, pocket.OtherFaces.Count));
            Assert.True(pocket.PocketEdgeLoopCurve.IsClosed);
            Assert.Equal((140.0, 20.0), (pocket.PocketEdgeLoopCurve.GetLength(), pocket.PocketEdgeLoopCurve.PointAtStart.Z));
            Assert.Equal(new Vector3d(0, 0, -1), pocket.PocketAxis);
            Assert.Equal(20, pocket.OffsetedBaseFaceCurve.PointAtStart.Z, 9);
        }
    
        /// <summary>A contour, a hole, a pocket and a boss, as the Create components and the engine make them.</summary>
        internal static List<IFeatureBase> SeveralKinds()
        {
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
            features.Add(new BossFeature { Index = 3, BaseFace = top, BaseFaceIndex = 1, AllFaces = { top }, FaceIndices = { 1 }, TopFaces = { floor }, BossBaseCurve = Parts.Rect(60, 30, 100, 60, 20), BossSiblingFeatures = { [0] = features[2] } });
            return features;
        }

        [Fact]
        public void CheckersLogEachKindAndItsGeometry()
        {
            var features = SeveralKinds();
            var all = Solve(new FeatureCheckerComponent(), features).Params.Output[0].VolatileData;
            Assert.Equal(5, all.PathCount);
            Assert.Contains("  HoleShape: Circular", all.get_Branch(new GH_Path(2)).Cast<GH_String>().Select(g => g.Value));

            var contour = Solve(new FaceContourFeatureCheckerComponent(), features);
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
            Assert.Contains("  Sibling[0]: Hole", Out(boss, 0));
            Assert.Single(Out(boss, 5));
        }

        [Fact]
        public void GeometryCollectorsBuildGeometrySets()
        {
            var sheets = new GH_Structure<GH_Rectangle>();
            sheets.Append(new GH_Rectangle(new Rectangle3d(Plane.WorldXY, 200, 100)), new GH_Path(0));
            var cuts = new GH_Structure<GH_Curve>();
            cuts.Append(new GH_Curve(new LineCurve(Point3d.Origin, new Point3d(200, 0, 0))), new GH_Path(0));
            var set = Out<GeometrySet>(Solve(new GeometryCollectorComponent(), sheets, cuts), 0);
            Assert.Equal("1 sheets, 1 cuts", set.GetSummary());
            Assert.Single(Messages(Solve(new GeometryCollectorComponent(), new GH_Structure<GH_Rectangle>()), GH_RuntimeMessageLevel.Warning));

            var features = new GH_Structure<GH_Feature>();
            foreach (var f in SeveralKinds()) features.Append(new GH_Feature(f), new GH_Path(0));
            var c = Solve(new FeatureGeometryCollectorComponent(), sheets, features);
            var fromFeatures = Out<GeometrySet>(c, 0);
            // The top face (horizontal, with a hole) gives no cut; the front face gives its top and bottom edges.
            Assert.Equal("1 sheets, 1 cuts, 1 surfaces, 1 circles", fromFeatures.GetSummary());
            Assert.Equal((20.0, 0.0), (Out<Curve>(c, 2).PointAtStart.Z, Out<Curve>(c, 3).PointAtStart.Z));
            Assert.Equal((new Point3d(50, 50, 20), new Point3d(50, 50, 0)), (Out<Circle>(c, 8).Center, Out<Circle>(c, 9).Center));
            Assert.Equal(3, c.Params.Output[10].VolatileData.PathCount);

            var merged = Out<GeometrySet>(Solve(new MergeGeometrySetsComponent(), new List<GeometrySet> { set, fromFeatures }), 0);
            Assert.True(merged.HasGroups);
            Assert.Equal(new[] { "{0;0}", "{0;1}" }, merged.CutLines.Paths.Select(p => p.ToString()));
        }

        [Fact]
        public void SheetOrganizerMovesPartsToTheirSheet()
        {
            var sheets = new List<Rectangle3d> { new Rectangle3d(Plane.WorldXY, 100, 100), new Rectangle3d(new Plane(new Point3d(300, 0, 0), Vector3d.ZAxis), 100, 100) };
            var cuts = new List<Curve> { new LineCurve(new Point3d(310, 10, 0), new Point3d(390, 10, 0)), new LineCurve(new Point3d(10, 10, 0), new Point3d(20, 10, 0)), new LineCurve(new Point3d(1000, 0, 0), new Point3d(1010, 0, 0)) };
            var drills = new List<Point3d> { new Point3d(350, 50, 0) };
            var c = Solve(new SheetGeometryOrganizerComponent(), sheets, null, cuts, null, null, null, drills);
            var cutTree = c.Params.Output[2].VolatileData;
            Assert.Equal(new Point3d(10, 10, 0), ((GH_Curve)cutTree.get_Branch(new GH_Path(1))[0]).Value.PointAtStart);
            Assert.Single(cutTree.get_Branch(new GH_Path(0)));
            Assert.Equal(new Point3d(50, 50, 0), ((GH_Point)c.Params.Output[6].VolatileData.get_Branch(new GH_Path(1))[0]).Value);
            Assert.Equal(new[] { new Vector3d(0, 0, 0), new Vector3d(-300, 0, 0) }, Out(c, 11).Cast<Vector3d>());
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
            var block = Brep.JoinBreps(new[] { front, back, Surface.CreateExtrusion(profile, new Vector3d(0, 50, 0)).ToBrep() }, 0.001).Single();
            Assert.True(block.IsSolid);
            BrepEdge EdgeAt(double x, double z) => block.Edges.Single(e => e.PointAtNormalizedLength(0.5).DistanceTo(new Point3d(x, 25, z)) < 1e-6);
            bool Concave(BrepEdge e) { var f = e.AdjacentFaces(); return GeoemtryCalculations.IsConcaveEdge(e, block.Faces[f[0]], block.Faces[f[1]], null, false); }
            Assert.True(Concave(EdgeAt(60, 10)));
            Assert.False(Concave(EdgeAt(60, 20)));
            Assert.False(Concave(EdgeAt(100, 10)));
            Assert.Equal(new Vector3d(0, 0, 1), GeoemtryCalculations.GetFaceNormal(Parts.Face(block, (n, c) => n.Z > 0.5 && c.Z < 15)));
            Assert.False(GeoemtryCalculations.GetFaceNormal(null).IsValid);
        }

        [Fact]
        public void BlindHoleEndsAtItsBottom()
        {
            var rim = new ArcCurve(new Circle(new Point3d(50, 50, 20), 5));
            var bottom = new ArcCurve(new Circle(new Point3d(50, 50, 12), 5));
            var hole = new HoleFeature { HoleStartCurve = rim, BaseFace = Parts.Planar(bottom), AllFaces = { Parts.Walls(bottom, 8) } };
            hole.DetermineProperties();
            Assert.Equal(12, hole.HoleEndCurve.PointAtStart.Z, 9);
            Assert.Equal((HoleShape.Circular, HoleType.straight, new Vector3d(0, 0, -1)), (hole.HoleShape, hole.HoleType, hole.HoleAxis));
            Assert.False(hole.FaceAccessVectors.Single().isBidirectional);

            // A rim alone points its axis into the walls.
            var single = new HoleFeature { HoleStartCurve = rim, AllFaces = { Parts.Walls(bottom, 8) } };
            single.DetermineProperties();
            Assert.Equal(new Vector3d(0, 0, -1), single.HoleAxis);
        }

        [Fact]
        public void CircularPocketBecomesCircles()
        {
            var circle = new Circle(new Point3d(100, 50, 10), 15);
            var halves = new[] { new ArcCurve(new Arc(circle, new Interval(0, Math.PI))), new ArcCurve(new Arc(circle, new Interval(Math.PI, 2 * Math.PI))) };
            var floor = Parts.Planar(Curve.JoinCurves(halves)[0]);
            var pocket = Feature<PocketFeature>(Solve(new CreatePocketFeatureComponent(), floor, halves.Select(h => Parts.Walls(h, 10)).ToList()));
            Assert.Equal(PocketShape.Circular, pocket.PocketShape);
            var builder = new GeometrySetBuilder();
            builder.Process(pocket, new GH_Path(0), new GH_Path(0, 0));
            var top = ((GH_Circle)builder.TopCircles.get_Branch(new GH_Path(0)).Single()).Value;
            Assert.Equal((15.0, 20.0), (top.Radius, top.Center.Z));
            Assert.Empty(builder.Warnings);
        }
    }
}
