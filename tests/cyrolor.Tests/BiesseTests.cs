/*
 * Checks, with xUnit, the ISO program that BiesseISOWriter generates, along with ArcFitting,
 * ISOParser, FabOperationSorter, cloning and FabOperationTranslator. Most tests pass operations
 * through Iso, which writes a whole program for one 800 by 600 by 18 board. They then cut out the
 * CONTORNATURA05 block with Contour and match its lines by substring or regex. The Endmill, Drill
 * and Saw tools come from FabOpsTests through the static using, and Host gives the temp folder for
 * the parser test. Each test builds its own operations, so none depends on another's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using cyrolor.DataModels;
using cyrolor.Parsers;
using cyrolor.Utilities;
using cyrolor.Writers;
using Rhino.Geometry;
using Xunit;
using static cyrolor.Tests.FabOpsTests;

namespace cyrolor.Tests
{
    /// <summary>The rules the ISO program rests on: the writer, arc fitting, sorting and copying of operations.</summary>
    public class BiesseTests
    {
        /// <summary>
        /// Adds the operations in the order given, on a default NestConfig and a material whose
        /// 600, 18 and 5 reappear in the PARAMETRI03 line checked below as LY, PLPZ and PUOS.
        /// </summary>
        private static string Iso(params FabOperation[] ops)
        {
            var list = new FabOperationList(new MaterialDef(800, 600, 18, 5));
            foreach (var op in ops) list.Add(op);
            return new BiesseISOWriter(list, new NestConfig()).Generate();
        }

        /// <summary>
        /// Takes the text from the CONTORNATURA05 header up to the FORATURA05 header. If either
        /// header is missing, or they come in the other order, Substring throws, so the test fails
        /// there instead of matching against the wrong block.
        /// </summary>
        private static string Contour(string iso) =>
            iso.Substring(iso.IndexOf("[CONTORNATURA05]"), iso.IndexOf("[FORATURA05]") - iso.IndexOf("[CONTORNATURA05]"));

        /// <summary>
        /// A route whose depth passes 10 and -2 appear as ZI=(PLPZ-10.000) and ZI=-(PLPZ+2.000) in
        /// the route test. Its arcs come from ArcFitting, so writer and fitter are checked
        /// together, and compensation defaults to left (G41).
        /// </summary>
        private static RouteOp Route(Curve curve, ToolCompensation comp = ToolCompensation.Left) => new RouteOp
        {
            Tool = Endmill, SourceCurve = curve, ArcSegments = ArcFitting.FitCurve(curve), DepthPasses = { 10, -2 }, ToolCompensation = comp, StartZ = -12
        };

        [Fact]
        public void CentreTablesPointAtTheirBlocksAndToolsAreListedOnce()
        {
            // Two drills, a stop and a saw: the drill tool is used twice but must be listed once.
            var iso = Iso(new DrillOp { Tool = Drill, Depth = 5 }, new StopOp(), new DrillOp { Tool = Drill, Depth = 5 }, new SawOp { Tool = Saw, BAngle = 90 });
            // Each centre-table entry is a block name and a twelve-digit number, which is read as
            // the character offset of that block's header in the whole program.
            var entries = Regex.Matches(iso, @"^([A-Z]+)=(\d{12})\r?$", RegexOptions.Multiline).Cast<Match>().ToList();
            // The 55 entries are five tables of eleven, so entry i belongs to table i / 11 + 1;
            // for example, entry 23 gives 23 / 11 + 1 = 3 and must point at a header ending in 03.
            Assert.Equal(55, entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                string header = "[" + entries[i].Groups[1].Value + (i / 11 + 1).ToString("D2") + "]";
                Assert.Equal(header, iso.Substring(int.Parse(entries[i].Groups[2].Value), header.Length));
            }
            // Inside the tool list the names are separated by a bare newline, while the header and
            // the closing % use Environment.NewLine, so this check also pins the separators.
            Assert.Contains("[UTENSILI01]" + Environment.NewLine + "D8\nSAW200" + Environment.NewLine + "%", iso);
            Assert.Contains("[PARAMETRI03]" + Environment.NewLine + "N10  G71 HC=1 LY=600.000 PLPZ=18.000 PCSG=0.000 PDM=0 PUOS=5 NFIL=2", iso);
            // Three tool calls with a named first spindle, as many as the two drills and the saw.
            Assert.Equal(3, Regex.Matches(iso, "ST1=\"[A-Z0-9]+\" ST2=\"NULL\" ST4=\"NULL\" L=PCUA").Count);
        }

        [Fact]
        public void DrillPecksToDepthStraightOrTilted()
        {
            // Peck depth 5 with full retraction, into a hole 12 deep that starts at Z -12.
            var straight = Contour(Iso(new DrillOp { Tool = Drill, Position = new Point3d(40, 30, 0), Depth = 12, StartZ = -12, PeckCycle = new PeckCycle(5, RetractMode.FullRetract) }));
            Assert.Contains("X=40.000 Y=30.000 Z=-12.000 G1 G300", straight);
            // After the leading 12.000, the pecks reach 5, 10 and then 12 rather than 15, so the
            // last peck stops at the depth. Each peck is followed by a retract of the same size,
            // and -12.000 ends the list.
            Assert.Equal(new[] { "12.000", "5.000", "-5.000", "10.000", "-10.000", "12.000", "-12.000", "-12.000" },
                Regex.Matches(straight, @"G1 G300 (?:M5 )?ZI=(-?[\d.]+)").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Contains("ANC=0.00000 PAN=1 UT=0 ST1=\"\" L=GPREPTP", straight);

            // Tilted 45 degrees in B with C at 90; the asserted move splits the feed in equally
            // into XI and ZI of 10, as a 45 degree tilt gives equal parts.
            var tilted = Contour(Iso(new DrillOp { Tool = Drill, Depth = 4, StartZ = -10, BAngle = 45, CAngle = 90 }));
            Assert.Contains("G1 XI=10.000 ZI=10.000", tilted);
            // The angles are written C before B, with five decimals.
            Assert.Contains("C=90.00000 B=45.00000", tilted);
        }

        [Fact]
        public void RouteWritesDepthPassesArcsAndCompensation()
        {
            // A closed three-segment outline: (0,0) to (50,0) to (50,50) and back to the start.
            var square = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(50, 50, 0), new Point3d(0, 0, 0) });
            var route = Contour(Iso(Route(square)));
            Assert.Contains("G1 ZI=(PLPZ-10.000)", route);
            Assert.Contains("G1 ZI=-(PLPZ+2.000)", route);
            // Compensation is switched on (G41) and off (G40) twice each, matching the two depth
            // passes.
            Assert.Equal(2, Regex.Matches(route, "G41").Count);
            Assert.Equal(2, Regex.Matches(route, "G40").Count);
            Assert.Single(Regex.Matches(route, "G82\r?\n").Cast<Match>());
            // Right compensation swaps G41 for G42 and keeps the count at two.
            var right = Contour(Iso(Route(square, ToolCompensation.Right)));
            Assert.DoesNotContain("G41", right);
            Assert.Equal(2, Regex.Matches(right, "G42").Count);

            // Counter-clockwise arcs are G5 with a negative radius, clockwise ones G4 with a positive one.
            var ccw = new ArcCurve(new Arc(new Point3d(10, 0, 0), new Point3d(0, 10, 0), new Point3d(-10, 0, 0)));
            // The asserted move has XI=-10 and YI=10. That is the delta of the first quarter, from
            // (10,0) to (0,10), so the half circle is not written as one arc, whose delta would be
            // -20, 0.
            Assert.Contains("G5 R-10.000 XI=-10.000 YI=10.000", Contour(Iso(Route(ccw))));
            var cw = new ArcCurve(new Arc(new Point3d(-10, 0, 0), new Point3d(0, 10, 0), new Point3d(10, 0, 0)));
            // The clockwise half circle splits the same way: its first quarter, from (-10,0) to
            // (0,10), gives XI=10 and YI=10, with R positive.
            Assert.Contains("G4 R10.000 XI=10.000 YI=10.000", Contour(Iso(Route(cw))));
        }

        [Fact]
        public void ArcFittingCutsWholeCirclesAndMergesStraightRuns()
        {
            // A full circle of radius 10 about (5,5) becomes four arcs.
            var circle = ArcFitting.FitCurve(new ArcCurve(new Circle(new Point3d(5, 5, 0), 10)));
            Assert.Equal(4, circle.Count);
            Assert.All(circle, s => Assert.Equal((ArcSegmentType.CCW, -10.0), (s.Type, s.Radius)));
            // Each quarter's chord is about 14.14 long (10 times the root of 2), so the sum of
            // |dx| and |dy| is at least 14.14 and clears 10.
            Assert.All(circle, s => Assert.True(Math.Abs(s.DeltaX) + Math.Abs(s.DeltaY) > 10));
            // The deltas close the circle: their X sum is zero to nine places.
            Assert.Equal(0, circle.Sum(s => s.DeltaX), 9);

            // A circle on a plane facing down runs clockwise seen from above, so every piece is CW
            // with radius +10.
            var cwCircle = new ArcCurve(new Circle(new Plane(Point3d.Origin, -Vector3d.ZAxis), 10));
            Assert.All(ArcFitting.FitCurve(cwCircle), s => Assert.Equal((ArcSegmentType.CW, 10.0), (s.Type, s.Radius)));

            var run = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 5, 0), new Point3d(20, 0, 0) });
            // The two collinear steps of 10 merge into one of 20. The step up 5 and the step back
            // down 5 stay apart because they point opposite ways.
            Assert.Equal(new[] { (20.0, 0.0), (0.0, 5.0), (0.0, -5.0) }, ArcFitting.FitCurve(run).Select(s => (s.DeltaX, s.DeltaY)));
        }

        [Fact]
        public void SawCutsVerticallyOrAlongTheTiltAndKeepsTheBlade()
        {
            // Two vertical cuts with the same blade: the first at C 180 over 700, the second at C
            // 90 over 300.
            var vertical = Contour(Iso(new SawOp { Tool = Saw, BAngle = 90, CAngle = 180, DepthPerPass = 10, DDX = 700, QX = -100, QY = 20, QZ = -209 }, new SawOp { Tool = Saw, BAngle = 90, CAngle = 90, DepthPerPass = 10, DDX = 300 }));
            // QX and QAX are written with three decimals; QY, QZ, QAY and DDX with one.
            Assert.Contains("QX=-100.000 QY=20.0 QZ=-209.0 QAX=0.000 QAY=0.0 DDX=700.0", vertical);
            // The cut length goes out as DDX times PAA.
            Assert.Contains("G1 XI=700.0*PAA F=8.0", vertical);
            Assert.Contains("G1 G300 ZI=-20.0 FZ=4.0", vertical);
            // The second cut with the same blade keeps it and only turns C.
            Assert.Single(Regex.Matches(vertical, "MOVIMENTO AL PUNTO DI LAVORO").Cast<Match>());
            // The second cut's C of 90 appears as PANC.
            Assert.Contains("PANC=90.0", vertical);

            var tilted = Contour(Iso(new SawOp { Tool = Saw, BAngle = 45, DepthPerPass = 10, DDX = 500 }));
            // Entering along the 45 degree tilt gives equal YI and ZI steps, and leaving gives
            // equal negative ones.
            Assert.Contains("G1 YI=34.000 ZI=34.000 F=4.0", tilted);
            Assert.Contains("G1 YI=-20.000 ZI=-20.000", tilted);

            // A blade lying flat has no way in along its tilt: the program is refused.
            Assert.Throws<InvalidOperationException>(() => Iso(new SawOp { Tool = Saw, BAngle = 0, DepthPerPass = 10, DDX = 500 }));
        }

        [Fact]
        public void SurfaceAndFiveAxisWriteTheirPasses()
        {
            // One spiral whose first segment carries the 2.5 seen below as YI=2.500; Clone reuses
            // it for a second spiral.
            var spiral = new SpiralPass(5) { Segments = { new SpiralSegment(0, 2.5, 0), new SpiralSegment(5, 0.005, 0) } };
            var surface = Contour(Iso(new SurfaceOp { Tool = Endmill, StartPosition = new Point3d(100, 150, 0), Spirals = { spiral, spiral.Clone() }, StepOver = 20 }));
            Assert.Contains("Y=LPY-450.000 Z=14.000", surface);
            // Three depth passes, at Z 10, 2 and -2.
            Assert.Equal(new[] { "10.000", "2.000", "-2.000" }, Regex.Matches(surface, "; DEPTH PASS ./3 Z=(.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()));
            Assert.Contains("XI=-20.005 FX=116.324 YI=-32.604", surface);
            // The first segment's 2.5 is written as YI=2.500 at feed 4.800.
            Assert.Contains("G1 YI=2.500 F=4.800", surface);
            // A shallow pocket stops at its depth: 10 into the 18 board.
            var shallow = Contour(Iso(new SurfaceOp { Tool = Endmill, StartPosition = new Point3d(100, 150, 0), Spirals = { spiral }, Depth = 10 }));
            // 18 minus 10 gives the single pass at Z=8.000.
            Assert.Equal("8.000", Regex.Match(shallow, "; DEPTH PASS 1/1 Z=(.*)").Groups[1].Value.Trim());

            // Three points: the second has the first's C and B and no feed, and the third turns C
            // to 30 and feeds at 8.
            var pass = new FiveAxisPass { Points = { new ToolpathPoint(new Point3d(0, 600, -5), 10, 20, 4), new ToolpathPoint(new Point3d(50, 600, -5), 10, 20, null), new ToolpathPoint(new Point3d(100, 600, -5), 30, 20, 8) } };
            var five = Contour(Iso(new FiveAxisOp { Tool = Endmill, Passes = { pass, pass.Clone() }, InitialC = 10, InitialB = 20 }));
            // The first move writes position, both angles and feed, even though C and B equal
            // InitialC and InitialB.
            Assert.Contains("G1 X=0.000 Y=600.000 Z=-5.000 C=10.000 B=20.000 F=4.000", five);
            // Newlines are normalised, so the match proves the second move ends right after Z,
            // with no angles or feed repeated.
            Assert.Contains("G1 X=50.000 Y=600.000 Z=-5.000\r\n", five.Replace(Environment.NewLine, "\r\n"));
            // The third move writes C and B again, with B unchanged at 20, plus the new feed.
            Assert.Contains("G1 X=100.000 Y=600.000 Z=-5.000 C=30.000 B=20.000 F=8.000", five);
            Assert.Contains("Y=LPY+0.000 Z=-(LPZ-14.000)", five);
            // FX=80 appears once although two passes are written.
            Assert.Single(Regex.Matches(five, "FX=80").Cast<Match>());
        }

        [Fact]
        public void StopWaitsAndTheOperationBeforeKeepsMachining()
        {
            // Drill, stop, route, drill, so the first drill is the operation before the stop.
            var iso = Contour(Iso(new DrillOp { Tool = Drill, Depth = 5 }, new StopOp(), Route(new LineCurve(Point3d.Origin, new Point3d(10, 0, 0))), new DrillOp { Tool = Drill, Depth = 5 }));
            Assert.True(iso.IndexOf("M212") > iso.IndexOf("M211"));
            Assert.Contains("RDM(\"ESEC_COM\",\"1\",\"Wait\")=", iso);
            // Only the operation before the stop keeps machining; the others park.
            Assert.Single(Regex.Matches(iso, "M211").Cast<Match>());
            // Both parkings lie after M212, so neither belongs to the drill before the stop.
            Assert.True(iso.IndexOf("PORTO A RIPOSO") > iso.IndexOf("M212"));
            Assert.Equal(2, Regex.Matches(iso, "PORTO A RIPOSO").Count);

            // A route that ends the program stops without parking.
            Assert.DoesNotContain("PORTO A RIPOSO", Contour(Iso(Route(new LineCurve(Point3d.Origin, new Point3d(10, 0, 0))))));
        }

        [Fact]
        public void ParserKeepsFrameMovesTakesElseBranchAndIgnoresComments()
        {
            // A hand-written program with lines joined by bare newlines drives the parser through
            // a conditional block, a comment line and relative moves.
            var file = System.IO.Path.Combine(Host.TempDir(), "p.iso");
            System.IO.File.WriteAllText(file, string.Join("\n",
                "[PARAMETRI01]", "N10  G71 HC=1 LY=300.000 PLPZ=20.000 PCSG=2.000 PDM=0 PUOS=1 LZ=22.000 LX=400.000", "%",
                "[UTENSILI01]", "T1", "T2", "%",
                "[CONTORNATURA05]",
                "N100 PAN=1 ST1=\"T1\" ST2=\"NULL\" ST4=\"NULL\" L=PCUA",
                "N110 G1 G300 X=5.000 Y=5.000 Z=-240.380",
                "N120 L=PTRZ", "N130 G81",
                ":IF (PSC2=1)", "N140 G1 G300 X=999.000 Y=999.000", ":ELSE",
                "N150 G1 G300 X=10.000 Y=20.000 Z=-5.000", ":ENDIF",
                "N160 ;Point X=1.000 Y=2.000 Z=-10.000",
                "N170 G1 ZI=(PLPZ-5.000) F=3.000",
                "N180 G5 R-10.000 XI=-10.000 YI=10.000 F=6.000",
                "N190 G1 G300 Z=PRK FX=100", "N200 G82 ; X=X", "N210 G1 X=500.000 Y=500.000", "%", "[]"));
            var data = new ISOParser().Parse(file);
            // Material is read from PARAMETRI01 whatever the order of its keys; LX and LZ come
            // last on that line.
            Assert.Equal((400.0, 300.0, 22.0, 20.0, 2.0, 1), (data.Material.LX, data.Material.LY, data.Material.LZ, data.Material.PLPZ, data.Material.PCSG, data.Material.PUOS));
            Assert.Equal(new[] { "T1", "T2" }, data.ToolNames);
            var moves = data.ToolPaths.Single().Moves;
            // Only three moves come out of the block. The IF branch at X=999, the ;Point comment
            // line and the lines after G82 add none.
            Assert.Equal(new[] { MoveType.Rapid, MoveType.Linear, MoveType.ArcCCW }, moves.Select(m => m.Type).ToArray());
            // The ELSE move sets X=10 and Y=20, and the arc's XI=-10 and YI=10 then take it to
            // (0,30).
            Assert.Equal(new[] { new Point3d(10, 20, 5), new Point3d(10, 20, -10), new Point3d(0, 30, -10) }, moves.Select(m => m.Position));
            // The arc's radius is kept as 10 even though it is written R-10, with its own feed of
            // 6 and its X delta of -10.
            Assert.Equal((10.0, 6.0, -10.0), (moves[2].Radius, moves[2].Feed, moves[2].DeltaX));
        }

        [Fact]
        public void SorterOrdersByTypeToolAndDistanceBetweenStops()
        {
            var far = new DrillOp { OperationId = "far", Tool = Drill, Position = new Point3d(500, 0, 0) };
            var near = new DrillOp { OperationId = "near", Tool = Drill, Position = new Point3d(10, 0, 0) };
            var saw = new SawOp { OperationId = "saw", Tool = Saw, CutLine = new Line(0, 0, 0, 900, 0, 0) };
            var route = Route(new LineCurve(Point3d.Origin, new Point3d(1, 0, 0)));
            route.OperationId = "route";
            var sorted = FabOperationSorter.Sort(new List<FabOperation> { route, far, near, saw, new StopOp { OperationId = "stop" }, far });
            // The saw leads, then the drills, then the route. The stop keeps its place and the
            // drill after it stays after it, so sorting does not cross a stop, and the repeated
            // far drill is kept.
            Assert.Equal(new[] { "saw", "far", "near", "route", "stop", "far" }, sorted.Select(o => o.OperationId));
        }

        [Fact]
        public void ClonesAndTranslationsLeaveTheSourceAlone()
        {
            var route = Route(new LineCurve(Point3d.Origin, new Point3d(10, 0, 0)));
            // The copy is translated and changed in place to show that curve, pass list and tool
            // are not shared with the source.
            var copy = (RouteOp)route.Clone();
            FabOperationTranslator.Translate(copy, new Vector3d(5, 5, 0));
            copy.DepthPasses.Add(1);
            copy.Tool.ToolId = "x";
            // The source keeps its start at the origin, its two depth passes and the tool id em12.
            Assert.Equal((Point3d.Origin, 2, "em12"), (route.SourceCurve.PointAtStart, route.DepthPasses.Count, route.Tool.ToolId));
            Assert.Equal(new Point3d(5, 5, 0), copy.SourceCurve.PointAtStart);

            var five = new FiveAxisOp { Passes = { new FiveAxisPass { Points = { new ToolpathPoint(Point3d.Origin, 350, 0, null), new ToolpathPoint(Point3d.Origin, 10, 0, null) } } } };
            var moved = (FiveAxisOp)five.Clone();
            FabOperationTranslator.Translate(moved, new Vector3d(1, 0, 0));
            // The C angles 350 then 10 are unwrapped on the copy to 350 then 370, a step of +20
            // instead of -340, while the source keeps 10.
            CoordinateTransform.UnwrapToolpathAngles(moved.Passes[0].Points);
            Assert.Equal((0.0, 10.0), (five.Passes[0].Points[0].Position.X, five.Passes[0].Points[1].CAngle));
            Assert.Equal((1.0, 370.0), (moved.Passes[0].Points[0].Position.X, moved.Passes[0].Points[1].CAngle));

            var saw = new SawOp { CutLine = new Line(0, 0, 0, 1, 0, 0), QX = 1, QZ = 2 };
            FabOperationTranslator.Translate(saw, new Vector3d(1, 2, 3));
            // Translating by (1,2,3) moves the cut line start to (1,2,3), QX from 1 to 2 and QZ
            // from 2 to 5, and sets QAX to 1.
            Assert.Equal((new Point3d(1, 2, 3), 2.0, 5.0, 1.0), (saw.CutLine.From, saw.QX, saw.QZ, saw.QAX));
        }
    }
}
