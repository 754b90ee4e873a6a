/*
 * Derives machining paths from a solid and from extra curves. Faces are split off one by one and
 * grouped by height: faces at the solid's lowest Z give the outline and holes, and near-horizontal
 * faces strictly between bottom and top give pockets with a depth. Each group's naked edges are
 * joined, converted to polylines and reduced to coordinates relative to a given origin. Digging
 * curves added by callers are converted the same way but keep their Z. Errors during extraction
 * show a Rhino dialog instead of propagating.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using cyrolor.ShopbotCAM.Models;
using Rhino.Geometry.Collections;
using Rhino.UI;

namespace cyrolor.ShopbotCAM.Elements
{
    public class BrepElement : IElement, ICloneable
    {
        /// <summary>
        /// The stored solid is the one passed in, not a copy. Only Clone duplicates it.
        /// </summary>
        private readonly Brep brep;
        /// <summary>
        /// Curves collect here in call order, including duplicates, and are read only by
        /// GetDiggingPaths.
        /// </summary>
        private List<Curve> diggingCurves;

        public BrepElement(Brep _brep)
        {
            brep = _brep;
            diggingCurves = new List<Curve>();
        }

        public void AddDiggingCurve(Curve curve) {
            diggingCurves.Add(curve);
        }

        public void AddDiggingCurves(List<Curve> curves) {
            diggingCurves.AddRange(curves);
        }

        /// <summary>
        /// Returns the hole loops of the bottom face as 2D coordinates. It returns null, not an
        /// empty list, when there is no bottom face or no inner edges.
        /// </summary>
        public List<List<Coord2d>> GetInnerPaths(Point3d origin)
        {
            var bottomBrep = GetBottomSurface(brep);

            if (bottomBrep is null)
            {
                return null;
            }

            var polylines = GetPolylineCurvesFromBrep(bottomBrep, false, false);

            if (polylines.Count == 0)
            {
                return null;
            }

            List<List<Coord2d>> innerPaths = new List<List<Coord2d>>();

            for (int j = 0; j < polylines.Count; j++)
            {
                var polyline = polylines[j];
                List<Coord2d> curPaths = new List<Coord2d>();
                for (int i = 0; i < polyline.PointCount; i++)
                {
                    var pt = polyline.Point(i);
                    // Z is dropped because the bottom outline is treated as flat.
                    Coord2d coord = new Coord2d(pt.X - origin.X, pt.Y - origin.Y);

                    // Any point after the first that lies within 0.1 of the first point is
                    // skipped. This removes the repeated closing point of a closed polyline, so a
                    // closed square stored as 5 points yields 4 coordinates.
                    if (i != 0 && pt.DistanceTo(polyline.Point(0)) < 0.1)
                    {
                        continue;
                    }
                    curPaths.Add(coord);
                }

                innerPaths.Add(curPaths);
            }

            return innerPaths;
        }

        /// <summary>
        /// Returns the bottom face's outer edge as 2D coordinates. If no outer loop is found, it
        /// shows an error dialog and returns null.
        /// </summary>
        public List<Coord2d> GetOuterPath(Point3d origin)
        {
            var bottomBrep = GetBottomSurface(brep);

            if (bottomBrep is null)
            {
                return null;
            }

            var polylines = GetPolylineCurvesFromBrep(bottomBrep, false, true);

            if (polylines.Count == 0)
            {
                Dialogs.ShowMessage("アウトラインを抜出できません。", "エラー");
                return null;
            }

            // Only the first joined loop is used, so any further outer loops are ignored.
            var polyline = polylines[0];

            List<Coord2d> outerPath = new List<Coord2d>();
            for (int i = 0; i < polyline.PointCount; i++)
            {
                var pt = polyline.Point(i);
                Coord2d coord = new Coord2d(pt.X - origin.X, pt.Y - origin.Y);

                if (i != 0 && pt.DistanceTo(polyline.Point(0)) < 0.1)
                {
                    continue;
                }
                outerPath.Add(coord);
            }


            return outerPath;
        }

        /// <summary>
        /// Builds one pocket for each joined group of intermediate horizontal faces. The outer
        /// loop, the hole loops and the depth of each group come from the same index of the two
        /// lists returned by GetTopSurfaces.
        /// </summary>
        public List<PocketPath> GetPocketPaths(Point3d origin)
        {
            List<double> topHeights;
            var topSurfaces = GetTopSurfaces(brep, out topHeights);

            if (topSurfaces is null)
            {
                return null;
            }


            List<PocketPath> pocketPaths = new List<PocketPath>();

            for (int k = 0; k < topHeights.Count; k++)
            {
                double height = topHeights[k];
                Brep surface = topSurfaces[k];

                // Groups with an area below 1 square unit are skipped as too small to pocket.
                if (surface.GetArea() < 1)
                {
                    continue;
                }

                var outerPolylines = GetPolylineCurvesFromBrep(surface, false, true);

                if (outerPolylines.Count == 0)
                {
                    continue;
                }
                var outerPolyline = outerPolylines[0];

                List<Coord2d> outerPath = new List<Coord2d>();
                for (int i = 0; i < outerPolyline.PointCount; i++)
                {
                    var pt = outerPolyline.Point(i);
                    Coord2d coord = new Coord2d(pt.X - origin.X, pt.Y - origin.Y);

                    if (i != 0 && pt.DistanceTo(outerPolyline.Point(0)) < 0.1)
                    {
                        continue;
                    }
                    outerPath.Add(coord);
                }

                var innerPolylines = GetPolylineCurvesFromBrep(surface, false, false);

                List<List<Coord2d>> innerPaths = new List<List<Coord2d>>();

                for (int j = 0; j < innerPolylines.Count; j++)
                {
                    var polyline = innerPolylines[j];
                    List<Coord2d> curPaths = new List<Coord2d>();
                    for (int i = 0; i < polyline.PointCount; i++)
                    {
                        var pt = polyline.Point(i);
                        Coord2d coord = new Coord2d(pt.X - origin.X, pt.Y - origin.Y);

                        if (i != 0 && pt.DistanceTo(polyline.Point(0)) < 0.1)
                        {
                            continue;
                        }
                        curPaths.Add(coord);
                    }

                    innerPaths.Add(curPaths);
                }

                // The height passed here is the depth below the solid's top, as computed in
                // GetTopSurfaces.
                PocketPath pocketPath = new PocketPath(outerPath, innerPaths, height);
                pocketPaths.Add(pocketPath);
            }

            return pocketPaths;
        }

        /// <summary>
        /// Converts each digging curve to a polyline and shifts it by the origin in all three axes.
        /// Curves that fail to convert or have fewer than 2 points are left out. Unlike the 2D
        /// paths, closing points are not removed.
        /// </summary>
        public List<List<Coord3d>> GetDiggingPaths(Point3d origin) { 
            List<List<Coord3d>> diggingPaths = new List<List<Coord3d>>();
            foreach (var curve in diggingCurves) {
                var polyline = ConvertToPolyline(curve);
                if (polyline != null && polyline.PointCount >= 2) {
                    List<Coord3d> curPath = new List<Coord3d>();
                    for (int i = 0; i < polyline.PointCount; i++) {
                        var pt = polyline.Point(i);
                        Coord3d coord = new Coord3d(pt.X - origin.X, pt.Y - origin.Y, pt.Z - origin.Z);
                        curPath.Add(coord);
                    }

                    diggingPaths.Add(curPath);
                }
            }

            return diggingPaths;
        }

        /// <summary>
        /// Picks faces whose bounding-box centre lies within 0.1 of the solid's minimum Z. For a
        /// part from Z 0 to 18, a side wall centred at Z 9 is rejected and the underside at Z 0 is
        /// kept.
        /// </summary>
        private Brep GetBottomSurface(Brep brep)
        {
            var brepBBox = brep.GetBoundingBox(true);

            var faces = GetBrepFaces(brep);
            List<Brep> bottomSurfaces = new List<Brep>();
            for (int i = 0; i < faces.Count; i++)
            {
                var faceBrep = faces[i];
                var faceBBox = faceBrep.GetBoundingBox(true);

                if (Math.Abs(brepBBox.Min.Z - faceBBox.Center.Z) < 0.1)
                {
                    bottomSurfaces.Add(faceBrep);
                }
            }


            if (bottomSurfaces.Count == 0)
            {
                return null;
            }

            var bottomSurface = Brep.JoinBreps(bottomSurfaces, 0.01);
            // If joining leaves several pieces, only the first is returned.
            return bottomSurface[0];
        }

        private List<Brep> GetTopSurfaces(Brep brep, out List<double> topHeights)
        {
            var brepBBox = brep.GetBoundingBox(true);

            var faces = GetBrepFaces(brep);
            topHeights = new List<double>();
            List<Brep> topSurfaces = new List<Brep>();
            for (int i = 0; i < faces.Count; i++)
            {
                var faceBrep = faces[i];
                var faceBBox = faceBrep.GetBoundingBox(true);

               
                // The face is excluded when it sits at the bottom level.
                bool aboveBottom = Math.Abs(brepBBox.Min.Z - faceBBox.Center.Z) > 0.1;
                var surface = faceBrep.Surfaces[0];
                // The dot product of the normal at the surface's parameter midpoint with Z is
                // compared by absolute value, so upward and downward faces both count. A value
                // above 0.5 means the normal is within 60 degrees of vertical. For example, a 45
                // degree tilt gives 0.707 and passes.
                bool nearlyHorizontal = Math.Abs(Vector3d.Multiply(surface.NormalAt(surface.Domain(0).Mid, surface.Domain(1).Mid), Vector3d.ZAxis)) > 0.5;

                // The face is also excluded at the top level, which leaves only faces strictly
                // between top and bottom.
                bool belowTop = Math.Abs(brepBBox.Max.Z - faceBBox.Center.Z) > 0.1;

                if (nearlyHorizontal && belowTop && aboveBottom)
                {
                    topSurfaces.Add(faceBrep);
                }
            }


            if (topSurfaces.Count == 0)
            {
                return null;
            }

            // Heights are added in the same order as the joined breps, so topHeights[k] belongs to
            // the k-th entry of the returned list.
            var topBreps = Brep.JoinBreps(topSurfaces, 0.01).ToList();

            foreach (var _surface in topBreps)
            {
                Point3d centroid = AreaMassProperties.Compute(_surface).Centroid;
                // The depth below the top is truncated toward zero to two decimals. With a top at
                // 18 and a centroid at 12.345, 5.655 becomes 5.65.
                double _height = Math.Truncate((brepBBox.Max.Z - centroid.Z) * 100) / 100;

                topHeights.Add(_height);
            }

            return topBreps;
        }

        /// <summary>
        /// Splits a copy of the solid into one brep per face, so that extraction never acts on the
        /// stored solid. When extraction returns null, the face's owning brep is used instead. On
        /// an exception it shows a dialog and returns the faces gathered so far.
        /// </summary>
        private List<Brep> GetBrepFaces(Brep inputBrep)
        {
            var duplicatedBrep = inputBrep.Duplicate() as Brep;
            var faces = duplicatedBrep.Faces;
            List<Brep> breps = new List<Brep>();
            try
            {
                foreach (var face in faces)
                {
                    var brep = faces.ExtractFace(face.FaceIndex);

                    if (brep is null)
                    {
                        brep = face.Brep;
                    }

                    breps.Add(brep);
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材から面を取得できませんでした。\n" + e.ToString(), "エラー");
            }

            return breps;
        }

        /// <summary>
        /// The flags select which naked edges are taken: both flags give outer and inner edges,
        /// outside alone gives outer edges, and neither gives inner edges only. Edges are joined,
        /// each joined curve becomes a polyline, and the polylines are joined again.
        /// </summary>
        private List<PolylineCurve> GetPolylineCurvesFromBrep(Brep brep, bool both, bool outside)
        {
            List<PolylineCurve> polylines = new List<PolylineCurve>();
            try
            {
                Curve[] Edges;

                if (both)
                {
                    Edges = brep.DuplicateNakedEdgeCurves(true, true);
                }
                else if (outside)
                {
                    Edges = brep.DuplicateNakedEdgeCurves(true, false);
                }
                else
                {
                    Edges = brep.DuplicateNakedEdgeCurves(false, true);
                }

                Edges = Curve.JoinCurves(Edges);

                foreach (var crv in Edges)
                {
                    var polyline = ConvertToPolyline(crv);
                    polylines.Add(polyline);
                }

                var joinedCrvs = Curve.JoinCurves(polylines);
                polylines = new List<PolylineCurve>();

                foreach (var crv in joinedCrvs)
                {
                    // A join that comes back as another kind of curve is made a polyline again,
                    // so the list holds no null entry.
                    polylines.Add(crv as PolylineCurve ?? ConvertToPolyline(crv));
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("サーフェスからポリラインを取得できませんでした。\n" + e.ToString(), "エラー");
            }

            return polylines;
        }


        /// <summary>
        /// Splits the curve at each G-smooth discontinuity. Each piece is turned into a polyline
        /// using the active document's tolerances, with segment lengths limited to 0.1 to 1000. The
        /// pieces are then joined and the first result is returned. On any exception it shows a
        /// dialog and returns an empty PolylineCurve.
        /// </summary>
        private PolylineCurve ConvertToPolyline(Curve crv)
        {
            try
            {
                //convert curve to polylines
                List<Curve> polySegments = new List<Curve>();
                List<double> domainDividePoints = new List<double>();

                double tmin = crv.Domain.Min;
                double tMax = crv.Domain.Max;

                bool found = true;
                while (found)
                {
                    found = crv.GetNextDiscontinuity(Continuity.Gsmooth_continuous, tmin, tMax, out double t);

                    if (!RhinoMath.IsValidDouble(t)) { t = 0; }

                    // Each search resumes from the last discontinuity found, so the loop ends once
                    // no further one exists in the domain.
                    if (found)
                    {
                        tmin = t;
                        domainDividePoints.Add(t);
                    }
                    //Divide curve at the discontinuities while maintaining shape
                }

                var splittedCrvs = crv.Split(domainDividePoints);
                // An empty split result means there were no split points, so the whole curve is
                // used as one piece.
                if (splittedCrvs.Length == 0)
                {
                    polySegments.Add(crv);
                }
                else
                {
                    polySegments.AddRange(splittedCrvs);
                }

                List<PolylineCurve> polylines = new List<PolylineCurve>();
                foreach (var polySeg in polySegments)
                {
                    // This needs an active Rhino document. Without one, the exception is caught
                    // below.
                    var polyline = polySeg.ToPolyline(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 0.1, 1000);
                    polylines.Add(polyline);
                }

                var joinedCrvs = Curve.JoinCurves(polylines);
                polylines = new List<PolylineCurve>();

                foreach (var joinedCrv in joinedCrvs)
                {
                    polylines.Add(joinedCrv as PolylineCurve);
                }

                // If the pieces do not join into one curve, only the first joined piece is
                // returned.
                return polylines[0];
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("曲線をポリラインに変換できませんでした。\n" + e.ToString(), "エラー");
                return new PolylineCurve();
            }
        }

        /// <summary>
        /// Duplicates the solid and each digging curve, so changing the clone does not affect this
        /// element.
        /// </summary>
        public object Clone()
        {
            return new BrepElement(this.brep.DuplicateBrep()) {
                diggingCurves = this.diggingCurves.Select(x=>x.DuplicateCurve()).ToList(),
            };
        }
    }
}
