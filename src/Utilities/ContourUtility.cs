using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace cyrolor.Utilities
{
    public static class ContourUtility
    {
        public static bool IsEdgeHorizontalWithin30Degrees(Vector3d dir)
        {
            // |Z| < 0.5 means the unit direction is within 30° of horizontal (sin 30° = 0.5); the
            // input must already be unitized or the threshold shifts.
            return Math.Abs(dir.Z) < 0.5;
        }

        /// <summary>
        /// Lines are connected when any endpoint pair is closer than tol, regardless of direction;
        /// strict less-than, so a gap of exactly tol counts as apart.
        /// </summary>
        public static bool AreLinesConnected(Line a, Line b, double tol = 0.01)
        {
            if (a.From.DistanceTo(b.From) < tol) return true;
            if (a.From.DistanceTo(b.To) < tol) return true;
            if (a.To.DistanceTo(b.From) < tol) return true;
            if (a.To.DistanceTo(b.To) < tol) return true;
            return false;
        }

        /// <summary>
        /// Returns zero or two parallel sides of a face-aligned bounding box, higher one first;
        /// empty when no edges are found or neither box direction is near horizontal.
        /// </summary>
        public static List<Line> SelectSawCutLinesBoundingBox(BrepFace baseFace, Brep brep, Brep OriginalBrep)
        {
            // Get face normal at center
            double midU = baseFace.Domain(0).Mid;
            double midV = baseFace.Domain(1).Mid;

            Point3d pointOnFace = baseFace.PointAt(midU, midV);
            Vector3d faceNormal = baseFace.NormalAt(midU, midV);
            faceNormal.Unitize();

            // Get all boundary edge curves
            var allEdgeCurves = new List<Curve>();

            // Duplicate the face's underlying surface as a Brep for intersection
            Brep surfaceBrep = baseFace.UnderlyingSurface().ToBrep();

            // Scale up from the point on the face for intersection

            var scalingTransform = Transform.Scale(pointOnFace, 10);
            // Scaling the surface copy tenfold about a point on the face lets its intersection
            // with the solid reach past the trimmed face boundary.
            surfaceBrep.Transform(scalingTransform);
            // Intersect the surface Brep with the original Brep to get intersection curves
            bool intersected = Intersection.BrepBrep(surfaceBrep, OriginalBrep, 0.001, out Curve[] intersectionCurves, out _);
            // Only the first closed curve is used; any further closed loops, such as holes, are
            // ignored.
            if (intersected && intersectionCurves != null && intersectionCurves.Length > 0)
            {
                // Find the closed curve (should be only one for simple planar faces)
                Curve closedCurve = null;
                foreach (var curve in intersectionCurves)
                {
                    if (curve != null && curve.IsClosed)
                    {
                        closedCurve = curve;
                        break;
                    }
                }

                // If no closed curve found, try to join the curves
                if (closedCurve == null)
                {
                    // Open intersection pieces are joined so a loop that came back in fragments
                    // can still be found.
                    var joinedCurves = Curve.JoinCurves(intersectionCurves);
                    if (joinedCurves != null)
                    {
                        foreach (var curve in joinedCurves)
                        {
                            if (curve != null && curve.IsClosed)
                            {
                                closedCurve = curve;
                                break;
                            }
                        }
                    }
                }

                // Split the closed curve into segments
                if (closedCurve != null)
                {
                    var segments = closedCurve.DuplicateSegments();
                    if (segments != null && segments.Length > 0)
                    {
                        allEdgeCurves.AddRange(segments);
                    }
                    else
                    {
                        // If no segments, use the whole curve
                        allEdgeCurves.Add(closedCurve);
                    }
                }
            }

            // If no intersection curves found, fall back to the original method
            if (allEdgeCurves.Count == 0)
            {
                // Try to get edges from face trimming
              
                    foreach (var trim in baseFace.OuterLoop.Trims)
                    {
                        // Fallback when the intersection gave nothing usable: raw edge curves of
                        // the outer loop, which may be non-linear.
                        if (trim.Edge != null)
                        {
                            var edge = brep.Edges[trim.Edge.EdgeIndex];
                            allEdgeCurves.Add(edge.EdgeCurve);
                        }
                    }
                
            }

            if (allEdgeCurves.Count == 0)
            {
                return new List<Line>();
            }

            // Find the longest curve to determine primary direction
            Curve longestCurve = null;
            // Starting at -1 guarantees the first curve is taken, so longestCurve is non-null past
            // the empty check even for zero-length curves.
            double maxLength = -1;
            foreach (var curve in allEdgeCurves)
            {
                double length = curve.GetLength();
                if (length > maxLength)
                {
                    maxLength = length;
                    longestCurve = curve;
                }
            }

            // Chord from start to end: a closed longest curve, such as a round face's rim, has
            // none, so it gives no direction and no saw lines.
            Vector3d primaryDir = longestCurve.PointAtEnd - longestCurve.PointAtStart;
            primaryDir -= primaryDir * faceNormal * faceNormal; // Project onto face plane
            if (longestCurve.IsClosed || !primaryDir.Unitize()) return new List<Line>();

            // Get secondary direction
            Vector3d secondaryDir;
            // For a straight longest edge the box aligns with it; otherwise the chord becomes the
            // secondary axis and the primary is rotated 90° within the face plane.
            if (longestCurve.IsLinear())
            {
                secondaryDir = Vector3d.CrossProduct(faceNormal, primaryDir);
            }
            else
            {
                secondaryDir = primaryDir;
                primaryDir = Vector3d.CrossProduct(secondaryDir, faceNormal);
            }
            primaryDir.Unitize();
            secondaryDir.Unitize();

            // Create bounding box coordinate frame on the face plane
            Plane facePlane = new Plane(pointOnFace, primaryDir, secondaryDir);

            // Extents are measured in the face plane's own u/v coordinates, so the box is oriented
            // along the primary direction, not world axes.
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;

            foreach (var curve in allEdgeCurves)
            {
                // Sample points along the curve to find bounding box extents
                int sampleCount = 32;
                for (int i = 0; i <= sampleCount; i++)
                {
                    // 33 samples per curve (both ends included) approximate the extents; a curve
                    // bulging between samples can poke slightly past the box.
                    Point3d pt = curve.PointAtNormalizedLength((double)i / sampleCount);
                    facePlane.ClosestParameter(pt, out double u, out double v);
                    if (u < minU) minU = u;
                    if (u > maxU) maxU = u;
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                }
            }

            // Compute 4 corners of the bounding box
            Point3d corner00 = facePlane.PointAt(minU, minV);
            Point3d corner10 = facePlane.PointAt(maxU, minV);
            Point3d corner11 = facePlane.PointAt(maxU, maxV);
            Point3d corner01 = facePlane.PointAt(minU, maxV);

            // Build the four edges of the bounding box (two along each direction)
            Line edge1 = new Line(corner00, corner10);
            Line edge2 = new Line(corner01, corner11);
            Line edge3 = new Line(corner00, corner01);
            Line edge4 = new Line(corner10, corner11);

            // Select edges based on 30-degree threshold
            // Rule: If both edges < 30°, keep the longer one. If one edge < 30°, keep that one.
            bool isPrimaryEdgeHorizontal = IsEdgeHorizontalWithin30Degrees(primaryDir);
            bool isSecondaryEdgeHorizontal = IsEdgeHorizontalWithin30Degrees(secondaryDir);

            List<Line> selectedLines;
            if (isPrimaryEdgeHorizontal && isSecondaryEdgeHorizontal)
            {
               
                    // edge1/edge2 run along the primary axis and edge3/edge4 along the secondary;
                    // when both qualify, the longer pair wins, with ties going to the primary
                    // pair.
                    if (edge1.Length >= edge3.Length)
                    {
                        selectedLines = new List<Line> { edge1, edge2 };
                    }
                    else
                        selectedLines = new List<Line> { edge3, edge4 };
                    
            }
            else if (isPrimaryEdgeHorizontal)
            {
                selectedLines = new List<Line> { edge1, edge2 };
            }
            else if (isSecondaryEdgeHorizontal)
            {
                selectedLines = new List<Line> { edge3, edge4 };
            }
            else
            {
                return new List<Line>(); // Neither edge meets the threshold
            }

            // Put the higher line first
            if (selectedLines.Count == 2)
            {
                // Ordering uses the midpoint Z of each line, so index 0 is always the higher cut
                // line.
                double avgZ1 = (selectedLines[0].From.Z + selectedLines[0].To.Z) * 0.5;
                double avgZ2 = (selectedLines[1].From.Z + selectedLines[1].To.Z) * 0.5;
                if (avgZ2 > avgZ1)
                {
                    var temp = selectedLines[0];
                    selectedLines[0] = selectedLines[1];
                    selectedLines[1] = temp;
                }
            }

            return selectedLines;
        }
        

        /// <summary>
        /// Picks the longest near-horizontal straight edge of the outer loop plus the first shorter
        /// one not touching it; curved edges are skipped.
        /// </summary>
        public static List<Line> SelectSawCutLines(BrepFace baseFace, Brep brep)
        {
                    // Get boundary edges from the face directly
                    var baseLoop = baseFace.OuterLoop;
                    var allHorizontalEdgeLines = new List<Line>();

                    foreach (var trim in baseLoop.Trims)
                    {
                        if (trim.Edge != null)
                        {
                            var edge = brep.Edges[trim.Edge.EdgeIndex];
                            if (edge.IsLinear())
                            {
                                var edgeLine = new Line(edge.PointAtStart, edge.PointAtEnd);
                                Vector3d lineDir = edgeLine.Direction;
                                lineDir.Unitize();

                                if (IsEdgeHorizontalWithin30Degrees(lineDir))
                                {
                                    allHorizontalEdgeLines.Add(edgeLine);
                                }
                            }
                        }
                    }

                    if (allHorizontalEdgeLines.Count == 0)
                    {
                        return new List<Line>();
                    }

                    var longestEdgeLines = new List<Line>();

                    // With one or two candidates all are kept as-is, even if the two touch each
                    // other.
                    if (allHorizontalEdgeLines.Count <= 2)
                    {
                        longestEdgeLines.AddRange(allHorizontalEdgeLines);
                    }
                    else
                    {
                        // Sorted longest first; the partner is the longest edge sharing no
                        // endpoint with it, which skips adjacent edges of the same loop.
                        allHorizontalEdgeLines.Sort((a, b) => b.Length.CompareTo(a.Length));
                        Line longestEdge = allHorizontalEdgeLines[0];
                        longestEdgeLines.Add(longestEdge);

                        for (int i = 1; i < allHorizontalEdgeLines.Count; i++)
                        {
                            if (!AreLinesConnected(longestEdge, allHorizontalEdgeLines[i], 0.01))
                            {
                                longestEdgeLines.Add(allHorizontalEdgeLines[i]);
                                break;
                            }
                        }
                    }

                    // A single result, or three-plus candidates that all touch the longest one,
                    // leave one line and skip the height ordering.
                    if (longestEdgeLines.Count == 2)
                    {
                        double avgZ1 = (longestEdgeLines[0].From.Z + longestEdgeLines[0].To.Z) * 0.5;
                        double avgZ2 = (longestEdgeLines[1].From.Z + longestEdgeLines[1].To.Z) * 0.5;
                        if (avgZ2 > avgZ1)
                        {
                            var temp = longestEdgeLines[0];
                            longestEdgeLines[0] = longestEdgeLines[1];
                            longestEdgeLines[1] = temp;
                        }
                    }

                    return longestEdgeLines;
            
        }
    }
}
