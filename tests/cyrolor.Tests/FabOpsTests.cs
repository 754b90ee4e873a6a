/*
 * Tests the fabrication-operation components by solving each one through the Host helpers and
 * checking the operations, ISO text, files and runtime messages that come out. Most tests feed
 * literal geometry together with the three static tool definitions below. Several tests chain
 * components: the ISO writer's file is read back by the viewer, and Extract Brep Features feeds
 * the tool path components. Expected numbers are traced from the inputs, such as positions taken
 * relative to a sheet corner, lengths plus overruns, and depths split over passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyrolor.Components.Generate;
using cyrolor.Components.Path;
using cyrolor.Components.Utility;
using cyrolor.Components.Analyze;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.Utilities;
using cyrolor.ToolDataModels;
using cyrolor.Types;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static cyrolor.Tests.Host;

namespace cyrolor.Tests
{
    /// <summary>The operation components, each solved as Grasshopper solves it.</summary>
    public class FabOpsTests
    {
        /// <summary>
        /// Internal so other test classes can share the same tool instances. The drill test relies
        /// on Drill being one fixed instance when it checks that an operation holds a tool of its
        /// own.
        /// </summary>
        internal static readonly ToolDefinition Drill = Tool("d8", ToolType.Drill, 8, 5, "D8", "GPREPTP");
        internal static readonly ToolDefinition Endmill = Tool("em12", ToolType.Endmill, 12, 8, "EM12");
        internal static readonly ToolDefinition Saw = Tool("saw", ToolType.Saw, 200, 0, "SAW200", "GPRELAMA5AX");
        /// <summary>
        /// An 800×600 sheet with its corner at (100, 50). Operations solved against it are expected
        /// in coordinates relative to that corner.
        /// </summary>
        private static readonly Rectangle3d Sheet = new Rectangle3d(new Plane(new Point3d(100, 50, 0), Vector3d.ZAxis), 800, 600);

        /// <summary>
        /// Reads output 0 of a solved component and casts each item to the operation type under
        /// test. An item of another type throws, which fails the test.
        /// </summary>
        private static List<T> Ops<T>(GH_Component c) => Out(c, 0).Cast<T>().ToList();

        [Fact]
        public void DrillMakesOneOpPerPointThroughTheBoard()
        {
            // Both points lie at Z 18, the top of the 18 thick board. Less the sheet corner (100,
            // 50), (110, 60) is expected at (10, 10) and (300, 250) at (200, 200).
            var pts = new List<Point3d> { new Point3d(110, 60, 18), new Point3d(300, 250, 18) };
            var ops = Ops<DrillOp>(Solve(new FabDrillComponent(), pts, Drill, null, null, 18.0, Sheet));
            // Ids count up from zero in input order.
            Assert.Equal(new[] { "drill_0", "drill_1" }, ops.Select(o => o.OperationId));
            Assert.Equal(new[] { new Point3d(10, 10, 18), new Point3d(200, 200, 18) }, ops.Select(o => o.Position));
            var op = ops[0];
            // The op is expected to go through the board, 20 deep against the 18 thickness, and to
            // stay vertical with both angles at zero.
            Assert.Equal((20.0, -12.08, 0.0, 0.0, 5.0), (op.Depth, op.StartZ, op.CAngle, op.BAngle, op.PeckCycle.StepDown));
            // The op holds a tool instance distinct from the shared Drill, so a change to one op's
            // tool cannot reach the static definition or other ops.
            Assert.NotSame(Drill, op.Tool);
        }

        [Fact]
        public void RouteFitsCurveWithPassesCompensationAndLeads()
        {
            // An L-shaped open path starting at (100, 50): 100 along +X, then 100 along +Y.
            var path = new PolylineCurve(new[] { new Point3d(100, 50, 0), new Point3d(200, 50, 0), new Point3d(200, 150, 0) });
            // The first solve passes no sheet, so the path keeps its coordinates. The 2 sets two
            // passes and 18.0 is the thickness.
            var c = Solve(new FabRouteComponent(), path, Endmill, null, 2, 18.0, 3.0, null, 2.0);
            var op = Ops<RouteOp>(c).Single();
            Assert.Equal(new[] { 10.0, 2.0, -2.0 }, op.DepthPasses);
            Assert.Equal(ToolCompensation.Right, op.ToolCompensation);
            // The lead-in is expected along the first leg's X direction and the lead-out along the
            // last leg's Y direction, each 7 long.
            Assert.Equal((-7.0, 0.0, 0.0, 7.0), (op.Approach.DeltaX, op.Approach.DeltaY, op.Retract.DeltaX, op.Retract.DeltaY));
            // Each leg is kept as its own delta: (100, 0) for the first and (0, 100) for the
            // second.
            Assert.Equal(new[] { (100.0, 0.0), (0.0, 100.0) }, op.ArcSegments.Select(s => (s.DeltaX, s.DeltaY)));
            Assert.Equal(-(9 + 3.23), op.StartZ, 9);

            // With explicit depths and the sheet given, the depths are used as they stand and no
            // compensation is applied.
            op = Ops<RouteOp>(Solve(new FabRouteComponent(), path, Endmill, new List<double> { 12.0, 0.0 }, 0, null, null, Sheet)).Single();
            Assert.Equal(new[] { 12.0, 0.0 }, op.DepthPasses);
            Assert.Equal(ToolCompensation.None, op.ToolCompensation);
            // The op's curve is moved so that the sheet corner (100, 50) becomes the origin. The
            // next line shows the input curve itself was not moved, so the op holds a different
            // curve.
            Assert.Equal(new Point3d(0, 0, 0), op.SourceCurve.PointAtStart);
            Assert.Equal(new Point3d(100, 50, 0), path.PointAtStart);
        }

        [Fact]
        public void SawMakesOneOpPerLineWithOverrun()
        {
            // A 1000 long line along X and a 500 long line along Y, both starting at the origin,
            // with 100 passed after the tool.
            var lines = new List<Line> { new Line(0, 0, 0, 1000, 0, 0), new Line(0, 0, 0, 0, 500, 0) };
            var ops = Ops<SawOp>(Solve(new FabSawComponent(), lines, Saw, 100.0));
            // The expected 1200 equals the first line's 1000 plus 100 at each end, and QX is
            // expected at -100, which is the line's start X less that 100.
            Assert.Equal((180.0, 90.0, -100.0, 0.0, -209.0, 1200.0, 14.5), (ops[0].CAngle, ops[0].BAngle, ops[0].QX, ops[0].QY, ops[0].QZ, ops[0].DDX, ops[0].DepthPerPass));
            // The line along Y is expected with C at 90 instead of 180, and with the -100 moved
            // from QX to QY.
            Assert.Equal((90.0, 0.0, -100.0), (ops[1].CAngle, ops[1].QX, ops[1].QY));
        }

        [Fact]
        public void PocketSpiralsAroundTheFaceCentre()
        {
            // A 100×60×10 box. Its downward-facing face at Z 0 is the floor passed in, copied out
            // as a Brep of its own.
            var box = new Box(Plane.WorldXY, new Interval(0, 100), new Interval(0, 60), new Interval(0, 10)).ToBrep();
            var floor = box.Faces.First(f => f.NormalAt(0, 0).Z < -0.5).DuplicateFace(false);
            var op = Ops<SurfaceOp>(Solve(new FabSurfaceComponent(), floor, Endmill, 20.0)).Single();
            // The spiral starts at the face centre (50, 30), half of 100 by 60.
            Assert.Equal((new Point3d(50, 30, 0), 0.0, 20.0), (op.StartPosition, op.BAngle, op.StepOver));
            // The second segment of each spiral grows by the 20 step-over: 10, 30, 50.
            Assert.Equal(new[] { 10.0, 30.0, 50.0 }, op.Spirals.Select(s => s.Segments[1].DeltaX));
            Assert.All(op.Spirals, s => Assert.Equal(5, s.Segments.Count));

            // Without a step-over, half the cutter's width; a tool with no width has none to give.
            Assert.Equal(6, Ops<SurfaceOp>(Solve(new FabSurfaceComponent(), floor, Endmill)).Single().StepOver);
            // Solved with a zero-width endmill and no step-over given.
            var c = Solve(new FabSurfaceComponent(), floor, Tool("em0", ToolType.Endmill, 0));
            Assert.Empty(Out(c, 0));
            Assert.Single(Messages(c, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void FiveAxisSamplesTwoRails()
        {
            // Two 100 long rails along X, the second one 20 lower, so every sample below is
            // expected with B at 0.
            var railA = new LineCurve(new Point3d(0, 0, 0), new Point3d(100, 0, 0));
            var railB = new LineCurve(new Point3d(0, 0, -20), new Point3d(100, 0, -20));
            // With the 4 passed after Endmill, each pass is expected to hold five points 25 apart
            // along the 100 long rails. The 2 and the 20 give the two passes checked next.
            var op = Ops<FiveAxisOp>(Solve(new Fab5AxisComponent(), railA, railB, Endmill, 4, 2, 20.0)).Single();
            // Each pass sinks by its share of the thickness.
            Assert.Equal(new[] { -20.0, -30.0 }, op.Passes.Select(p => p.Points[0].Position.Z));
            var pass = op.Passes[0];
            Assert.Equal(new[] { 0.0, 25, 50, 75, 100 }, pass.Points.Select(p => p.Position.X));
            Assert.All(pass.Points, p => Assert.Equal((-20.0, 0.0), (p.Position.Z, p.BAngle)));
            // Feed rates are set only at the first and the fourth point and are left null
            // elsewhere.
            Assert.Equal(new double?[] { 4, null, null, 8, null }, pass.Points.Select(p => p.FeedRate));
            // The approach points are expected above the first pass, at Z -10 and -15.
            Assert.Equal((-10.0, -15.0), (pass.ApproachStart.Position.Z, pass.ApproachMid.Position.Z));
            // The op's start is the first rail's start, not the lowered pass point.
            Assert.Equal(new Point3d(0, 0, 0), op.StartPosition);

            // Where the rails meet, the tool keeps the direction they last gave.
            var meeting = new LineCurve(new Point3d(0, 0, -20), new Point3d(100, 0, 0));
            // Here the second rail ends on the first at (100, 0, 0), yet the last point's B is
            // still expected to be 0.
            Assert.Equal(0, Ops<FiveAxisOp>(Solve(new Fab5AxisComponent(), railA, meeting, Endmill, 4, 1)).Single().Passes[0].Points.Last().BAngle);

            // A curve pair whose tool axis turns across C = 0/360 keeps C continuous.
            var across = BatchFabOpFactory.CreateFiveAxisOp(new LineCurve(new Point3d(-50, 0, 20), new Point3d(50, 0, 20)),
                new LineCurve(new Point3d(-50, 10, 10), new Point3d(50, 10, -10)), Endmill, 18, 0, 10, 1);
            var cs = across.Passes[0].Points.Select(p => p.CAngle).ToList();
            // Some C values are expected to be negative instead of near 360, and no step between
            // neighbouring points may reach 180.
            Assert.Contains(cs, c => c < 0);
            Assert.All(cs.Skip(1).Zip(cs, (b, a) => Math.Abs(b - a)), d => Assert.True(d < 180));
        }

        [Fact]
        public void StopCarriesItsId()
        {
            // The string input becomes the op's id, and a stop carries no tool.
            var op = Ops<StopOp>(Solve(new StopComponent(), "pause_1")).Single();
            Assert.Equal(("pause_1", OperationType.Stop, null), (op.OperationId, op.OperationType, op.Tool));
            // Without an input the id is stop_user.
            Assert.Equal("stop_user", Ops<StopOp>(Solve(new StopComponent())).Single().OperationId);
        }

        [Fact]
        public void IsoWriterComponentWritesProgram()
        {
            var dir = TempDir();
            var ops = new List<FabOperation>
            {
                new DrillOp { OperationId = "d", Tool = Drill, Position = new Point3d(50, 50, 18), Depth = 20, StartZ = -12.08 },
                new StopOp { OperationId = "s" },
                new SawOp { OperationId = "c", Tool = Saw, BAngle = 90, DepthPerPass = 10, DDX = 800 },
            };
            var material = new MaterialDef(800, 600, 18, 1);
            // Given the directory, the name and the final true, the program is returned and also
            // written to dir/part.iso. The header check draws on the material's 600 and 18 and on
            // the jig thickness of 3.
            var c = Solve(new BiesseISOWriterComponent(), ops, material, new NestConfig { JigThickness = 3 }, dir, "part", true);
            var iso = Out<string>(c, 0);
            Assert.Contains("LY=600.000 PLPZ=18.000 PCSG=3.000 PDM=0 PUOS=1", iso);
            // The returned text must equal the written file exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "part.iso")), iso);
            Assert.StartsWith("Written to", Out<string>(c, 1));

            // An empty op list gives no program text and exactly one warning.
            c = Solve(new BiesseISOWriterComponent(), new List<FabOperation>(), material, new NestConfig());
            Assert.Empty(Out(c, 0));
            Assert.Single(Messages(c, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void IsoViewerReadsBackWhatTheWriterWrote()
        {
            var dir = TempDir();
            var path = new PolyCurve();
            path.Append(new LineCurve(new Point3d(100, 100, 0), new Point3d(200, 100, 0)));
            path.Append(new ArcCurve(new Arc(new Point3d(200, 100, 0), new Point3d(250, 150, 0), new Point3d(200, 200, 0))));
            var ops = new List<FabOperation>
            {
                new DrillOp { Tool = Drill, Position = new Point3d(50, 40, 0), Depth = 20, StartZ = -12 },
                new RouteOp { Tool = Endmill, SourceCurve = path, ArcSegments = ArcFitting.FitCurve(path), DepthPasses = { 10, -2 }, StartZ = -12 },
                new SawOp { Tool = Saw, BAngle = 90, DepthPerPass = 10, DDX = 700, QX = -100, QY = 300, QZ = -209, QAX = -100, QAY = 300 },
            };
            // Only the written file is used; the writer's outputs are not read.
            Solve(new BiesseISOWriterComponent(), ops, new MaterialDef(800, 600, 18, 1), new NestConfig { JigThickness = 3 }, dir, "prog", true);

            var c = Solve(new BiesseISOViewerComponent(), Path.Combine(dir, "prog.iso"));
            // Output 3 lists the tool names in the program's order.
            Assert.Equal(new[] { "D8", "EM12", "SAW200" }, Out(c, 3));
            // Output 2 gives back the drill position as it was written.
            Assert.Equal(new Point3d(50, 40, 0), Out<Point3d>(c, 2));
            var curves = c.Params.Output[0].VolatileData;
            // Branch {1} holds the route's curves, and only its arcs are kept.
            var arcs = curves.get_Branch(new GH_Path(1)).Cast<GH_Curve>().Select(g => g.Value).OfType<ArcCurve>().ToList();
            Assert.Equal(4, arcs.Count);
            // Each arc lies on the radius 50 half circle at its own height, so its midpoint is 50
            // from (200, 150) at the arc's Z.
            Assert.All(arcs, a => Assert.Equal(50, a.Arc.Radius, 6));
            Assert.Equal(new[] { -8.0, -20.0 }, arcs.Select(a => a.Arc.Center.Z).Distinct());
            Assert.All(arcs, a => Assert.Equal(50, a.PointAtNormalizedLength(0.5).DistanceTo(new Point3d(200, 150, a.Arc.Center.Z)), 6));
            // Branch {2} belongs to the saw and holds five curves.
            Assert.Equal(5, curves.get_Branch(new GH_Path(2)).Count);
            Assert.Single(c.Params.Output[1].VolatileData.get_Branch(new GH_Path(1)));
            Assert.Equal((800.0, 600.0), (Out<Rectangle3d>(c, 4).Width, Out<Rectangle3d>(c, 4).Height));
            var board = Out<Brep>(c, 5).GetBoundingBox(true);
            var jig = Out<Brep>(c, 6).GetBoundingBox(true);
            // The board is drawn from Z -18 to 0, with the jig 3 thick beneath it from -21 to -18.
            Assert.Equal((-18.0, 0.0, -21.0, -18.0), (board.Min.Z, board.Max.Z, jig.Min.Z, jig.Max.Z));
            Assert.Contains("Board: 800 x 600 x 18.0 mm (PUOS=1)", Out<string>(c, 7));
            Assert.Contains("Moves: 19 (arcs: 4)", Out<string>(c, 7));

            // A missing file gives exactly this warning.
            c = Solve(new BiesseISOViewerComponent(), Path.Combine(dir, "none.iso"));
            Assert.Equal("ISO file not found", Messages(c, GH_RuntimeMessageLevel.Warning).Single());
        }

        [Fact]
        public void MergeJoinsBranchesWithStopsBetween()
        {
            // Stops sit on branches {0} and {2}, and the gap in path numbers adds no stop.
            var tree = new GH_Structure<GH_FabOperation>();
            tree.Append(new GH_FabOperation(new StopOp { OperationId = "a" }), new GH_Path(0));
            tree.Append(new GH_FabOperation(new StopOp { OperationId = "b" }), new GH_Path(2));
            tree.Append(new GH_FabOperation(new StopOp { OperationId = "c" }), new GH_Path(2));
            // With true, a stop named by its count is placed between branches.
            var c = Solve(new MergeFabOperationsComponent(), tree, true);
            Assert.Equal(new[] { "a", "stop_merge_0", "b", "c" }, Ops<FabOperation>(c).Select(o => o.OperationId));
            Assert.Equal("Merged 2 branch(es) → 3 op(s) + 1 stop(s)", Out<string>(c, 1));
            // Without the flag, the ops are only joined in branch order.
            Assert.Equal(new[] { "a", "b", "c" }, Ops<FabOperation>(Solve(new MergeFabOperationsComponent(), tree)).Select(o => o.OperationId));
        }

        [Fact]
        public void ToolResolverBuildsToolSetAndNotesMissingTypes()
        {
            var cut = new GH_Structure<GH_ToolDefinition>();
            cut.Append(new GH_ToolDefinition(Saw), new GH_Path(1));
            // An endmill list, plus a cut-tool tree holding the saw on branch {1}.
            var c = Solve(new ToolResolverComponent(), new List<ToolDefinition> { Endmill }, cut);
            var set = Out<ToolSet>(c, 0);
            // The set keeps the listed endmill, one cut tool and no drill tools.
            Assert.Equal(("em12", 1, 0), (set.ToolList.Single().ToolId, set.CutTools.DataCount, set.DrillTools.DataCount));
            // Two remarks are expected for the tool types that were not supplied.
            Assert.Equal(2, Messages(c, GH_RuntimeMessageLevel.Remark).Count);
            Assert.Contains("CutTools  (CT): 1 tool(s) over 1 branch(es)", Out<string>(c, 1));
        }

        /// <summary>What Extract Brep Features finds on the plate with a hole, a pocket and a step.</summary>
        private static List<IFeatureBase> PlateFeatures() =>
            Out(Solve(new ExtractBFeaturesComponent(), new List<Brep> { Parts.SteppedPlate() }), 1).Cast<IFeatureBase>().ToList();

        [Fact]
        public void BiesseToolPathTurnsFeaturesIntoOpsAtTheSheetCorner()
        {
            // The sheet corner at (-10, -10) moves every feature by +10 in X and Y.
            var tools = new List<ToolDefinition> { Saw, Endmill, Drill };
            var sheet = new Rectangle3d(new Plane(new Point3d(-10, -10, 0), Vector3d.ZAxis), 310, 210);
            var ops = Ops<FabOperation>(Solve(new FabToolPathComponent(), PlateFeatures(), tools, 20.0, null, sheet));
            // The pocket, the hole and the step come first, and each id is numbered by its
            // position; the contours follow.
            Assert.Equal(new[] { "op_000_pocket_0_0", "op_001_hole_0_0", "op_002_step_2_0" }, ops.Take(3).Select(o => o.OperationId));
            // Every later op is a contour whose id starts with its own index.
            Assert.All(ops.Skip(3), o => Assert.StartsWith($"op_00{ops.IndexOf(o)}_contour_", o.OperationId));
            var pocket = (SurfaceOp)ops[0];
            // The pocket spans 100 to 140 by 30 to 60 with its floor at Z 10, so its centre (120,
            // 45) plus 10 gives (130, 55, 10).
            Assert.Equal(("em12", new Point3d(130, 55, 10)), (pocket.Tool.ToolId, pocket.SourceSurface.GetBoundingBox(true).Center));
            var hole = (RouteOp)ops[1];
            // The Ø20 hole at (50, 50) is expected at (60, 60) as a route, since the 8 drill is
            // the only drill given.
            Assert.Equal(new Point3d(60, 60, 20), hole.SourceCurve.GetBoundingBox(true).Center);
            Assert.Equal(0, hole.DepthPasses.Last());
            var saws = ops.OfType<SawOp>().ToList();
            Assert.Equal(4, saws.Count);
            // One saw cut is the plate's top front edge, x 0 to 170 at Z 20, moved by 10 and run
            // from the step end back to the left.
            Assert.Contains(saws, s => s.CutLine.From == new Point3d(180, 10, 20) && s.CutLine.To == new Point3d(10, 10, 20) && s.BAngle == 90);

            // With only the 8 drill, nothing can take the Ø20 hole: the output is empty and a
            // warning names the hole.
            var c = Solve(new FabToolPathComponent(), PlateFeatures(), new List<ToolDefinition> { Drill }, 20.0);
            Assert.Empty(Out(c, 0));
            Assert.Contains("hole_0: no drill of Ø20 and no endmill", Messages(c, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void BiesseToolPathMachinesEachOrphanAndTakesTheBoardTopWithoutASheet()
        {
            var kinds = FeaturesTests.SeveralKinds();
            var hole = (HoleFeature)kinds[2];
            var pocket = (PocketFeature)kinds[3];
            // Local factories clone the sample hole and pocket, so each copy can take its own
            // index and parents without changing the originals.
            HoleFeature Hole(int index, params int[] parents) { var h = (HoleFeature)hole.Clone(); h.Index = index; h.ParentFaceIndices = parents.ToList(); return h; }
            PocketFeature Pocket(int index) { var p = (PocketFeature)pocket.Clone(); p.Index = index; return p; }
            // Each kind appears with index 12 and with index 1, and the index-1 hole has no parent
            // face. Each index-1 feature must still give exactly one op.
            var features = new List<IFeatureBase> { kinds[0], Hole(12, 0), Hole(1), Pocket(12), Pocket(1) };
            var ids = Ops<FabOperation>(Solve(new FabToolPathComponent(), features, new List<ToolDefinition> { Endmill }, 20.0)).Select(o => o.OperationId).ToList();
            Assert.Equal(1, ids.Count(id => id.EndsWith("_hole_1_0")));
            Assert.Equal(1, ids.Count(id => id.EndsWith("_pocket_1_0")));

            // A hole from a pocket floor 8 below the top is cut to it, with or without a sheet on Z = 0.
            var low = Hole(5);
            // Moves this hole's rim to Z 12, 8 below the top at 20.
            low.HoleStartCurve = new ArcCurve(new Circle(new Point3d(50, 50, 12), 10));
            var onSheet = (RouteOp)Ops<FabOperation>(Solve(new FabToolPathComponent(), new List<IFeatureBase> { low }, new List<ToolDefinition> { Endmill }, 20.0, null, new Rectangle3d(Plane.WorldXY, 200, 100))).Single();
            var noSheet = (RouteOp)Ops<FabOperation>(Solve(new FabToolPathComponent(), new List<IFeatureBase> { low }, new List<ToolDefinition> { Endmill }, 20.0)).Single();
            // The depth passes must match whether or not a sheet is given.
            Assert.Equal(onSheet.DepthPasses, noSheet.DepthPasses);
        }

        /// <summary>Two plates' features on {0} and {1}, wired into a list input: one solve per branch.</summary>
        [Fact]
        public void BiesseToolPathSolvesEachPlateOnItsBranch()
        {
            // A second plate, moved 300 in Y.
            var moved = Parts.PlateWithHole();
            moved.Translate(new Vector3d(0, 300, 0));
            var extract = Solve(new ExtractBFeaturesComponent(), new List<Brep> { Parts.PlateWithHole(), moved });
            var biesse = new FabToolPathComponent();
            // Input 0 takes Extract's feature tree by wire, branch for branch. The null passed
            // below leaves that input to the wire.
            biesse.Params.Input[0].AddSource(extract.Params.Output[1]);
            var ops = Solve(biesse, null, new List<ToolDefinition> { Saw, Endmill, Drill }, 20.0).Params.Output[0].VolatileData;
            // There is one output branch per plate, in the same path order.
            Assert.Equal(new[] { new GH_Path(0), new GH_Path(1) }, ops.Paths);
            var holes = ops.Paths.Select(p => ((RouteOp)ops.get_Branch(p).Cast<GH_FabOperation>().First(o => o.Value is RouteOp).Value).SourceCurve.GetBoundingBox(true).Center).ToList();
            // Without a sheet the holes keep their places, so the moved plate's hole is 300
            // further in Y.
            Assert.Equal(new[] { new Point3d(50, 50, 20), new Point3d(50, 350, 20) }, holes);
        }

        [Fact]
        public void BiesseToolPathTiltsTheSawWithALeaningFace()
        {
            // A face leaning 30° from upright: its top edge is sawn with the blade in the face.
            double y = 20 * Math.Tan(Math.PI / 6);
            // The face rises from the X axis to (y, 20), where y = 20·tan 30° ≈ 11.55, so it leans
            // 30° from vertical.
            var face = Parts.Planar(Parts.Polygon(0, 0, 0, 100, 0, 0, 100, y, 20, 0, y, 20));
            var contour = Out(Solve(new CreateFaceContourFeatureComponent(), face), 1).Cast<IFeatureBase>().ToList();
            var saw = (SawOp)Ops<FabOperation>(Solve(new FabToolPathComponent(), contour, new List<ToolDefinition> { Saw }, 20.0)).Single();
            // B is expected at 60 and the cut is expected to start at the far corner of the top
            // edge. Rounding to nine places drops trigonometric noise before the compare.
            Assert.Equal((60.0, new Point3d(100, y, 20)), (Math.Round(saw.BAngle, 9), saw.CutLine.From));
        }

        [Fact]
        public void CreateBiesseOperationsSortsOpsFromTheStockBox()
        {
            // A Ø20 drill matches the plate's Ø20 hole, so the hole is drilled here instead of
            // routed as in the tool path test.
            var drill20 = Tool("d20", ToolType.Drill, 20, 5, "D20");
            // The stock box spans the plate's 200×100×20 bounds.
            var stock = new Box(Plane.WorldXY, new Interval(0, 200), new Interval(0, 100), new Interval(0, 20)).ToBrep();
            var c = Solve(new BiesseAutoPathComponent(), PlateFeatures(), new List<ToolDefinition> { Saw, Endmill, drill20 }, stock);
            var ops = Ops<FabOperation>(c);
            // Ops are ordered by type: the saws first, then the drill, then the surfaces.
            Assert.Equal("Saw Saw Saw Saw Drill Surface Surface", string.Join(" ", ops.Select(o => o.OperationType)));
            Assert.Equal(new Point3d(50, 50, 20), ((DrillOp)ops[4]).Position);
            Assert.Equal("Material(200.0x100.0x20.0mm, PUOS=5)", Out<object>(c, 1).ToString());
            // Output 2 gives one tool description per op, and index 4 is the drill's.
            Assert.Equal("D20 (Drill d=20.0)", Out(c, 2)[4]);

            // A boss reached from two contours is cut once.
            var features = FeaturesTests.SeveralKinds();
            // Gives the sample boss a second parent face and a base curve at Z 10, so two contours
            // lead to it.
            var boss = features.OfType<BossFeature>().Single();
            boss.ParentFaceIndices.Add(0);
            boss.BossBaseCurve = Parts.Rect(60, 30, 100, 60, 10);
            ops = Ops<FabOperation>(Solve(new BiesseAutoPathComponent(), features, new List<ToolDefinition> { Saw, Endmill, drill20 }, stock));
            Assert.Single(ops, o => o.OperationId.EndsWith("_boss_3_0"));
        }

        [Fact]
        public void NestingBatchWritesOneProgramPerSheetWithStopsBetweenGroups()
        {
            // Sheet 0's items sit in groups {0;0}, {0;1} and {0;2} with HasGroups set, while sheet
            // 1's route curve sits on {1}.
            var geo = new GeometrySet { HasGroups = true };
            geo.Sheets.Append(new GH_Rectangle(Sheet), new GH_Path(0));
            geo.Sheets.Append(new GH_Rectangle(new Rectangle3d(new Plane(new Point3d(1000, 0, 0), Vector3d.ZAxis), 800, 600)), new GH_Path(1));
            geo.CutLines.Append(new GH_Curve(new LineCurve(new Point3d(200, 100, 18), new Point3d(600, 100, 18))), new GH_Path(0, 0));
            geo.TopCircles.Append(new GH_Circle(new Circle(new Point3d(300, 300, 18), 20)), new GH_Path(0, 1));
            geo.DrillPoints.Append(new GH_Point(new Point3d(400, 300, 18)), new GH_Path(0, 2));
            geo.RouteCurves.Append(new GH_Curve(Parts.Rect(1100, 100, 1300, 200, 18)), new GH_Path(1));
            // One pad at (150, 90) on sheet 0, whose corner is at (100, 50).
            geo.PadPositions.Append(new GH_Point(new Point3d(150, 90, 0)), new GH_Path(0));
            var config = new NestConfig { Thickness = 18, Directory = TempDir(), Prefix = "nest" };
            // The tool set has no drill, so the drill point draws the warning checked below.
            var tools = new ToolSet { ToolList = { Saw, Endmill } };

            // Solved inside WithDecimalComma, yet the CSV row below is still expected with a point
            // as the decimal separator.
            var c = WithDecimalComma(() => Solve(new BiesseBatchWriterComponent(), geo, tools, config, true));
            var isos = Out(c, 0).Cast<string>().ToList();
            Assert.Equal(2, isos.Count);
            var sheet0 = c.Params.Output[2].VolatileData.get_Branch(new GH_Path(0)).Cast<GH_FabOperation>().Select(g => g.Value).ToList();
            // Three groups on sheet 0 give two stops between them.
            Assert.Equal(2, sheet0.Count(o => o is StopOp));
            Assert.Contains("M211", isos[0]);
            // File names take the prefix and a three-digit sheet number starting at 001.
            Assert.Equal(new[] { Path.Combine(config.Directory, "nest_001.iso"), Path.Combine(config.Directory, "nest_002.iso") }, Out(c, 1));
            Assert.Equal(isos[1], File.ReadAllText(Path.Combine(config.Directory, "nest_002.iso")));
            // The pad row is (150, 90) less the sheet corner: 50.00 and 40.00.
            Assert.Contains("1,nest_001.iso,1,1,50.00,40.00", File.ReadAllText(Out<string>(c, 5)));
            Assert.Equal("No Drill for DrillPoint[0] at {0}", Messages(c, GH_RuntimeMessageLevel.Warning).Single());

            // Sheets follow their path numbers: {2} before {10}.
            var two = new GeometrySet();
            two.Sheets.Append(new GH_Rectangle(Sheet), new GH_Path(2));
            two.Sheets.Append(new GH_Rectangle(Sheet), new GH_Path(10));
            // Output 4's lines follow the numeric path order; text order would have put {10}
            // before {2}.
            Assert.Equal(new[] { "Sheet {2}", "Sheet {10}" }, Out(Solve(new BiesseBatchWriterComponent(), two, tools, config), 4).Cast<string>().Select(s => s.Split(':')[0]));
        }

        [Fact]
        public void LegacyNestingBatchTakesFlatInputs()
        {
            var sheets = new GH_Structure<GH_Rectangle>();
            sheets.Append(new GH_Rectangle(Sheet), new GH_Path(0));
            var cuts = new GH_Structure<GH_Line>();
            cuts.Append(new GH_Line(new Line(new Point3d(200, 100, 18), new Point3d(600, 100, 18))), new GH_Path(0));
            var drills = new GH_Structure<GH_Point>();
            drills.Append(new GH_Point(new Point3d(400, 300, 18)), new GH_Path(0));
#pragma warning disable CS0618
            var c = Solve(new BiesseBatchWriterLegacyComponent(), sheets, cuts, null, null, null, drills, null,
                new List<ToolDefinition> { Saw, Drill }, new MachineProfile(), null, 18.0);
#pragma warning restore CS0618
            var iso = Out<string>(c, 0);
            Assert.Contains("QX=50.000 QY=100.0 QZ=-209.0", iso);
            Assert.Contains("X=400.000 Y=300.000 Z=-13.080", iso);
            // The summary counts one op per type for sheet {0}.
            Assert.Equal("Sheet {0}: 2 ops (Saw:1, Drill:1)", Out<string>(c, 3));
        }
    }
}
