/*
 * Turns extracted machining features into Grasshopper data trees for later toolpath work. Process
 * picks one of four handlers by feature type. Each handler checks its input geometry and then
 * appends items to the typed trees under the sheet path. It also mirrors the same geometry into
 * GeometryOutput under the feature path. When a feature's input is missing or unusable, most
 * handlers record a warning and append nothing. The builder keeps accumulating across calls, so
 * one instance collects the output for every feature passed to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using cyrolor.FeatureEngine;
using cyrolor.Utilities;

namespace cyrolor.DataModels
{
    /// <summary>
    /// Builds geometry outputs from extracted feature data.
    /// Handles pocket, hole, face contour, and step feature processing.
    /// </summary>
    public class GeometrySetBuilder
    {
        /// <summary>
        /// Per-sheet output trees keyed by the sheetPath given to Process, so every feature on one
        /// sheet appends into the same branch.
        /// </summary>
        public GH_Structure<GH_Curve> CutLines { get; } = new GH_Structure<GH_Curve>();
        public GH_Structure<GH_Curve> BottomCutLines { get; } = new GH_Structure<GH_Curve>();
        public GH_Structure<GH_Curve> RouteCurves { get; } = new GH_Structure<GH_Curve>();
        public GH_Structure<GH_Point> DrillPoints { get; } = new GH_Structure<GH_Point>();
        public GH_Structure<GH_Vector> DrillNormals { get; } = new GH_Structure<GH_Vector>();
        public GH_Structure<GH_Brep> Surfaces { get; } = new GH_Structure<GH_Brep>();
        public GH_Structure<GH_Circle> TopCircles { get; } = new GH_Structure<GH_Circle>();
        public GH_Structure<GH_Circle> BottomCircles { get; } = new GH_Structure<GH_Circle>();
        /// <summary>
        /// All feature geometry, branched by feature path. Parallel to the structured lists above.
        /// </summary>
        public GH_Structure<IGH_GeometricGoo> GeometryOutput { get; } = new GH_Structure<IGH_GeometricGoo>();
        /// <summary>
        /// Receives one message per feature skipped for missing or unusable geometry; skipped
        /// features leave every tree unchanged because all checks run before any append.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Every item added to a typed tree gets its own wrapper here as well, so GeometryOutput
        /// holds a separate instance from the per-sheet trees.
        /// </summary>
        private void AppendGeo(IGH_GeometricGoo goo, GH_Path featurePath)
        {
            GeometryOutput.Append(goo, featurePath);
        }

        /// <summary>
        /// Wrapping the circle as an ArcCurve lets it sit in the generic geometry tree next to
        /// curves and breps.
        /// </summary>
        private void AppendCircleAsGeo(Circle circle, GH_Path featurePath)
        {
            AppendGeo(new GH_Curve(new ArcCurve(circle)), featurePath);
        }

        /// <summary>
        /// Dispatches processing for a single feature by type.
        /// </summary>
        public void Process(IFeatureBase feature, GH_Path sheetPath, GH_Path featurePath)
        {
            // Only these four types are handled; any other feature, including null, matches no
            // test and adds neither output nor a warning.
            if (feature is PocketFeature pocket)
            {
                ProcessPocketFeature(pocket, sheetPath, featurePath);
            }
            else if (feature is FaceContourFeature contour)
            {
                ProcessContourFeature(contour, sheetPath, featurePath);
            }
            else if (feature is HoleFeature hole)
            {
                ProcessHoleFeature(hole, sheetPath, featurePath);
            }
            else if (feature is StepFeature step)
            {
                ProcessStepFeature(step, sheetPath, featurePath);
            }
        }

        private void ProcessPocketFeature(PocketFeature pocket, GH_Path path, GH_Path featurePath)
        {
            if (pocket.PocketShape == PocketShape.Circular)
            {
                // Inclined pockets take their top circle from the offset base face curve instead
                // of the edge loop; the bottom is the base face curve in both cases.
                var topCurve = pocket.PocketType == PocketType.inclined
                    ? pocket.OffsetedBaseFaceCurve
                    : pocket.PocketEdgeLoopCurve;
                var bottomCurve = pocket.BaseFaceCurve;

                if (topCurve == null || bottomCurve == null)
                {
                    Warnings.Add($"PocketFeature (index {pocket.Index}): missing circle curves — skipped");
                    return;
                }

                // Without an active Rhino document the circle-fit tolerance falls back to 0.01.
                double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
                if (!topCurve.TryGetCircle(out Circle topCircle, tol))
                {
                    Warnings.Add($"PocketFeature (index {pocket.Index}): top curve is not circular — skipped");
                    return;
                }
                if (!bottomCurve.TryGetCircle(out Circle bottomCircle, tol))
                {
                    Warnings.Add($"PocketFeature (index {pocket.Index}): bottom curve is not circular — skipped");
                    return;
                }

                // Top and bottom are appended as a pair, so TopCircles and BottomCircles stay
                // index-aligned within each sheet branch.
                TopCircles.Append(new GH_Circle(topCircle), path);
                BottomCircles.Append(new GH_Circle(bottomCircle), path);
                AppendCircleAsGeo(topCircle, featurePath);
                AppendCircleAsGeo(bottomCircle, featurePath);
            }
            else // Freeform
            {
                // Only the first base face becomes the milling surface; any further base faces are
                // ignored.
                if (pocket.BaseFaces == null || pocket.BaseFaces.Count == 0 || pocket.BaseFaces[0] == null)
                {
                    Warnings.Add($"PocketFeature (index {pocket.Index}): no base face available — skipped");
                    return;
                }
                Surfaces.Append(new GH_Brep(pocket.BaseFaces[0]), path);
                AppendGeo(new GH_Brep(pocket.BaseFaces[0]), featurePath);
            }
        }

        private void ProcessContourFeature(FaceContourFeature contour, GH_Path path, GH_Path featurePath)
        {
            if (contour.FaceExteriorCurve == null)
            {
                Warnings.Add($"FaceContourFeature (index {contour.Index}): no exterior curve — skipped");
                return;
            }

            // Horizontal planar faces, with or without holes, are not turned into contour cuts.
            if ((contour.OuterContourType == FaceContourType.Planar || contour.OuterContourType == FaceContourType.PlanarWithFeatures) &&
                contour.BaseFace?.Faces.Count > 0 &&
                contour.BaseFace.Faces[0].TryGetPlane(out Plane fp) &&
                Math.Abs(fp.Normal * Vector3d.ZAxis) > 0.99)
            {
                // The normal test |n·Z| > 0.99 accepts faces within about 8° of horizontal, and
                // these are dropped without a warning.
                return;
            }

            // When the exterior curve yields no segments, the whole curve is used as the single
            // segment.
            var segments = contour.FaceExteriorCurve.DuplicateSegments();
            if (segments == null || segments.Length == 0)
            {
                segments = new[] { contour.FaceExteriorCurve.DuplicateCurve() };
            }

            // The tolerance is ten times the model tolerance, so 0.01 becomes 0.1. With no
            // document the product is null and the value falls back to 0.1.
            double zTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance * 10.0 ?? 0.1;
            // A segment counts as horizontal when its start and end heights differ by less than
            // zTol; only the endpoints are compared.
            var horizontalSegs = segments.Where(s => Math.Abs(s.PointAtStart.Z - s.PointAtEnd.Z) < zTol).ToList();

            // When nothing is horizontal, every segment becomes a cut line. Otherwise sloped and
            // vertical segments are discarded.
            if (horizontalSegs.Count == 0)
            {
                foreach (var seg in segments)
                {
                    CutLines.Append(new GH_Curve(seg), path);
                    AppendGeo(new GH_Curve(seg), featurePath);
                }
            }
            else
            {
                // Segments are bucketed by midpoint height, and each joins the first existing key
                // within zTol. With zTol 0.1 and midpoints 20.00, 20.05 and 5.0, this gives keys
                // 20.00 (two segments) and 5.0.
                var levels = new Dictionary<double, List<Curve>>();
                foreach (var seg in horizontalSegs)
                {
                    double z = seg.PointAtNormalizedLength(0.5).Z;
                    double? existing = null;
                    foreach (double key in levels.Keys)
                        if (Math.Abs(key - z) < zTol) { existing = key; break; }

                    if (existing.HasValue)
                        levels[existing.Value].Add(seg);
                    else
                        levels[z] = new List<Curve> { seg };
                }

                // A single height level yields plain cut lines with no bottom partners.
                if (levels.Count == 1)
                {
                    foreach (var seg in levels.Values.First())
                    {
                        CutLines.Append(new GH_Curve(seg), path);
                        AppendGeo(new GH_Curve(seg), featurePath);
                    }
                }
                else
                {
                    // Multi-level: pair outer (higher) / inner (lower) segments by index position
                    var sortedZ = levels.Keys.OrderByDescending(z => z).ToList();
                    // Only the highest and lowest levels are used; any intermediate level is
                    // dropped.
                    var outer = levels[sortedZ.First()];
                    var inner = levels[sortedZ.Last()];
                    // Pairs are formed by list position, which follows segment order along the
                    // exterior curve. With 4 outer and 3 inner segments, 3 pairs are made and
                    // surplus inner segments are dropped.
                    int count = Math.Min(outer.Count, inner.Count);

                    for (int i = 0; i < count; i++)
                    {
                        CutLines.Append(new GH_Curve(outer[i]), path);
                        BottomCutLines.Append(new GH_Curve(inner[i]), path);
                        AppendGeo(new GH_Curve(outer[i]), featurePath);
                        AppendGeo(new GH_Curve(inner[i]), featurePath);
                    }
                    // Outer segments without a partner still become cut lines, but get no bottom
                    // line.
                    for (int i = count; i < outer.Count; i++)
                    {
                        CutLines.Append(new GH_Curve(outer[i]), path);
                        AppendGeo(new GH_Curve(outer[i]), featurePath);
                    }
                }
            }
        }

        private void ProcessHoleFeature(HoleFeature hole, GH_Path path, GH_Path featurePath)
        {
            // Non-circular holes produce no output and no warning.
            if (hole.HoleShape == HoleShape.Circular)
            {
                Curve curve1 = hole.HoleStartCurve;
                Curve curve2 = hole.HoleEndCurve;

                if (curve1 == null || curve2 == null)
                {
                    Warnings.Add($"HoleFeature (index {hole.Index}): missing start/end curves — skipped");
                    return;
                }

                // Comparing midpoint heights picks the higher curve as the top whatever the
                // start/end naming. For z1 = 0 and z2 = 18, curve2 becomes upper.
                double z1 = curve1.PointAtNormalizedLength(0.5).Z;
                double z2 = curve2.PointAtNormalizedLength(0.5).Z;
                Curve upper = z1 >= z2 ? curve1 : curve2;
                Curve lower = z1 >= z2 ? curve2 : curve1;

                double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
                if (!upper.TryGetCircle(out Circle topCircle, tol))
                {
                    Warnings.Add($"HoleFeature (index {hole.Index}): top curve is not circular — skipped");
                    return;
                }
                if (!lower.TryGetCircle(out Circle bottomCircle, tol))
                {
                    Warnings.Add($"HoleFeature (index {hole.Index}): bottom curve is not circular — skipped");
                    return;
                }

                TopCircles.Append(new GH_Circle(topCircle), path);
                BottomCircles.Append(new GH_Circle(bottomCircle), path);
                AppendCircleAsGeo(topCircle, featurePath);
                AppendCircleAsGeo(bottomCircle, featurePath);
            }
        }

        private void ProcessStepFeature(StepFeature step, GH_Path path, GH_Path featurePath)
        {
            if (step.BaseFace == null || step.WallFaces == null || step.WallFaces.Count == 0)
            {
                Warnings.Add($"StepFeature (index {step.Index}): missing base or wall faces — skipped");
                return;
            }

            // This tolerance only decides whether two wall faces touch in case 2.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            // Case 1: 1 wall + tilted → 2 faces
            if (step.WallFaces.Count == 1 && step.WallFaces[0] != null)
            {
                var faces = new List<Brep> { step.BaseFace, step.WallFaces[0] };
                if (!faces.Any(f => FaceNormalFacesZ(f, 0.866)))
                {
                    foreach (var face in faces)
                        ProcessFaceAsContour(face, path, featurePath);
                    return;
                }
            }

            // Case 2: 2 walls + tilted + walls not touching each other → 3 faces
            if (step.WallFaces.Count == 2 && step.WallFaces[0] != null && step.WallFaces[1] != null
                && !BrepsShareEdgeVertex(step.WallFaces[0], step.WallFaces[1], tol))
            {
                // Reached only when the two walls share no edge endpoint; touching walls go
                // straight to the surface cases.
                var faces = new List<Brep> { step.BaseFace, step.WallFaces[0], step.WallFaces[1] };
                if (!faces.Any(f => FaceNormalFacesZ(f, 0.866)))
                {
                    foreach (var face in faces)
                        ProcessFaceAsContour(face, path, featurePath);
                    return;
                }
            }

            // Case 3: All walls planar → one Surface = base face
            if (step.WallFaces.All(w => w != null && w.Faces.Count > 0 && w.Faces[0].IsPlanar()))
            {
                // Base face only; the wall faces are not output.
                Surfaces.Append(new GH_Brep(step.BaseFace), path);
                AppendGeo(new GH_Brep(step.BaseFace), featurePath);
                return;
            }

            // Case 4: No wall doubly curved → one Surface = base face
            bool noDoublyCurved = step.WallFaces.All(w => w != null && w.Faces.Count > 0 && !FaceUtility.IsDoublyCurved(w.Faces[0]));
            // Walls that are curved in one direction only, such as cylindrical walls, pass this
            // test after failing the planar case.
            if (step.WallFaces.Count >= 1 && noDoublyCurved)
            {
                var w0 = step.WallFaces[0];
                if (w0 != null && w0.Faces.Count > 0 && !FaceUtility.IsDoublyCurved(w0.Faces[0]))
                {
                    Surfaces.Append(new GH_Brep(step.BaseFace), path);
                    AppendGeo(new GH_Brep(step.BaseFace), featurePath);
                    return;
                }
            }

            // Reached when a wall is null or faceless, or is doubly curved, and neither tilted
            // case applied.
            Warnings.Add($"StepFeature (index {step.Index}): wall configuration not supported — skipped");
        }

        /// <summary>
        /// Returns true if the face's normal is nearly vertical (|normal · Z| > threshold),
        /// meaning the face is horizontal (normal ≈ ±Z).
        /// </summary>
        private static bool FaceNormalFacesZ(Brep brep, double threshold)
        {
            // A null or faceless brep counts as not horizontal, so it cannot block cases 1 and 2.
            if (brep == null || brep.Faces.Count == 0) return false;
            var normal = GeometryCalculations.GetFaceNormal(brep);
            // The absolute value treats upward and downward normals alike.
            return Math.Abs(normal * Vector3d.ZAxis) > threshold;
        }

        /// <summary>
        /// Returns true if the two Breps share at least one edge endpoint within tolerance.
        /// </summary>
        private static bool BrepsShareEdgeVertex(Brep a, Brep b, double tolerance)
        {
            // Compares all four endpoint combinations for every edge pair and returns on the first
            // match closer than tolerance; cost grows with the product of the two edge counts.
            foreach (var edgeA in a.Edges)
            {
                foreach (var edgeB in b.Edges)
                {
                    if (edgeA.PointAtStart.DistanceTo(edgeB.PointAtStart) < tolerance) return true;
                    if (edgeA.PointAtStart.DistanceTo(edgeB.PointAtEnd) < tolerance) return true;
                    if (edgeA.PointAtEnd.DistanceTo(edgeB.PointAtStart) < tolerance) return true;
                    if (edgeA.PointAtEnd.DistanceTo(edgeB.PointAtEnd) < tolerance) return true;
                }
            }
            return false;
        }

        private void ProcessFaceAsContour(Brep face, GH_Path path, GH_Path featurePath)
        {
            // Faces without edge curves, or whose edges fail to join, are skipped without a
            // warning.
            var curves = face.DuplicateEdgeCurves();
            if (curves == null || curves.Length == 0) return;

            var joined = Curve.JoinCurves(curves);
            if (joined == null || joined.Length == 0) return;

            // The longest joined loop is taken as the face exterior; shorter loops such as hole
            // boundaries are ignored.
            var exteriorCurve = joined.OrderByDescending(c => c.GetLength()).First();
            var segments = exteriorCurve.DuplicateSegments();

            if (segments == null || segments.Length == 0)
                segments = new[] { exteriorCurve.DuplicateCurve() };

            // Same fallback as in the contour handler: ten times model tolerance, or 0.1 without a
            // document.
            double zTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance * 10.0 ?? 0.1;

            // Horizontal means start and end heights differ by less than zTol; when any such
            // segment exists, sloped ones are dropped.
            var horizontalSegs = segments.Where(s => Math.Abs(s.PointAtStart.Z - s.PointAtEnd.Z) < zTol).ToList();

            if (horizontalSegs.Count == 0)
            {
                foreach (var seg in segments)
                {
                    CutLines.Append(new GH_Curve(seg), path);
                    AppendGeo(new GH_Curve(seg), featurePath);
                }
                return;
            }

            // Groups segments into height levels keyed by the first midpoint Z seen within zTol,
            // exactly as the contour handler does.
            var levels = new Dictionary<double, List<Curve>>();
            foreach (var seg in horizontalSegs)
            {
                double z = seg.PointAtNormalizedLength(0.5).Z;
                double? existing = null;
                foreach (double key in levels.Keys)
                    if (Math.Abs(key - z) < zTol) { existing = key; break; }

                if (existing.HasValue)
                    levels[existing.Value].Add(seg);
                else
                    levels[z] = new List<Curve> { seg };
            }

            if (levels.Count == 1)
            {
                foreach (var seg in levels.Values.First())
                {
                    CutLines.Append(new GH_Curve(seg), path);
                    AppendGeo(new GH_Curve(seg), featurePath);
                }
                return;
            }

            // Highest level gives the cut lines and lowest gives the bottom lines; they are paired
            // by position and surplus outer segments go out unpaired.
            var sortedZ = levels.Keys.OrderByDescending(z => z).ToList();
            var outer = levels[sortedZ.First()];
            var inner = levels[sortedZ.Last()];
            int count = Math.Min(outer.Count, inner.Count);

            for (int i = 0; i < count; i++)
            {
                CutLines.Append(new GH_Curve(outer[i]), path);
                BottomCutLines.Append(new GH_Curve(inner[i]), path);
                AppendGeo(new GH_Curve(outer[i]), featurePath);
                AppendGeo(new GH_Curve(inner[i]), featurePath);
            }
            for (int i = count; i < outer.Count; i++)
            {
                CutLines.Append(new GH_Curve(outer[i]), path);
                AppendGeo(new GH_Curve(outer[i]), featurePath);
            }
        }
    }
}
