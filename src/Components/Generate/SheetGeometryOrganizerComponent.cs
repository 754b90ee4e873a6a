/*
 * Sorts flat lists of machining geometry onto sheet rectangles and moves each sheet with its
 * geometry so the sheet's first corner sits at the XY origin. Each item is placed on the first
 * sheet whose XY bounding box, grown by the tolerance, contains one reference point of that item:
 * a Brep's box center, a curve's start point, a circle's center, or the point itself. Bottom cut
 * lines, drill normals and bottom circles are paired by index with cut lines, drill points and top
 * circles, and take their partner's sheet. Items that land on no sheet are dropped and counted.
 * Output trees use branch {i} for sheet i.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using cyrolor.License;

namespace cyrolor.Components.Generate
{
    public class SheetGeometryOrganizerComponent : GH_Component
    {
        /// <summary>
        /// Passes the name, nickname, description, tab and panel that Grasshopper shows for this
        /// component.
        /// </summary>
        public SheetGeometryOrganizerComponent()
            : base("Sheet Geometry Organizer", "SheetOrg",
                "Group flat geometry lists by enclosing sheet, then translate each sheet's geometries so the sheet's bottom-left corner is at (0,0,0). Outputs Tree (branch = sheet) ready for Step Exporter / Geometry Collector.",
                "TalvidorRobot", "01 Analyze") {}

        /// <summary>
        /// The order of registration fixes the parameter indices that SolveInstance reads with
        /// GetData and GetDataList, so both must change together.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddRectangleParameter("Sheets", "Sh",
                "Sheet rectangles (flat list). World-XY rectangles assumed.",
                GH_ParamAccess.list);
            pManager.AddBrepParameter("Walls", "W",
                "Wall Breps (flat list). Assigned by bbox center XY.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("CutLines", "CL",
                "Top-edge cut curves (flat list). Assigned by curve start point.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("CutLinesBottom", "CLb",
                "Bottom-edge cut curves (flat list). Index-paired with CutLines: assigned to the same sheet as the CutLine of matching index, regardless of its own location.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("RouteCurves", "RC",
                "Routing curves (flat list). Assigned by curve start point.",
                GH_ParamAccess.list);
            pManager.AddBrepParameter("Surfaces", "Srf",
                "Pocket Brep surfaces (flat list). Assigned by bbox center XY.",
                GH_ParamAccess.list);
            pManager.AddPointParameter("DrillPoints", "DP",
                "Drill positions (flat list). Assigned by XY.",
                GH_ParamAccess.list);
            pManager.AddVectorParameter("DrillNormals", "DN",
                "Drill normals (flat list, index-paired with DrillPoints).",
                GH_ParamAccess.list);
            pManager.AddCircleParameter("TopCircles", "TC",
                "Top-face circles (flat list). Assigned by center XY.",
                GH_ParamAccess.list);
            pManager.AddCircleParameter("BottomCircles", "BC",
                "Bottom-face circles (flat list, index-paired with TopCircles).",
                GH_ParamAccess.list);
            pManager.AddPointParameter("PadPositions", "PP",
                "Suction-pad positions (flat list). Assigned by XY.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "Tol",
                "Containment tolerance (mm) for XY-bbox membership tests.",
                GH_ParamAccess.item, 0.5);

            // Only Sheets (index 0) is required. The geometry lists may be empty, and Tolerance
            // falls back to its registered default of 0.5.
            for (int i = 1; i <= 11; i++) pManager[i].Optional = true;
        }

        /// <summary>
        /// These output indices match the SetDataTree and SetDataList calls at the end of
        /// SolveInstance. Every output is a tree with branch {i} for sheet i, except OriginVectors
        /// and Status, which are flat lists.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddRectangleParameter("Sheets", "Sh",       "Sheets after translation (each at world-XY origin). Tree branch = sheet.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Walls", "W",              "Walls per sheet, board-relative.",                            GH_ParamAccess.tree);
            pManager.AddCurveParameter("CutLines", "CL",         "CutLines per sheet, board-relative.",                         GH_ParamAccess.tree);
            pManager.AddCurveParameter("CutLinesBottom", "CLb",  "CutLinesBottom per sheet, board-relative (index-paired with CutLines).", GH_ParamAccess.tree);
            pManager.AddCurveParameter("RouteCurves", "RC",      "Route curves per sheet.",                                     GH_ParamAccess.tree);
            pManager.AddBrepParameter("Surfaces", "Srf",         "Pocket Breps per sheet.",                                     GH_ParamAccess.tree);
            pManager.AddPointParameter("DrillPoints", "DP",      "Drill positions per sheet.",                                  GH_ParamAccess.tree);
            pManager.AddVectorParameter("DrillNormals", "DN",    "Drill normals per sheet (parallel to DrillPoints branches).", GH_ParamAccess.tree);
            pManager.AddCircleParameter("TopCircles", "TC",      "Top circles per sheet.",                                      GH_ParamAccess.tree);
            pManager.AddCircleParameter("BottomCircles", "BC",   "Bottom circles per sheet (parallel to TopCircles branches).", GH_ParamAccess.tree);
            pManager.AddPointParameter("PadPositions", "PP",     "Pad positions per sheet.",                                    GH_ParamAccess.tree);
            pManager.AddVectorParameter("OriginVectors", "OV",   "Translation vector applied per sheet (= -sheet.Corner(0)).",  GH_ParamAccess.list);
            pManager.AddTextParameter("Status", "S",             "Per-sheet counts plus a leftover note for geometry that landed in no sheet.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license check runs before any input is read, so an unlicensed run sets no
            // outputs.
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            var sheets        = new List<Rectangle3d>();
            DA.GetDataList(0, sheets);
            // Without sheets no item can be assigned, so the solve stops with a warning and sets
            // no outputs.
            if (sheets.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No sheets supplied.");
                return;
            }

            var walls         = new List<Brep>();
            var cutLines      = new List<Curve>();
            var cutLinesBot   = new List<Curve>();
            var routeCurves   = new List<Curve>();
            var surfaces      = new List<Brep>();
            var drillPts      = new List<Point3d>();
            var drillNrms     = new List<Vector3d>();
            var topCircles    = new List<Circle>();
            var bottomCircles = new List<Circle>();
            var padPositions  = new List<Point3d>();
            // This value stays only if the Tolerance input supplies nothing.
            double tol        = 0.5;

            DA.GetDataList(1, walls);
            DA.GetDataList(2, cutLines);
            DA.GetDataList(3, cutLinesBot);
            DA.GetDataList(4, routeCurves);
            DA.GetDataList(5, surfaces);
            DA.GetDataList(6, drillPts);
            DA.GetDataList(7, drillNrms);
            DA.GetDataList(8, topCircles);
            DA.GetDataList(9, bottomCircles);
            DA.GetDataList(10, padPositions);
            DA.GetData(11, ref tol);

            int n = sheets.Count;

            // The boxes come from the untranslated rectangles, because every containment test
            // compares items in their original world coordinates.
            var sheetBoxes  = new BoundingBox[n];
            var sheetOffsets = new Vector3d[n];
            for (int i = 0; i < n; i++)
            {
                var r = sheets[i];
                sheetBoxes[i] = r.BoundingBox;
                var corner = r.Corner(0);
                // Z is set to zero so each item keeps its height. Example: a corner at (1200, 300,
                // 5) gives the offset (-1200, -300, 0), which moves a drill point at (1250, 350,
                // 5) to (50, 50, 5).
                sheetOffsets[i] = new Vector3d(-corner.X, -corner.Y, 0.0);
            }

            var sheetOut    = new GH_Structure<GH_Rectangle>();
            var wallOut     = new GH_Structure<GH_Brep>();
            var cutOut      = new GH_Structure<GH_Curve>();
            var cutBotOut   = new GH_Structure<GH_Curve>();
            var routeOut    = new GH_Structure<GH_Curve>();
            var surfaceOut  = new GH_Structure<GH_Brep>();
            var drillPtOut  = new GH_Structure<GH_Point>();
            var drillNmOut  = new GH_Structure<GH_Vector>();
            var topCircOut  = new GH_Structure<GH_Circle>();
            var botCircOut  = new GH_Structure<GH_Circle>();
            var padOut      = new GH_Structure<GH_Point>();

            for (int i = 0; i < n; i++)
            {
                var path = new GH_Path(i);
                var r = sheets[i];
                // Rectangle3d is a struct, so only the local copy is translated and sheets[i]
                // keeps its world position for later use.
                r.Transform(Transform.Translation(sheetOffsets[i]));
                sheetOut.Append(new GH_Rectangle(r), path);
            }

            int leftover = 0;

            for (int i = 0; i < walls.Count; i++)
            {
                var b = walls[i];
                // Null Breps are skipped without being counted as leftover.
                if (b == null) continue;
                // AssignByPoint returns the first matching sheet, so a wall whose center lies in
                // overlapping sheets goes to the lowest sheet index.
                int s = AssignByPoint(BrepCenter(b), sheetBoxes, tol);
                if (s < 0) { leftover++; continue; }
                // The translation is applied to a duplicate so the input Brep keeps its original
                // placement.
                var dup = b.DuplicateBrep();
                dup.Translate(sheetOffsets[s]);
                wallOut.Append(new GH_Brep(dup), new GH_Path(s));
            }

            // Pass 1: top CutLines anchor the assignment.
            int[] cutTopAssignment = new int[cutLines.Count];
            // A null cut line records -1, so its paired bottom curve is also treated as
            // unassigned. The null itself is not counted as leftover.
            for (int i = 0; i < cutLines.Count; i++)
            {
                var cl = cutLines[i];
                if (cl == null) { cutTopAssignment[i] = -1; continue; }
                int s = AssignByPoint(cl.PointAtStart, sheetBoxes, tol);
                cutTopAssignment[i] = s;
                if (s < 0) { leftover++; continue; }
                var dup = cl.DuplicateCurve();
                dup.Translate(sheetOffsets[s]);
                cutOut.Append(new GH_Curve(dup), new GH_Path(s));
            }

            // Pass 2: bottom CutLines are index-paired with CutLines, so they
            // inherit the top cut's sheet rather than being assigned by their
            // own location.
            for (int i = 0; i < cutLinesBot.Count; i++)
            {
                var cl = cutLinesBot[i];
                if (cl == null) continue;
                // A bottom curve whose index has a top partner reuses that sheet even when it lies
                // elsewhere. A bottom curve beyond the end of the top list is tested by its own
                // start point.
                int s = i < cutTopAssignment.Length
                    ? cutTopAssignment[i]
                    : AssignByPoint(cl.PointAtStart, sheetBoxes, tol);
                // A bottom curve paired with a null or unassigned top curve is counted in leftover
                // here.
                if (s < 0) { leftover++; continue; }
                var dup = cl.DuplicateCurve();
                dup.Translate(sheetOffsets[s]);
                cutBotOut.Append(new GH_Curve(dup), new GH_Path(s));
            }

            for (int i = 0; i < routeCurves.Count; i++)
            {
                var rc = routeCurves[i];
                if (rc == null) continue;
                // Only the start point decides the sheet, so a route that crosses a sheet edge
                // follows the sheet where it begins.
                int s = AssignByPoint(rc.PointAtStart, sheetBoxes, tol);
                if (s < 0) { leftover++; continue; }
                var dup = rc.DuplicateCurve();
                dup.Translate(sheetOffsets[s]);
                routeOut.Append(new GH_Curve(dup), new GH_Path(s));
            }

            for (int i = 0; i < surfaces.Count; i++)
            {
                var b = surfaces[i];
                if (b == null) continue;
                int s = AssignByPoint(BrepCenter(b), sheetBoxes, tol);
                if (s < 0) { leftover++; continue; }
                var dup = b.DuplicateBrep();
                dup.Translate(sheetOffsets[s]);
                surfaceOut.Append(new GH_Brep(dup), new GH_Path(s));
            }

            // Drills and DrillNormals share an index pair; precompute drill-point
            // assignments once so DrillNormals can reuse them by index.
            var drillAssignment = new int[drillPts.Count];
            // Point3d has no null case, so each drill point gets an assignment entry, and index i
            // of drillAssignment stays aligned with drillPts.
            for (int i = 0; i < drillPts.Count; i++)
            {
                int s = AssignByPoint(drillPts[i], sheetBoxes, tol);
                drillAssignment[i] = s;
                if (s < 0) { leftover++; continue; }
                // Adding the offset vector moves the point in X and Y only.
                var moved = drillPts[i] + sheetOffsets[s];
                drillPtOut.Append(new GH_Point(moved), new GH_Path(s));
            }
            for (int i = 0; i < drillNrms.Count; i++)
            {
                // A normal past the end of the drill list gets -1 and is dropped without being
                // counted as leftover. Kept normals are copied unchanged because a translation
                // does not alter directions.
                int s = i < drillAssignment.Length ? drillAssignment[i] : -1;
                if (s < 0) continue;
                drillNmOut.Append(new GH_Vector(drillNrms[i]), new GH_Path(s));
            }

            var topAssignment = new int[topCircles.Count];
            for (int i = 0; i < topCircles.Count; i++)
            {
                var c = topCircles[i];
                // Circle is a struct, so no null check is needed, and topAssignment stays
                // index-aligned with topCircles.
                int s = AssignByPoint(c.Center, sheetBoxes, tol);
                topAssignment[i] = s;
                if (s < 0) { leftover++; continue; }
                // The circle is rebuilt at the moved center with the same normal and radius rather
                // than being transformed.
                var moved = new Circle(new Plane(c.Center + sheetOffsets[s], c.Normal), c.Radius);
                topCircOut.Append(new GH_Circle(moved), new GH_Path(s));
            }
            // BottomCircles are index-paired with TopCircles: use the paired top
            // circle's assignment; only fall back to a point test if the lists
            // are unparallel.
            for (int i = 0; i < bottomCircles.Count; i++)
            {
                // Unlike bottom cut lines, a bottom circle whose partner is unassigned is skipped
                // without adding to leftover.
                int s = i < topAssignment.Length
                    ? topAssignment[i]
                    : AssignByPoint(bottomCircles[i].Center, sheetBoxes, tol);
                if (s < 0) continue;
                var c = bottomCircles[i];
                var moved = new Circle(new Plane(c.Center + sheetOffsets[s], c.Normal), c.Radius);
                botCircOut.Append(new GH_Circle(moved), new GH_Path(s));
            }

            for (int i = 0; i < padPositions.Count; i++)
            {
                // Pads are assigned and moved like drill points, but they have no paired list.
                int s = AssignByPoint(padPositions[i], sheetBoxes, tol);
                if (s < 0) { leftover++; continue; }
                var moved = padPositions[i] + sheetOffsets[s];
                padOut.Append(new GH_Point(moved), new GH_Path(s));
            }

            // Status numbers sheets from 1 while branch paths start at 0, so "Sheet1" describes
            // branch {0}. Paired outputs are not listed because they follow their partners, apart
            // from unpaired extras.
            var statusLines = new List<string>();
            for (int i = 0; i < n; i++)
            {
                var path = new GH_Path(i);
                // PathExists guards sheets that received no items of a category, because Append
                // creates a branch only when something is added to it.
                int wc = wallOut.PathExists(path)    ? wallOut.get_Branch(path).Count    : 0;
                int cc = cutOut.PathExists(path)     ? cutOut.get_Branch(path).Count     : 0;
                int rc = routeOut.PathExists(path)   ? routeOut.get_Branch(path).Count   : 0;
                int sc = surfaceOut.PathExists(path) ? surfaceOut.get_Branch(path).Count : 0;
                int dc = drillPtOut.PathExists(path) ? drillPtOut.get_Branch(path).Count : 0;
                int tc = topCircOut.PathExists(path) ? topCircOut.get_Branch(path).Count : 0;
                int pc = padOut.PathExists(path)     ? padOut.get_Branch(path).Count     : 0;
                statusLines.Add($"Sheet{i + 1}: walls={wc}, cuts={cc}, routes={rc}, " +
                                $"surfaces={sc}, drills={dc}, topCircles={tc}, pads={pc}");
            }
            // Leftover mixes all categories that count unassigned items into one total, so the
            // note gives no breakdown by category.
            if (leftover > 0)
            {
                statusLines.Add($"⚠ {leftover} item(s) not contained in any sheet (skipped).");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{leftover} geometry item(s) not contained in any sheet — skipped.");
            }

            DA.SetDataTree(0, sheetOut);
            DA.SetDataTree(1, wallOut);
            DA.SetDataTree(2, cutOut);
            DA.SetDataTree(3, cutBotOut);
            DA.SetDataTree(4, routeOut);
            DA.SetDataTree(5, surfaceOut);
            DA.SetDataTree(6, drillPtOut);
            DA.SetDataTree(7, drillNmOut);
            DA.SetDataTree(8, topCircOut);
            DA.SetDataTree(9, botCircOut);
            DA.SetDataTree(10, padOut);
            // Offsets are emitted in sheet order, so list item i is the translation that was
            // applied to branch {i}.
            DA.SetDataList(11, sheetOffsets.Select(v => new GH_Vector(v)));
            DA.SetDataList(12, statusLines);
        }

        /// <summary>
        /// Tests X and Y against each box grown by tol, ignores Z, and returns the first index that
        /// passes, or -1 when none does. Example: for a box spanning X 0 to 1000 with tol 0.5, X =
        /// 1000.4 passes and X = 1000.6 fails.
        /// </summary>
        private static int AssignByPoint(Point3d pt, BoundingBox[] bbs, double tol)
        {
            for (int i = 0; i < bbs.Length; i++)
            {
                var b = bbs[i];
                if (pt.X < b.Min.X - tol || pt.X > b.Max.X + tol) continue;
                if (pt.Y < b.Min.Y - tol || pt.Y > b.Max.Y + tol) continue;
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the center of the accurate bounding box, which can fall outside the Brep itself
        /// (for example on an L-shaped part). Its Z value has no effect on assignment.
        /// </summary>
        private static Point3d BrepCenter(Brep b)
        {
            var bb = b.GetBoundingBox(true);
            return new Point3d(
                (bb.Min.X + bb.Max.X) / 2,
                (bb.Min.Y + bb.Max.Y) / 2,
                (bb.Min.Z + bb.Max.Z) / 2);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The icon is read from an embedded resource. If that resource is not found, null
                // is returned and Grasshopper falls back to its default icon.
                var stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-geocollector.png");
                return stream != null ? new System.Drawing.Bitmap(stream) : null;
            }
        }
        /// <summary>
        /// Grasshopper uses this GUID to recognize the component in saved definitions, so changing
        /// it breaks existing files that contain it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("09beeab5-79d8-4528-bdd1-40b4f229b9be");
    }
}
