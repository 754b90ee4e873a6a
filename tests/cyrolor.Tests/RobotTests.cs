/*
 * Checks the robot components by building Rhino geometry, tool definitions and tool-path trees in
 * code, solving each component through Host.Solve and then reading its outputs, its runtime
 * messages and the files it writes into a fresh temp folder. Host.Solve binds arguments to inputs
 * by position, so each argument list follows the component's input order, and a null leaves that
 * input unwired. Many solves run inside WithDecimalComma, so asserted strings such as "X133.3333"
 * also prove that numbers keep a decimal point under a comma culture. SamePlane, Tpp, TwoCuts,
 * KukaTool and PlateList are the shared fixtures. Tests share no state beyond these fixture
 * methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyrolor.AllConfig;
using cyrolor.Components.Analyze;
using cyrolor.Components.Generate;
using cyrolor.Components.Path;
using cyrolor.Components.Utility;
using cyrolor.DataModels;
using cyrolor.ToolDataModels;
using cyrolor.ToolPathGenerator;
using cyrolor.Types;
using cyrolor.Utilities;
using KUKAprcCore.PRC_Classes;
using KUKAprcGH.PRC_IOClasses;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static cyrolor.Tests.Host;

namespace cyrolor.Tests
{
    /// <summary>The KUKA components, each solved as Grasshopper solves it.</summary>
    public class RobotTests
    {
        /// <summary>
        /// Compares only the origin and the X and Y axes, each within tol. For orthonormal planes
        /// the Z axis follows from X and Y, so it needs no check of its own. The default of 1e-6
        /// suits exact round trips, and the robot simulations pass 1e-4.
        /// </summary>
        internal static void SamePlane(Plane expected, Plane actual, double tol = 1e-6)
        {
            Assert.True(expected.Origin.DistanceTo(actual.Origin) < tol, $"origin {actual.Origin} != {expected.Origin}");
            Assert.True((expected.XAxis - actual.XAxis).Length < tol && (expected.YAxis - actual.YAxis).Length < tol, $"axes of {actual} != {expected}");
        }

        [Fact]
        public void Kr210KinematicsSolvesForwardAndInverse()
        {
            // Six joint angles alone give the forward pose at output 0. With no target wired, the
            // solution list at output 1 stays empty.
            var c = Solve(new KR210KinematicsComponent(), 10.0, -80.0, 70.0, 20.0, 30.0, 40.0);
            var fk = Out<Plane>(c, 0);
            Assert.Empty(Out(c, 1));

            // The six zeros-and-nineties are start joints, fk is the target and the list holds
            // reference joints. Outputs 1 to 6 must be the solution nearest the reference, which
            // is the original set of angles, after rounding to 6 places.
            c = Solve(new KR210KinematicsComponent(), 0.0, -90.0, 90.0, 0.0, 0.0, 0.0, fk, new List<double> { 10, -80, 70, 20, 30, 40 });
            var nearest = Enumerable.Range(1, 6).Select(i => Out<double>(c, i)).ToArray();
            Assert.Equal(new[] { 10.0, -80, 70, 20, 30, 40 }, nearest.Select(a => Math.Round(a, 6)));
            var solutions = Out(c, 7).Cast<string>().ToList();
            Assert.True(solutions.Count >= 2);
            // Exactly one entry in the solution list carries the "*" mark, and it must be a "Sol…"
            // line. The Single call fails if none or several are marked.
            Assert.StartsWith("Sol", solutions.Single(s => s.Contains("*")));
            // Every inverse solution, and not only the chosen one, has to map back to fk under
            // forward kinematics.
            foreach (var sol in KR210Kinematics.InverseKinematics(fk))
                SamePlane(fk, KR210Kinematics.ForwardKinematics(sol[0], sol[1], sol[2], sol[3], sol[4], sol[5]));
        }
    
        /// <summary>With A5 = 0 axes 4 and 6 line up: the answer puts their whole turn on A4.</summary>
        [Fact]
        public void Kr210InverseWithTheWristStraightGivesBackTheTarget()
        {
            var fk = Out<Plane>(Solve(new KR210KinematicsComponent(), 20.0, -70.0, 100.0, 30.0, 0.0, 0.0), 0);
            var c = Solve(new KR210KinematicsComponent(), 0.0, -90.0, 90.0, 0.0, 0.0, 0.0, fk);
            // Each angle is boxed to object so that Solve's params object[] spreads the six values
            // over inputs 0 to 5. A double[] cannot convert to object[], so it would arrive as one
            // array and be wired as a list into input 0.
            var q = Enumerable.Range(1, 6).Select(i => (object)Out<double>(c, i)).ToArray();
            SamePlane(fk, Out<Plane>(Solve(new KR210KinematicsComponent(), q), 0));
        }

        /// <summary>
        /// X is world X and Y is world −Y, so Z = X × Y points down −Z, which makes a tool-down
        /// frame.
        /// </summary>
        private static readonly Plane Down = new Plane(Point3d.Origin, Vector3d.XAxis, -Vector3d.YAxis);

        /// <summary>
        /// The plane sits at Z 20 over (x, y) with the downward frame. The tool id defaults to
        /// "em10", which matches KukaTool's id.
        /// </summary>
        internal static GH_ToolPathPlane Tpp(double x, double y, ToolPathType type, string tool = "em10")
        {
            var plane = Down;
            plane.Origin = new Point3d(x, y, 20);
            return new GH_ToolPathPlane(new ToolPathPlaneModel(plane, type, tool));
        }

        /// <summary>Two cuts on one solid, each entered by a PTP move.</summary>
        internal static GH_Structure<GH_ToolPathPlane> TwoCuts()
        {
            var tree = new GH_Structure<GH_ToolPathPlane>();
            // The solids are branches {0;0} and {0;1}. Branch 0 runs along Y 0 from X 0, and
            // branch 1 runs along Y 50 from X 50.
            foreach (var (branch, x, y) in new[] { (0, 0.0, 0.0), (1, 50.0, 50.0) })
            {
                // Each branch is one PTP entry followed by four LineCut planes 10 mm apart. Branch
                // 0 cuts at X 10–40 and branch 1 at X 60–90, which gives 10 planes in all.
                tree.Append(Tpp(x, y, ToolPathType.PTP), new GH_Path(0, branch));
                for (int i = 1; i <= 4; i++)
                    tree.Append(Tpp(x + 10 * i, y, ToolPathType.LineCut), new GH_Path(0, branch));
            }
            return tree;
        }

        internal static ToolDefinition KukaTool()
        {
            var tool = Tool("em10", ToolType.Endmill, 10);
            // The tool number 5 for this machine entry shows up as "T5 M6" in cut files, and
            // MoveSpeed 12000 shows up as F12000.
            tool.Machines["kuka_kr210"] = new MachineToolRef { ToolNumber = 5 };
            tool.Defaults.MoveSpeed = 12000;
            return tool;
        }

        [Fact]
        public void PlaneToKukaWritesOneProgramPerBranch()
        {
            var tree = new GH_Structure<GH_Plane>();
            var p0 = new Plane(new Point3d(100, 200, 50), Vector3d.XAxis, Vector3d.YAxis);
            var p1 = p0;
            p1.Rotate(Math.PI * 40 / 180, Vector3d.ZAxis);
            p1.Origin = new Point3d(200, 200, 50);
            tree.AppendRange(new[] { new GH_Plane(p0), new GH_Plane(p1) }, new GH_Path(0));
            tree.AppendRange(new[] { new GH_Plane(p0), new GH_Plane(new Plane(new Point3d(100, 250, 50), Vector3d.XAxis, Vector3d.YAxis)) }, new GH_Path(1));
            var dir = TempDir();
            // Branch 0 holds two planes 100 mm apart in X, the second turned 40° about Z. Branch 1
            // holds two planes 50 mm apart in Y.
            var c = WithDecimalComma(() => Solve(new PlaneToKukaCNCComponent(), tree, null, dir, "cut", 3, true, null, null, null, new List<int> { 2 }));

            var nc = Out(c, 0).Cast<string>().ToList();
            Assert.Equal(2, nc.Count);
            // Each branch becomes its own program named from the FileName input plus a 1-based
            // index, with the header lines in this order.
            Assert.StartsWith("%cut1" + Environment.NewLine + "G90 G94" + Environment.NewLine + "T3 M6", nc[0]);
            // X133.3333 is one third of the way from X100 to X200, and C−13.3333 is one third of
            // the 40° turn with the sign the angle conversion gives. This shows that the run
            // between the two planes is split into thirds.
            Assert.Contains("G01 X133.3333 Y200.0000 Z50.0000 A0.0000 B90.0000 C-13.3333 F1500", nc[0]);
            Assert.DoesNotContain("#HSC", nc[0]);
            // Only the second program carries the #HSC spline line. The first must not carry it,
            // as the assertion above checks.
            Assert.Contains("#HSC ON [BSPLINE PATH_DEV=0.1 TRACK_DEV=1.0 MERGE=1]", nc[1]);
            // Splitting into thirds gives start, 1/3, 2/3 and end, so branch 0 of output 1 holds 4
            // planes.
            Assert.Equal(4, c.Params.Output[1].VolatileData.get_Branch(new GH_Path(0)).Count);
            // The written file matches the returned text exactly, so the file follows the same
            // name-plus-index rule.
            Assert.Equal(nc[1], File.ReadAllText(Path.Combine(dir, "cut2.nc")));
        }

        [Fact]
        public void PtpPlanesInterpolateInJointSpace()
        {
            var start = new Plane(new Point3d(1500, 0, 1500), Vector3d.ZAxis, Vector3d.YAxis);
            var end = new Plane(new Point3d(1500, 500, 1200), Vector3d.ZAxis, Vector3d.YAxis);
            var robotBase = new Plane(new Point3d(100, 0, 0), Vector3d.XAxis, Vector3d.YAxis);
            // Both targets are shifted +100 in X to match the robot base at X 100. The NC
            // therefore has to read the unshifted 1500, 0, 1500 in base coordinates.
            var moved = new[] { start, end }.Select(p => { p.Transform(Transform.Translation(new Vector3d(100, 0, 0))); return p; }).ToArray();
            // The ends' X axis is world Z, which is the frame that converts to A0 B0 C0 in the
            // code lines asserted below.
            var c = WithDecimalComma(() => Solve(new PTPInterpolateToKukaCNCComponent(), moved[0], moved[1], null, 4, null, null, "PTP", robotBase));
            var planes = Out(c, 0).Cast<Plane>().ToList();
            // The two ends must come back as the first and last of six planes.
            Assert.Equal(6, planes.Count);
            SamePlane(moved[0], planes[0]);
            SamePlane(moved[1], planes[5]);
            // Joint-space steps do not follow the straight line between the ends.
            Assert.True(planes[2].Origin.DistanceTo(new Line(moved[0].Origin, moved[1].Origin).ClosestPoint(planes[2].Origin, true)) > 10);
            var lines = Out<string>(c, 1).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("%PTP", lines[0]);
            Assert.Equal("G01 X1500.0000 Y0.0000 Z1500.0000 A0.0000 B0.0000 C0.0000 F1500", lines[3]);
            Assert.Equal("G01 X1500.0000 Y500.0000 Z1200.0000 A0.0000 B0.0000 C0.0000 F1500", lines[8]);

            // Behind the robot the end keeps the start's arm configuration, so the path stays by the line.
            var behind = new[] { new Point3d(-1500, 0, 1500), new Point3d(-1500, 300, 1500) }.Select(p => new Plane(p, -Vector3d.ZAxis, Vector3d.YAxis)).ToArray();
            // No robot base is given here. Every interpolated plane has to lie within 20 mm of the
            // straight segment.
            var back = Out(Solve(new PTPInterpolateToKukaCNCComponent(), behind[0], behind[1], null, 4), 0).Cast<Plane>();
            Assert.All(back, p => Assert.True(new Line(behind[0].Origin, behind[1].Origin).DistanceTo(p.Origin, true) < 20));
        }

        [Fact]
        public void StepPassesKeepAToolRadiusOffTheWallAndPlanesKeepAFrame()
        {
            // A trapezoid floor: its centroid lies off the square from the wall's middle.
            var floor = Parts.Planar(Parts.Polygon(0, 0, 10, 20, 0, 10, 100, 100, 10, 0, 100, 10));
            // The wall is the face at X 0 standing from Z 10 to Z 20 along the floor's Y edge.
            var wall = Parts.Planar(Parts.Polygon(0, 0, 10, 0, 100, 10, 0, 100, 20, 0, 0, 20));
            var step = new FeatureEngine.StepFeature { BaseFace = floor, AllFaces = { floor, wall }, WallFaces = { wall } };
            var router = Tool("r10", ToolType.Router, 10);
            router.Defaults.StepOver = 0.5;
            // The router is 10 wide, so its radius is 5, and StepOver 0.5 is set on its defaults.
            // The plane is a tool-down view from above the floor centre.
            var gen = new StepToolPathGenerator(step, new List<ToolDefinition> { router }, new List<int>(), new Plane(new Point3d(50, 50, 200), -Vector3d.ZAxis), floor);
            gen.GenerateToolPath();
            // The first pass on the floor at Z 10 must start at X 5. That is the wall at X 0 plus
            // the 5 mm tool radius.
            Assert.Equal(5, gen.toolPathCurve.First(c => c.PointAtStart.Z == 10).PointAtStart.X, 9);

            // A flat plane oriented for a home facing X keeps its own X rather than none.
            Assert.Equal(1, ToolPathUtility.OrientPlaneForRobot(new Plane(Point3d.Origin, Vector3d.XAxis), Plane.WorldXY).XAxis.Length, 9);
        }

        [Fact]
        public void PathToKukaCutsLinearOnCutSurfacesAndMovesPtpElsewhere()
        {
            // The front face is the one whose normal points to −Y, lying in the plane Y 0 and
            // spanning X 0–100 and Z 0–50.
            var box = new Box(Plane.WorldXY, new Interval(0, 100), new Interval(0, 40), new Interval(0, 50)).ToBrep();
            var front = box.Faces.First(f => f.NormalAt(0, 0).Y < -0.5).DuplicateFace(false);
            // The path runs 50 mm past the face at each end, at Y 0 and Z 30.
            var path = new PolylineCurve(new[] { new Point3d(-50, 0, 30), new Point3d(0, 0, 30), new Point3d(100, 0, 30), new Point3d(150, 0, 30) });

            var c = WithDecimalComma(() => Solve(new PathToKukaCNCComponent(), new List<Curve> { path }, new List<Brep> { front }, 25.0));
            // With a spacing of 25, the points on the face at X 0, 25, 50, 75 and 100 become five
            // LIN moves. The vertices at X −50 and X 150 lie off the face and become PTP moves.
            Assert.Equal(new[] { "PTP", "LIN", "LIN", "LIN", "LIN", "LIN", "PTP" }, Out(c, 3));
            var nc = Out<string>(c, 0);
            Assert.Contains("G01 X25.0000 Y0.0000 Z30.0000 A90.0000 B0.0000 C180.0000 F1500", nc);
            Assert.Contains("  SPTP {X 150.0000, Y 0.0000, Z 30.0000, A 90.0000, B 0.0000, C 180.0000}", nc);
            // Every output plane's Z axis is world −Y, which is the front face's outward normal.
            Assert.All(Out(c, 1).Cast<Plane>(), p => Assert.Equal(-1, p.ZAxis.Y, 9));
            // Output 10 must be (100, 0, 30), the last path point that lies on the face.
            Assert.Equal(new Point3d(100, 0, 30), Out<Point3d>(c, 10));

            // With no cut surfaces, each of the polyline's four vertices is a PTP move, and no G01
            // line is written.
            c = Solve(new PathToKukaCNCComponent(), new List<Curve> { path });
            Assert.Equal(4, Out(c, 3).Count(t => (string)t == "PTP"));
            Assert.DoesNotContain("G01", Out<string>(c, 0));

            // An arc off the cut surfaces is followed every 10 mm, not cut as its chord.
            var arc = new ArcCurve(new Arc(new Point3d(0, 0, 30), new Point3d(50, 50, 30), new Point3d(100, 0, 30)));
            // The half circle through these points has radius 50 and is about 157.1 mm long. Steps
            // of at most 10 mm need 16 segments, which gives 17 points.
            Assert.Equal(17, Out(Solve(new PathToKukaCNCComponent(), new List<Curve> { arc }), 3).Count);
        }

        [Fact]
        public void NcGeneratorWritesCutFilesAndKrl()
        {
            var dir = TempDir();
            // The FileName is null, so the archive falls back to the name "test".
            var c = WithDecimalComma(() => Solve(new NCGeneratorComponent(), TwoCuts(), null, new List<ToolDefinition> { KukaTool() }, null, dir, true));
            var nc = Out<string>(c, 0);
            // The program starts with the leading PTP to the first solid's entry plane at (0, 0,
            // 20).
            Assert.StartsWith("  SPTP {X 0.0000, Y 0.0000, Z 20.0000, A -180.0000, B -90.0000, C 0.0000}", nc);
            // The tool number 5 and the move speed 12000 come from KukaTool. The first G01 is the
            // first LineCut plane at X 10.
            Assert.Contains("%cut1\r\nG90 G94\r\nT5 M6\r\nG01 X10.0000 Y0.0000 Z20.0000 A0.0000 B-90.0000 C0.0000 F12000", nc);
            // After the first cut's M30, the robot moves by PTP to the second solid's entry plane
            // at (50, 50, 20).
            Assert.Contains("\r\nM30\r\n  SPTP {X 50.0000, Y 50.0000, Z 20.0000, A -180.0000, B -90.0000, C 0.0000}", nc);
            Assert.Contains("%cut2", nc);
            // Output 1 holds one line per plane of both branches, 10 in all, and ends on the last
            // cut plane (90, 50, 20).
            Assert.Equal(10, Out(c, 1).Count);
            Assert.Equal("LIN {X 90.0000, Y 50.0000, Z 20.0000, A 0.0000, B -90.0000, C 0.0000}", Out(c, 1).Last());
            using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(dir, "test.zip")))
            {
                // Entry names are sorted before they are compared, so the check does not depend on
                // the order in which the archive is written.
                Assert.Equal(new[] { "NC/Cut/cut1.nc", "NC/Cut/cut2.nc", "test.dat", "test.src" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                using (var src = new StreamReader(zip.GetEntry("test.src").Open()))
                    Assert.Contains("gCodeExecute(\"Cut/cut1.nc\")", src.ReadToEnd());
            }

            // The archive takes the FileName, and each solid its own.
            var two = TwoCuts();
            // Each {0;b} branch is copied to {1;b}, which gives two solids with two cuts each.
            foreach (var p in TwoCuts().Paths) two.AppendRange(TwoCuts().get_Branch(p).Cast<GH_ToolPathPlane>(), new GH_Path(1, p[1]));
            Solve(new NCGeneratorComponent(), two, "part", new List<ToolDefinition> { KukaTool() }, null, dir, true);
            // When a FileName is given and there are two solids, each solid gets its own archive,
            // suffixed with the solid's index.
            Assert.True(File.Exists(Path.Combine(dir, "part_0.zip")) && File.Exists(Path.Combine(dir, "part_1.zip")));
        }

        [Fact]
        public void MergeNcCodeWritesCutFilesAndKrlProgram()
        {
            var dir = TempDir();
            // The first input names its cut through its "%a" header. The second input mixes a G01
            // line with an SPTP line. The third input uses block numbers, a G1 without a space,
            // and a line that gives X alone.
            var inputs = new List<string>
            {
                "%a\nG90 G94\nT2 M6\nG01 X100 Y200 Z50 A0 B90 C0 F1500\nG01 X110 Y200 Z50 A0 B90 C0\nM30",
                "G01 X1 Y2 Z3 A0 B90 C0\n  SPTP {X 1, Y 2, Z 3, A 0, B 90, C 0}",
                "N10 G1X5 Y6 Z7 A0 B90 C0\nN20 X8",
            };
            // The merge writes the job under dir/job.
            var c = Solve(new MergeNCCodeComponent(), inputs, dir, "job", true);
            var cuts = Out(c, 0).Cast<string>().ToList();
            // The second input has no header, so it is named job2, takes tool 1 and keeps only its
            // G01 line. The SPTP line is left out.
            Assert.Equal("%job2\r\nG90 G94\r\nT1 M6\r\nG01 X1 Y2 Z3 A0 B90 C0\r\nM30\r\n", cuts[1]);
            var src = Out<string>(c, 2);
            Assert.Contains("DEF job( )", src);
            // Above the first cut's first point, the program enters at Z 700 and then moves
            // straight down to Z 600.
            Assert.Contains("  SPTP {X 100, Y 200, Z 700, A 0, B 90, C 0}\r\n  SLIN {X 100, Y 200, Z 600, A 0, B 90, C 0}", src);
            Assert.Contains("gCodeExecute(\"Cut/job2.nc\")", src);
            // Each cut is left straight up from its last point; block numbers and coordinate lines move too.
            Assert.Contains("gCodeExecute(\"Cut/a.nc\")\r\n  SLIN {X 110, Y 200, Z 700, A 0, B 90, C 0}", src);
            // The entry for the third cut comes from its block-numbered "G1X5" line.
            Assert.Contains("  SPTP {X 5, Y 6, Z 700, A 0, B 90, C 0}", src);
            // The exit takes X 8 from "N20 X8" and keeps Y 6 from the line before it.
            Assert.Contains("gCodeExecute(\"Cut/job3.nc\")\r\n  SLIN {X 8, Y 6, Z 700, A 0, B 90, C 0}", src);
            Assert.Contains("DEFDAT job", Out<string>(c, 3));
            // The .src file and the cut files sit under the job folder, and the named cut keeps
            // its own name "a".
            Assert.Equal(src, File.ReadAllText(Path.Combine(dir, "job", "job.src")));
            Assert.Equal(cuts[0], File.ReadAllText(Path.Combine(dir, "job", "Cut", "a.nc")));
            // The one SPTP line removed from the second input is reported as a warning.
            Assert.Contains(Messages(c, GH_RuntimeMessageLevel.Warning), m => m.Contains("dropped 1 SPTP/SLIN"));
        }

        [Fact]
        public void OrientBaseMovesPlanesAndCodeToWorld()
        {
            var dir = TempDir();
            var nc = "G01 X510.0000 Y200.0000 Z30.0000 A0.0000 B90.0000 C0.0000 F1500\n  SPTP {X 510.0000, Y 200.0000, Z 30.0000, A 0.0000, B 90.0000, C 0.0000}\n";
            var planes = new GH_Structure<GH_Plane>();
            // The single plane sits 10 mm in +X from the base origin and is placed in branch {3}.
            planes.Append(new GH_Plane(new Plane(new Point3d(510, 200, 0), Vector3d.ZAxis)), new GH_Path(3));
            // The base's X axis is world Y and its Y axis is world −X. A world offset d therefore
            // maps to local (d·Y, −d·X).
            var basePlane = new Plane(new Point3d(500, 200, 0), Vector3d.YAxis, -Vector3d.XAxis);
            GH_Component c = Solve(new OrientBasePlaneComponent(), basePlane, TwoCuts(), planes, nc, dir, "obp", true);
            var first = (ToolPathPlaneModel)Out(c, 0)[0];
            // The first TwoCuts plane has offset (−500, −200, 20) from the base, so in local terms
            // it becomes (−200, 500, 20) and keeps its PTP type.
            Assert.Equal((new Point3d(-200, 500, 20), ToolPathType.PTP), (first.ToolPathPlane.Origin, first.ToolPathType));
            // The offset (10, 0, 0) maps to (0, −10, 0). World X maps to local (0, −1, 0).
            Assert.Equal((new Point3d(0, -10, 0), new Vector3d(0, -1, 0)), (Out<Plane>(c, 1).Origin, Out<Plane>(c, 1).XAxis));
            // The code lines are moved in the same way and keep A, B and C. The text returned
            // gains one trailing newline.
            Assert.Equal("G01 X0.0000 Y-10.0000 Z30.0000 A0.0000 B90.0000 C0.0000 F1500\n  SPTP {X 0.0000, Y -10.0000, Z 30.0000, A 0.0000, B 90.0000, C 0.0000}\n\n", Out<string>(c, 2));
            Assert.Equal(Out<string>(c, 2), File.ReadAllText(Path.Combine(dir, "obp.nc")));

            c = Solve(new OrientBasePointComponent(), new Point3d(500, 200, 0), TwoCuts(), planes, nc, dir, "obpt", true, new List<ToolDefinition> { KukaTool() });
            // The point base only subtracts (500, 200, 0): (0, 0, 20) becomes (−500, −200, 20).
            Assert.Equal(new Point3d(-500, -200, 20), ((ToolPathPlaneModel)Out(c, 0)[0]).ToolPathPlane.Origin);
            // The plane at X 510 becomes X 10 under the translation alone.
            Assert.Equal(new Point3d(10, 0, 0), Out<Plane>(c, 1).Origin);
            // The first cut plane at X 10 Y 0 becomes X −490 Y −200.
            Assert.Contains("G01 X-490.0000 Y-200.0000 Z20.0000", Out<string>(c, 2));

            // Block numbers, a trailing point and a coordinate line after G01; the turned base
            // moves Y on the line that gives only X.
            var modal = "N10 G01 X510. Y200 Z30\nX520\n";
            // "X520" keeps Y 200 from the line before it. Its offset (20, 0) maps to (0, −20), so
            // the turned base has to write Y as well.
            Assert.Equal("N10 G01 X0.0000 Y-10.0000 Z30.0000\nX0.0000 Y-20.0000\n\n", Out<string>(Solve(new OrientBasePlaneComponent(), basePlane, null, null, modal), 2));
            // A plain translation leaves Y unchanged, so the line that gives X alone still gives X
            // alone.
            Assert.Equal("N10 G01 X10.0000 Y0.0000 Z30.0000\nX20.0000\n\n", Out<string>(Solve(new OrientBasePointComponent(), new Point3d(500, 200, 0), null, null, modal), 2));
        }
    
        [Fact]
        public void KukaAnglesRoundTripAndUnwrap()
        {
            PlaneUtility.PlaneToKukaABC(new Plane(new Point3d(100, 200, 50), Vector3d.XAxis, Vector3d.YAxis), out double a, out double b, out double c);
            // The world XY frame converts to A0 B90 C0. This agrees with the frame whose X is
            // world Z reading A0 B0 C0.
            Assert.Equal((0.0, 90.0, 0.0), (Math.Round(a, 9) + 0, Math.Round(b, 9), Math.Round(c, 9) + 0));
            // The fixed seed makes the 50 random planes the same on every run. The Plane
            // constructor makes the random axes orthonormal.
            var rnd = new Random(7);
            for (int i = 0; i < 50; i++)
            {
                var plane = new Plane(new Point3d(rnd.Next(1000), rnd.Next(1000), rnd.Next(1000)),
                    new Vector3d(rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5),
                    new Vector3d(rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5));
                PlaneUtility.PlaneToKukaABC(plane, out a, out b, out c);
                SamePlane(plane, PlaneUtility.KukaABCToPlane(plane.OriginX, plane.OriginY, plane.OriginZ, a, b, c), 1e-6);
            }
            // ClosestAngle moves the second angle by whole turns toward the first one. Here 10 +
            // 360 gives 370, which lies 20° from 350.
            Assert.Equal(370.0, PlaneUtility.ClosestAngle(350, 10), 9);
            // Here 170 − 360 gives −190, which lies 20° from −170.
            Assert.Equal(-190.0, PlaneUtility.ClosestAngle(-170, 170), 9);
        }

        [Fact]
        public void InverseKinematicsReproducesEveryReachablePose()
        {
            var rnd = new Random(3);
            for (int i = 0; i < 100; i++)
            {
                // The fixed seed 3 gives 100 joint sets drawn evenly between each axis's min and
                // max limits.
                var q = Enumerable.Range(0, 6).Select(j => KR210Kinematics.MinLimits[j] + rnd.NextDouble() * (KR210Kinematics.MaxLimits[j] - KR210Kinematics.MinLimits[j])).ToArray();
                var pose = KR210Kinematics.ForwardKinematics(q[0], q[1], q[2], q[3], q[4], q[5]);
                var solutions = KR210Kinematics.InverseKinematics(pose);
                // Every pose made by forward kinematics within the limits must have at least one
                // solution, and each solution must give that pose back.
                Assert.NotEmpty(solutions);
                foreach (var s in solutions)
                    SamePlane(pose, KR210Kinematics.ForwardKinematics(s[0], s[1], s[2], s[3], s[4], s[5]), 1e-6);
            }
        }

        [Fact]
        public void CutFilesSplitAtPtpAndTakeTheKukaToolNumber()
        {
            // The leading list holds the PTP planes before any cut. Each segment is one cutting
            // run plus the PTP planes that follow it.
            var (leading, segments) = NCCodeUtility.SplitByPtp(TwoCuts());
            Assert.Equal(new Point3d(0, 0, 20), leading.Single().ToolPathPlane.Origin);
            // The first run is followed by branch 1's PTP entry. The last run has nothing after
            // it.
            Assert.Equal(new[] { 1, 0 }, segments.Select(s => s.PtpPlanes.Count).ToArray());
            Assert.Equal(new[] { 4, 4 }, segments.Select(s => s.CuttingPlanes.Count).ToArray());

            // Short cutting runs keep their place between the PTP moves.
            var mixed = new GH_Structure<GH_ToolPathPlane>();
            // Each plane's X is the running plane count, so all the planes differ.
            foreach (var (n, type) in new[] { (2, ToolPathType.LineCut), (1, ToolPathType.PTP), (4, ToolPathType.LineCut), (1, ToolPathType.PTP), (1, ToolPathType.LineCut), (1, ToolPathType.PTP), (4, ToolPathType.LineCut) })
                for (int i = 0; i < n; i++) mixed.Append(Tpp(mixed.DataCount, 0, type), new GH_Path(0));
            var (noLeading, parts) = NCCodeUtility.SplitByPtp(mixed);
            Assert.Empty(noLeading);
            // The sequence starts with a cut, so nothing is leading. Even the single-plane run
            // becomes its own segment.
            Assert.Equal(new[] { (2, 1), (4, 1), (1, 1), (4, 0) }, parts.Select(s => (s.CuttingPlanes.Count, s.PtpPlanes.Count)));

            // This is the second segment, which cuts from X 60 at Y 50.
            var header = NCCodeUtility.GenerateCutFileContent(segments[1], new List<ToolDefinition> { KukaTool() }, "cut2", false, 15000);
            Assert.StartsWith("%cut2\r\nG90 G94\r\nT5 M6\r\nG01 X60.0000 Y50.0000", header);
            var shopbotOnly = Tool("em10", ToolType.Endmill, 10);
            shopbotOnly.Machines["shopbot"] = new MachineToolRef { ToolNumber = 9 };
            // A tool with only a "shopbot" entry gives no robot tool number, so the header falls
            // back to T1.
            Assert.Contains("T1 M6", NCCodeUtility.GenerateCutFileContent(segments[1], new List<ToolDefinition> { shopbotOnly }, "cut2", false, 15000));
            // With no tools at all, the passed feed 15000 appears on the last move before M30.
            Assert.EndsWith("F15000\r\nM30\r\n", NCCodeUtility.GenerateCutFileContent(segments[1], new List<ToolDefinition>(), "cut2", false, 15000));
        }
    
        [Fact]
        public void GCodeBecomesPrcLinAndPtpCommands()
        {
            // The "%p", "G90 G94" and "M30" lines produce no commands. Only the SPTP line and the
            // block-numbered G01 line do.
            var nc = "%p\nG90 G94\n  SPTP {X 100, Y 0, Z 50, A 0, B 90, C 0}\nN10 G01 X110.5 Y0 Z50 A0 B90 C0 F1500\nM30";
            var commands = Out(Solve(new GCodeToPRCComponent(), nc), 0).Cast<PRC_CommandData>().ToList();
            // SPTP becomes a PTP move and G01 becomes a LIN move, in the order they appear in the
            // text.
            Assert.Equal(new[] { PRC_CommandType.PTPmove, PRC_CommandType.LINmove }, commands.Select(c => c.Type).ToArray());
            Assert.Equal((110.5, 90.0, "C_DIS"), (commands[1].Move.CartVals.X, commands[1].Move.CartVals.B, commands[1].Move.NameAppendix));
            // The values are compared as given. Only the PTP move has PTPmove set.
            Assert.Equal(("010", "C_PTP", true, false), (commands[0].Move.BaseFrame, commands[0].Move.NameAppendix, commands[0].Move.PTPmove, commands[1].Move.PTPmove));
            // B=90 turns the frame's X axis (the tool) from world Z to world X.
            Assert.Equal(1, commands[1].Move.Pos.XAxis.X, 9);
            // Text with no motion line gives no commands and exactly one warning.
            var c0 = Solve(new GCodeToPRCComponent(), "M30");
            Assert.Empty(Out(c0, 0));
            Assert.Single(Messages(c0, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void KrlProjectFollowsTheProgramIntoItsCutFiles()
        {
            var dir = TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "Cut"));
            // "SPTP $H_POS" yields no command. The SLIN line omits A, B and C. "Cut/none.nc" has
            // no file behind it.
            File.WriteAllText(Path.Combine(dir, "job.src"), "DEF job( )\n  SPTP $H_POS\n  SPTP {X 100, Y 200, Z 700, A 0, B 90, C 0} ; above\n  SLIN {X 100, Y 200, Z 600}\n  gCodeExecute(\"Cut/a.nc\")\n  gCodeExecute(\"Cut/none.nc\")\nEND");
            File.WriteAllText(Path.Combine(dir, "Cut", "a.nc"), "%a\nG90 G94\nT2 M6\nG01 X100 Y200 Z50 A0 B90 C0 F1500\nG1 X110\nN30 G1X120\nY210\nM30");
            var c = Solve(new KrlProjectToPRCComponent(), dir);
            var commands = Out(c, 0).Cast<PRC_CommandData>().ToList();
            // The commands are one PTP and one LIN from the .src, then four LINs from a.nc's four
            // motion lines.
            Assert.Equal(new[] { PRC_CommandType.PTPmove, PRC_CommandType.LINmove, PRC_CommandType.LINmove, PRC_CommandType.LINmove, PRC_CommandType.LINmove, PRC_CommandType.LINmove }, commands.Select(m => m.Type).ToArray());
            Assert.Equal(new[] { true, false }, commands.Take(2).Select(m => m.Move.PTPmove));
            // The .src moves are at Z 700 and 600. Every cut line keeps Z 50 from the first G01.
            Assert.Equal(new[] { 700.0, 600, 50, 50, 50, 50 }, commands.Select(m => m.Move.CartVals.Z));
            // "G1 X110" takes Y 200 and B 90 from the line before it.
            Assert.Equal((110.0, 200.0, 90.0), (commands[3].Move.CartVals.X, commands[3].Move.CartVals.Y, commands[3].Move.CartVals.B));
            // A block-numbered line without spaces, then a line of coordinates alone.
            Assert.Equal((120.0, 210.0), (commands[5].Move.CartVals.X, commands[5].Move.CartVals.Y));
            // The summary counts the LIN moves for each cut file.
            Assert.Contains("Cut/a.nc: 4 LIN", Out<string>(c, 1));
            Assert.Contains(Messages(c, GH_RuntimeMessageLevel.Warning), m => m.EndsWith("Cut/none.nc"));
            // Exactly one remark is expected in addition to the missing-file warning.
            Assert.Single(Messages(c, GH_RuntimeMessageLevel.Remark));

            c = Solve(new KrlProjectToPRCComponent(), Path.Combine(dir, "Cut"));
            // The Cut folder holds only .nc files, so the solve fails with a single error.
            Assert.StartsWith("No .src file", Messages(c, GH_RuntimeMessageLevel.Error).Single());
        }

        [Fact]
        public void SetPrcToolsInsertsEachBranchsToolCommand()
        {
            var commands = new GH_Structure<IGH_Goo>();
            // There are three branches of eight placeholder commands, so insert positions can be
            // read by index.
            for (int b = 0; b < 3; b++)
                for (int i = 0; i < 8; i++)
                    commands.Append(new GH_String($"cmd {b}.{i}"), new GH_Path(b));
            var ids = new GH_Structure<GH_String>();
            ids.Append(new GH_String("em10"), new GH_Path(0));
            ids.Append(new GH_String("NONE"), new GH_Path(1));
            ids.Append(new GH_String("unknown"), new GH_Path(2));
            // These are the tool commands the component chooses from. KukaTool's number 5 picks
            // "Set Tool 5".
            var setTools = new List<object> { "Set Tool 4", "Set Tool 5" };
            var c = Solve(new SetPRCToolsComponent(), commands, ids, new List<ToolDefinition> { KukaTool() }, setTools);
            var tree = c.Params.Output[0].VolatileData;
            // In branch 0 the tool command sits at index 6.
            Assert.Equal("Set Tool 5", tree.get_Branch(new GH_Path(0))[6].ToString());
            // The NONE branch gets the same command at the same index.
            Assert.Equal("Set Tool 5", tree.get_Branch(new GH_Path(1))[6].ToString());
            // For an unknown id the branch keeps its eight commands untouched, and one error is
            // raised.
            Assert.Equal(8, tree.get_Branch(new GH_Path(2)).Count);
            Assert.Equal("Tool 'unknown' not found in Tool Definition list.", Messages(c, GH_RuntimeMessageLevel.Error).Single());
        }

        [Fact]
        public void PtpRobotSimulatesJointMotionBetweenPlanes()
        {
            var q0 = new[] { 0.0, -80, 100, 0, 30, 0 };
            var q1 = new[] { 30.0, -60, 90, 10, 40, 20 };
            // Forward kinematics of q0, q1, q0 gives three targets, so the run goes out and comes
            // back.
            var planes = new[] { q0, q1, q0 }.Select(q => PTPInterpolation.Fk(q[0], q[1], q[2], q[3], q[4], q[5], 645, 330, 1350, 1420, 115, 240)).ToList();
            // With 4 steps per segment, two segments give 2 × 4 + 1 = 9 frames.
            var c = Solve(new PTPRobotComponent(), planes, 4);
            var frames = c.Params.Output[0].VolatileData;
            Assert.Equal(9, frames.PathCount);
            // Item 7 of each frame branch is the TCP plane. Frames 0, 4 and 8 are the three
            // targets.
            var tcp = Enumerable.Range(0, 9).Select(i => ((GH_Plane)frames.get_Branch(new GH_Path(i))[7]).Value).ToList();
            SamePlane(planes[0], tcp[0], 1e-4);
            SamePlane(planes[1], tcp[4], 1e-4);
            SamePlane(planes[0], tcp[8], 1e-4);
            var joints = c.Params.Output[1].VolatileData;
            Assert.Equal(6, joints.get_Branch(new GH_Path(2)).Count);
            // The joint output is in radians and is turned into degrees here so it can go back
            // into Fk.
            var mid = joints.get_Branch(new GH_Path(2)).Cast<GH_Number>().Select(n => n.Value * 180 / Math.PI).ToArray();
            SamePlane(PTPInterpolation.Fk(mid[0], mid[1], mid[2], mid[3], mid[4], mid[5], 645, 330, 1350, 1420, 115, 240), tcp[2], 1e-4);
            var nc = Out<string>(c, 2).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "%PTPROBOT", "G90 G94", "T1 M6" }, nc.Take(3));
            // The three header lines are followed by one G01 for each of the 9 frames.
            Assert.Equal(9, nc.Count(l => l.StartsWith("G01 ")));

            c = Solve(new PTPRobotComponent(), planes, 4, "KR6");
            // An unknown robot name stops the solve with one error.
            Assert.StartsWith("Failed to load robot 'KR6'", Messages(c, GH_RuntimeMessageLevel.Error).Single());
            // A single plane gives no segment and produces one error.
            c = Solve(new PTPRobotComponent(), planes.Take(1).ToList());
            Assert.Equal("At least 2 planes are required.", Messages(c, GH_RuntimeMessageLevel.Error).Single());
        }

        [Fact]
        public void PtpRobotOnAMovedBaseReachesWorldTargetsAndWritesBaseLocalNc()
        {
            // The base's X axis is world Y and its Y axis is world −X, so a world offset d maps to
            // local (d·Y, −d·X).
            var robotBase = new Plane(new Point3d(300, -100, 0), Vector3d.YAxis, -Vector3d.XAxis);
            var targets = new[] { new Point3d(700, 1500, 1000), new Point3d(900, 1500, 1100) }.Select(p => new Plane(p, Vector3d.XAxis, -Vector3d.YAxis)).ToList();
            var c = WithDecimalComma(() => Solve(new PTPRobotComponent(), targets, 2, null, robotBase));
            var frames = c.Params.Output[0].VolatileData;
            SamePlane(targets[0], ((GH_Plane)frames.get_Branch(new GH_Path(0))[7]).Value, 1e-4);
            SamePlane(targets[1], ((GH_Plane)frames.get_Branch(new GH_Path(2))[7]).Value, 1e-4);
            Assert.StartsWith("G01 X1600.0000 Y-400.0000 Z1000.0000 ", Out<string>(c, 2).Split('\n')[3]);
        }

        /// <summary>A target whose flange frame is a half turn from the rest posture's, and a target's
        /// joints the same whether it ends one segment or starts the next.</summary>
        [Fact]
        public void PtpRobotSolvesAToolDownTargetOneWayWhereverItStands()
        {
            var down = new Plane(new Point3d(1800, 300, 1200), Vector3d.XAxis, -Vector3d.YAxis);
            var turned = new Plane(new Point3d(1600, -400, 1000), Vector3d.XAxis, -Vector3d.YAxis);
            // The turned target is rotated 30° about its own Z axis.
            turned.Rotate(Math.PI / 6, turned.ZAxis);
            var tilted = new Plane(new Point3d(2000, 100, 1400), Vector3d.XAxis, -Vector3d.YAxis);
            // The tilted target is rotated 30° about its own X axis.
            tilted.Rotate(Math.PI / 6, tilted.XAxis);
            var c = Solve(new PTPRobotComponent(), new List<Plane> { down, turned, tilted }, 4);
            Assert.Empty(Messages(c, GH_RuntimeMessageLevel.Error));
            SamePlane(down, ((GH_Plane)c.Params.Output[0].VolatileData.get_Branch(new GH_Path(0))[7]).Value, 1e-4);
            // Branch 4 is the end of the first segment, which is the turned target.
            var ending = c.Params.Output[1].VolatileData.get_Branch(new GH_Path(4)).Cast<GH_Number>().Select(n => n.Value);
            var starting = Solve(new PTPRobotComponent(), new List<Plane> { turned, tilted }, 4).Params.Output[1].VolatileData.get_Branch(new GH_Path(0)).Cast<GH_Number>().Select(n => n.Value);
            // Joints for the turned target must be identical whether it ends a segment or starts
            // the first one.
            Assert.Equal(starting, ending);
        }

        [Fact]
        public void PlaneListMakesEachFeaturesToolPathWithApproachAndToolChange()
        {
            // All the features of the stepped plate go into one branch {0}.
            var part = Parts.SteppedPlate();
            var features = new GH_Structure<GH_Feature>();
            foreach (var f in Out(Solve(new ExtractBFeaturesComponent(), new List<Brep> { part }), 1))
                features.Append(new GH_Feature((FeatureEngine.IFeatureBase)f), new GH_Path(0));
            var router = Tool("r12", ToolType.Router, 12, 5);
            var drill = Tool("d20", ToolType.Drill, 20, 5);
            // The tool-change plane is given by the caller and is placed inside the approach.
            var change = new List<ToolPathPlaneModel> { new ToolPathPlaneModel(new Plane(new Point3d(-500, 0, 800), Vector3d.ZAxis), ToolPathType.ToolChange, "r12") };
            var home = new Point3d(100, 50, 500);
            var c = Solve(new PlaneListComponent(), features, new List<ToolDefinition> { router, drill }, new List<Brep> { part }, home, new PathConfig { PlaneInterval = 20 }, change);

            var ids = c.Params.Output[4].VolatileData;
            // There is one id per feature branch: two router features, a hole for the drill, and a
            // final move with no tool.
            Assert.Equal(new[] { "r12", "r12", "d20", "NONE (Move)" }, ids.AllData(true).Select(g => g.ToString()));
            var planes = c.Params.Output[1].VolatileData;
            var pocket = planes.get_Branch(ids.Paths[0]).Cast<GH_ToolPathPlane>().Select(g => g.Value).ToList();
            // The first branch opens with 11 tool-change planes. Index 5 is the caller's plane.
            Assert.Equal(11, pocket.TakeWhile(m => m.ToolPathType == ToolPathType.ToolChange).Count());
            Assert.Equal(new Point3d(-500, 0, 800), pocket[5].ToolPathPlane.Origin);
            // The first feature to make planes comes in from robot home, PTP through the robot,
            // though the contours sorted before it (no saw) made none; then its own approach.
            int own = pocket.FindIndex(m => m.ToolPathPlane.OriginZ == 120);
            // Between the tool change and the feature's own first plane at Z 120 lie 19 PTP planes
            // coming from home.
            Assert.Equal(19, own - 11);
            Assert.All(pocket.Skip(11).Take(own - 10), m => Assert.Equal(ToolPathType.PTP, m.ToolPathType));
            // After the approach, the cutting depths are 15 and then 10, which is one StepDown of
            // 5 each time.
            Assert.Equal(new[] { 15.0, 10.0 }, pocket.Skip(own + 1).Where(m => m.ToolPathPlane.OriginZ < 20).Select(m => m.ToolPathPlane.OriginZ).Distinct());
            var hole = planes.get_Branch(ids.Paths[2]).Cast<GH_ToolPathPlane>().Select(g => g.Value.ToolPathPlane.Origin).ToList();
            // The hole's planes include (50, 50, −2).
            Assert.Contains(new Point3d(50, 50, -2), hole);
            Assert.NotEmpty(c.Params.Output[3].VolatileData.get_Branch(ids.Paths[1]));

            // A face that no tool cuts, sorted before them, may have its approach out of the robot's
            // reach: that stops nothing, with tools or without.
            home = new Point3d(100, 50, 600);
            // A higher home, denser planes and an 80 mm home offset are used together.
            var near = new PathConfig { PlaneInterval = 10, HomePositionOffset = 80 };
            c = Solve(new PlaneListComponent(), features, new List<ToolDefinition> { router, drill }, new List<Brep> { part }, home, near);
            Assert.Equal(new[] { "r12", "r12", "d20", "NONE (Move)" }, c.Params.Output[4].VolatileData.AllData(true).Select(g => g.ToString()));
            c = Solve(new PlaneListComponent(), features, null, new List<Brep> { part }, home, near);
            // Without tools, the feature listing says which feature has no tool, and a single
            // warning is raised.
            Assert.Contains("Hole 0: no tools", Out(c, 0));
            Assert.Equal("No tools provided", Messages(c, GH_RuntimeMessageLevel.Warning).Single());
        }

        /// <summary>The plate with its hole, cut with a saw, a router and a drill, robot home above it.</summary>
        private static PlaneListComponent PlateList(object robotName, object steps)
        {
            // The features come from ExtractBFeatures output 1, all in branch {0}.
            var part = Parts.PlateWithHole();
            var features = new GH_Structure<GH_Feature>();
            foreach (var f in Out(Solve(new ExtractBFeaturesComponent(), new List<Brep> { part }), 1))
                features.Append(new GH_Feature((FeatureEngine.IFeatureBase)f), new GH_Path(0));
            var tools = new List<ToolDefinition> { Tool("saw", ToolType.Saw, 300, 5), Tool("r10", ToolType.Router, 10, 5), Tool("d20", ToolType.Drill, 20, 5) };
            var config = new PathConfig { PlaneInterval = 10, HomePositionOffset = 150 };
            // The null fills the tool-change input, so robotName and steps land on the last two
            // inputs.
            return Solve(new PlaneListComponent(), features, tools, new List<Brep> { part }, new Point3d(100, 50, 800), config, null, robotName, steps);
        }

        [Fact]
        public void PlaneListInterpolatesTransitionsThroughTheNamedRobot()
        {
            int Transition(object robotName, object steps)
            {
                var c = PlateList(robotName, steps);
                // The first solid's first feature is read as models.
                var models = c.Params.Output[1].VolatileData.get_Branch(new GH_Path(0, 0)).Cast<GH_ToolPathPlane>().Select(g => g.Value).ToList();
                // Output 2 must hold the same planes as output 1, in the same order.
                Assert.Equal(models.Select(m => m.ToolPathPlane), c.Params.Output[2].VolatileData.get_Branch(new GH_Path(0, 0)).Cast<GH_Plane>().Select(g => g.Value));
                // Only the leading PTP planes are counted, which is the transition before the cut.
                return models.TakeWhile(m => m.ToolPathType == ToolPathType.PTP).Count();
            }
            // The approach waypoint and the cut's first target; through the robot, 2 × steps − 1 frames in their place.
            Assert.Equal((2, 6, 20), (Transition("", 3), Transition(null, 3), Transition(null, null)));
        }

        [Fact]
        public void PlaneListTransitBetweenTopAndSideHomesIsAFrame()
        {
            // With an empty robot name, every target of every branch must still be a valid plane.
            var targets = PlateList("", null).Params.Output[1].VolatileData.AllData(true).Cast<GH_ToolPathPlane>().ToList();
            Assert.All(targets, g => Assert.True(g.Value.ToolPathPlane.IsValid));
        }

        [Fact]
        public void PlaneListSawsFacesAndClearsRoundAnIsland()
        {
            var features = new GH_Structure<GH_Feature>();
            foreach (var f in Out(Solve(new ExtractBFeaturesComponent(), new List<Brep> { Parts.IslandBlock() }), 1))
                features.Append(new GH_Feature((FeatureEngine.IFeatureBase)f), new GH_Path(0));
            var saw = Tool("saw", ToolType.Saw, 300, 5);
            // The saw runs 50 mm past each end of the edge it follows.
            saw.Defaults.Overrun = 50;
            var tools = new List<ToolDefinition> { Tool("r6", ToolType.Router, 6, 5), saw, Tool("d8", ToolType.Drill, 8, 5) };
            var stock = new Box(Plane.WorldXY, new Interval(0, 100), new Interval(0, 100), new Interval(0, 20)).ToBrep();
            // The stock is a 100 × 100 × 20 box, with home 500 above its centre.
            var c = Solve(new PlaneListComponent(), features, tools, new List<Brep> { stock }, new Point3d(50, 50, 500));

            var ids = c.Params.Output[4].VolatileData;
            // There are five sawn faces, then the pocket and the boss for the router, the blind
            // hole for the drill, and a final move.
            Assert.Equal(new[] { "saw", "saw", "saw", "saw", "saw", "r6", "r6", "d8", "NONE (Move)" }, ids.AllData(true).Select(g => g.ToString()));
            // Only LineCut planes at or below the stock top are kept, which drops the approach and
            // retract planes.
            List<Point3d> Cuts(int i) => c.Params.Output[1].VolatileData.get_Branch(ids.Paths[i]).Cast<GH_ToolPathPlane>()
                .Where(g => g.Value.ToolPathType == ToolPathType.LineCut && g.Value.ToolPathPlane.OriginZ <= 20).Select(g => g.Value.ToolPathPlane.Origin).ToList();
            // The front face is sawn along its top edge and back along its bottom edge, 50 past each end.
            Assert.Contains(Enumerable.Range(0, 5).Select(Cuts), p => p.Take(6).SequenceEqual(new[] { new Point3d(-50, 0, 20), new Point3d(150, 0, 20), new Point3d(150, 0, 20), new Point3d(150, 0, 0), new Point3d(150, 0, 0), new Point3d(-50, 0, 0) }));
            // The pocket's loops stay a tool radius off the island and its walls; the boss's begin a radius out.
            double FromCentre(Point3d p) => Math.Max(Math.Abs(p.X - 50), Math.Abs(p.Y - 50));
            // FromCentre is the larger of the X and Y distances from (50, 50), so square loops
            // around the centre read as one value each.
            var pocket = Cuts(5);
            // The outer and inner loops lie just inside 27 and 15 from the centre.
            Assert.Equal((26.99, 14.99), (Math.Round(pocket.Max(FromCentre), 6), Math.Round(pocket.Min(FromCentre), 6)));
            Assert.Equal(new[] { 15.0, 10.0 }, pocket.Select(p => p.Z).Distinct());
            var boss = Cuts(6);
            // The boss loops begin just outside 13 from the centre.
            Assert.Equal(13.01, Math.Round(boss.Min(FromCentre), 6));
            Assert.Equal(new[] { 15.0, 10.0 }, boss.Select(p => p.Z).Distinct());
            // The blind hole is drilled to its floor and no further.
            Assert.Equal(new[] { new Point3d(10, 50, 20), new Point3d(10, 50, 12), new Point3d(10, 50, 12), new Point3d(10, 50, 20) }, Cuts(7));

            // A round face has no straight side to saw along.
            var disk = Parts.Planar(new ArcCurve(new Circle(new Point3d(0, 0, 20), 30)));
            // The disk face has only a curved edge, so no saw line is chosen.
            Assert.Empty(ContourUtility.SelectSawCutLinesBoundingBox(disk.Faces[0], disk, disk));
        }
    }
}
