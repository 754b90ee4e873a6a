/*
 * Plans moves between home planes, which sit offset from the faces of a part, and checks each
 * straight leg of a move against the part with CurveIntersectsBrep. SearchHomePositionForFace
 * builds one home plane per face, and RearrangeFaceFeatures orders the faces greedily by nearest
 * neighbour. The FaceHomeToFaceHome methods first try a direct route through the corner made by
 * projecting the last origin onto the next plane. If that route is blocked, they try a detour
 * through another face's home plane. The variants differ only in what they emit: bare planes, PTP
 * models with averaged orientation, axis-snapped frames, or slerp-interpolated frames built from
 * the quaternion helpers. When no route is clear, each returns a one-element list holding
 * Plane.Unset, which callers must test for.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;
using cyrolor.FeatureEngine;
using cyrolor.Utilities;

namespace cyrolor.ToolPathGenerator
{
    /// <summary>
    /// All members are static and the only fields are constants, so no call depends on an earlier
    /// one. Each collision test reads the active document's tolerance when it runs.
    /// </summary>
    public static class MovePathUtility
    {
        private const double SINGULARITY_ROTATION_THRESHOLD_DEG = 30.0; // Tunable rotation limit, deg.
        /// <summary>
        /// Height added above the part's bounding-box top to set the Z of the lifted escape
        /// waypoints. With a box top at Z 200, the escape points sit at Z 350.
        /// </summary>
        private const double SINGULARITY_ESCAPE_HEIGHT = 150.0;

        // Home plane for a face, offset along the face normal from the face center.
        public static Plane SearchHomePositionForFace(BrepFace brepFace, Brep originalBrep, double faceOffset = 100)
        {
            // When Compute returns null, the bounding-box center is used instead, so a degenerate
            // face still yields a point.
            AreaMassProperties areaProps = AreaMassProperties.Compute(brepFace);
            Point3d centroid = areaProps?.Centroid ?? brepFace.GetBoundingBox(false).Center;

            // The centroid can lie off a curved or trimmed face, so its closest surface parameters
            // are found first and the normal is evaluated there.
            brepFace.ClosestPoint(centroid, out double u, out double v);
            Vector3d normal = brepFace.NormalAt(u, v);
            normal.Unitize();

            Ray3d ray = new Ray3d(centroid, normal);
            List<GeometryBase> solids = new List<GeometryBase> { originalBrep };
            // Shoots from the centroid along the normal against the whole part and keeps the first
            // hit point, if any. With no hit, the centroid itself becomes faceCenter.
            Point3d[] hitPoints = Rhino.Geometry.Intersect.Intersection.RayShoot(ray, solids, 1);

            Point3d faceCenter = hitPoints?.Length > 0 ? hitPoints[0] : centroid;

            // Bounding-box hit along the normal, then against it if the first ray misses.
            BoundingBox bbox = originalBrep.GetBoundingBox(false);
            var brepBBox = bbox.ToBrep();
            Point3d[] bboxHits = Rhino.Geometry.Intersect.Intersection.RayShoot(new Ray3d(faceCenter, normal), new List<GeometryBase> { brepBBox }, 1);
            Point3d intersection;
            if (bboxHits?.Length > 0)
            {
                intersection = bboxHits[0];
            }
            else
            {
                Point3d[] flippedHits = Rhino.Geometry.Intersect.Intersection.RayShoot(new Ray3d(faceCenter, -normal), new List<GeometryBase> { brepBBox }, 1);
                intersection = flippedHits?.Length > 0 ? flippedHits[0] : faceCenter;
            }

            Vector3d bboxFaceNormal = GetBBoxFaceNormal(intersection, bbox);
            Point3d originPoint = intersection + (bboxFaceNormal * faceOffset);
            originPoint = faceCenter + (normal * faceOffset);

            // The origin lies faceOffset units from faceCenter along the face normal. For example,
            // faceCenter (0,0,10) with normal +Z and offset 100 gives (0,0,110). The X axis is
            // picked by the Plane(origin, normal) constructor.
            return new Plane(originPoint, normal);
        }

        // Classify which BoundingBox face (±X/±Y/±Z) a point sits on via minimum axis distance.
        private static Vector3d GetBBoxFaceNormal(Point3d point, BoundingBox bbox)
        {
            // Distances are ordered -X,+X,-Y,+Y,-Z,+Z to match the normals array. The strict
            // comparison sends a tie, such as a point on an edge, to the earlier entry. A point at
            // (Max.X, mid, mid) has zero distance at index 1, which gives +X.
            var distances = new[]
            {
                Math.Abs(point.X - bbox.Min.X), Math.Abs(point.X - bbox.Max.X),
                Math.Abs(point.Y - bbox.Min.Y), Math.Abs(point.Y - bbox.Max.Y),
                Math.Abs(point.Z - bbox.Min.Z), Math.Abs(point.Z - bbox.Max.Z)
            };
            Vector3d[] normals = { -Vector3d.XAxis, Vector3d.XAxis, -Vector3d.YAxis, Vector3d.YAxis, -Vector3d.ZAxis, Vector3d.ZAxis };
            int minIndex = 0;
            for (int i = 1; i < distances.Length; i++)
            {
                if (distances[i] < distances[minIndex]) minIndex = i;
            }
            return normals[minIndex];
        }
        public static Plane GetApproachPlane(Plane plane, Plane homePlane)
        {
            Point3d origin = plane.Origin;
            // Projects the target origin onto the home plane and carries over only the target's
            // normal. The in-plane axes come from the constructor, not from plane.
            Plane approachPlane = new Plane(homePlane.ClosestPoint(origin), plane.Normal);
            return approachPlane;
        }
        public static List<FaceContourFeature> RearrangeFaceFeatures(List<FaceContourFeature> faceContourFeatures, Point3d robotHomePosition, bool ignoreBottom = true)
        {
            // Null or single-element lists come back as the same instance, without the bottom-face
            // filter being applied.
            if (faceContourFeatures == null || faceContourFeatures.Count <= 1)
            {
                return faceContourFeatures;
            }

            // Centers are computed once for every feature, so the greedy loop below only compares
            // distances.
            Dictionary<FaceContourFeature, Point3d> faceCenters = new Dictionary<FaceContourFeature, Point3d>();

            foreach (var feature in faceContourFeatures)
            {
                Brep faceBrep = feature.BaseFace;
                AreaMassProperties areaProps = AreaMassProperties.Compute(faceBrep);
                Point3d center = areaProps?.Centroid ?? faceBrep.GetBoundingBox(false).Center;
                faceCenters[feature] = center;
            }

            var remaining = new List<FaceContourFeature>(faceContourFeatures);
            if (ignoreBottom)
            {
                // Drops features whose normal at the face's parameter-domain midpoint points
                // within about 8 degrees of -Z (dot below -0.99). If every feature is dropped, an
                // empty list is returned.
                remaining.RemoveAll(f => {
                    BrepFace face = f.BaseFace.Faces[0];
                    Vector3d normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                    normal.Unitize();
                    return (normal * Vector3d.ZAxis) < -0.99;
                });
            }

            if (remaining.Count == 0)
            {
                return remaining;
            }

            List<FaceContourFeature> toVisit = new List<FaceContourFeature>(remaining);
            List<FaceContourFeature> rearranged = new List<FaceContourFeature>();

            // The walk starts at the face whose center is nearest robotHomePosition.
            FaceContourFeature first = toVisit.OrderBy(f => faceCenters[f].DistanceTo(robotHomePosition)).First();
            rearranged.Add(first);
            toVisit.Remove(first);

            while (toVisit.Count > 0)
            {
                Point3d lastCenter = faceCenters[rearranged.Last()];
                // Each pass takes the unvisited face nearest the last chosen center. OrderBy is
                // stable, so equal distances keep input order. Cost grows with the square of the
                // face count.
                FaceContourFeature next = toVisit.OrderBy(f => faceCenters[f].DistanceTo(lastCenter)).First();
                rearranged.Add(next);
                toVisit.Remove(next);
            }

            return rearranged;
        }
        public static List<Plane> FaceHomeToFaceHomeMovement(Plane lastHomePosition, Plane thisHomePosition, int currentIndex, Brep originalBrep, IList<FaceContourFeature> faceContourFeatures)
        {
            // Falls back to 0.001 when no document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Leg one runs along this plane's normal onto the plane, and leg two slides within it
            // to its origin. If both legs are clear, only the corner is returned, carrying the
            // last normal.
            Point3d closestOnThis = thisHomePosition.ClosestPoint(lastHomePosition.Origin);
            var line1 = new LineCurve(lastHomePosition.Origin, closestOnThis);
            Curve line2 = new LineCurve(closestOnThis, thisHomePosition.Origin);
            if (!CurveIntersectsBrep(line1, originalBrep, tol) && !CurveIntersectsBrep(line2, originalBrep, tol))
                return new List<Plane> { new Plane(closestOnThis, lastHomePosition.Normal) };

            // Detour candidates are the previous index first, then every index except the current
            // one. For example, currentIndex 3 of 5 gives [2,0,1,4], and currentIndex 0 gives
            // [1,2,3,4].
            List<int> searchOrder = new List<int>();
            if (currentIndex - 1 >= 0)
                searchOrder.Add(currentIndex - 1);
            for (int i = 0; i < faceContourFeatures.Count; i++)
            {
                if (i != currentIndex && i != currentIndex - 1)
                    searchOrder.Add(i);
            }

            foreach (int i in searchOrder)
            {
                // Home planes are rebuilt with a fixed offset of 100. The entry point is the last
                // origin projected onto the candidate plane, and the exit point is that entry
                // projected onto this plane. All three legs must be clear.
                Plane candidatePlane = MovePathUtility.SearchHomePositionForFace(faceContourFeatures[i].BaseFace.Faces[0], originalBrep, 100);
                Point3d candidatePos = candidatePlane.ClosestPoint(lastHomePosition.Origin);
                Point3d exitPos = thisHomePosition.ClosestPoint(candidatePos);

                var l1 = new LineCurve(lastHomePosition.Origin, candidatePos);
                Curve l2 = new LineCurve(candidatePos, exitPos);
                Curve l3 = new LineCurve(exitPos, thisHomePosition.Origin);
                if (!CurveIntersectsBrep(l1, originalBrep, tol) && !CurveIntersectsBrep(l2, originalBrep, tol) && !CurveIntersectsBrep(l3, originalBrep, tol))
                    return new List<Plane> { new Plane(candidatePos, lastHomePosition.Normal), new Plane(exitPos, thisHomePosition.Normal) };
            }

            // A lone Plane.Unset signals that neither the direct route nor any single detour was
            // clear.
            return new List<Plane> { Plane.Unset };
        }

        // Model-emitting counterpart of FaceHomeToFaceHomeMovement (same search/validation); each transit plane is a PTP model with an averaged orientation.
        public static List<ToolPathPlaneModel> FaceHomeToFaceHomeMovementModels(Plane lastHomePosition, Plane thisHomePosition, int currentIndex, Brep originalBrep, IList<FaceContourFeature> faceContourFeatures)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            Point3d closestOnThis = thisHomePosition.ClosestPoint(lastHomePosition.Origin);
            var line1 = new LineCurve(lastHomePosition.Origin, closestOnThis);
            Curve line2 = new LineCurve(closestOnThis, thisHomePosition.Origin);
            // Same direct test as the plain version. The single waypoint's orientation is halfway
            // between both home planes.
            if (!CurveIntersectsBrep(line1, originalBrep, tol) && !CurveIntersectsBrep(line2, originalBrep, tol))
                return new List<ToolPathPlaneModel>
                {
                    new ToolPathPlaneModel(AveragedPlane(lastHomePosition, thisHomePosition, closestOnThis), ToolPathType.PTP, "PTP")
                };

            List<int> searchOrder = new List<int>();
            if (currentIndex - 1 >= 0)
                searchOrder.Add(currentIndex - 1);
            for (int i = 0; i < faceContourFeatures.Count; i++)
            {
                if (i != currentIndex && i != currentIndex - 1)
                    searchOrder.Add(i);
            }

            foreach (int i in searchOrder)
            {
                // Each detour waypoint averages its neighbouring orientations: last with candidate
                // at the entry, and candidate with this at the exit.
                Plane candidatePlane = MovePathUtility.SearchHomePositionForFace(faceContourFeatures[i].BaseFace.Faces[0], originalBrep, 100);
                Point3d candidatePos = candidatePlane.ClosestPoint(lastHomePosition.Origin);
                Point3d exitPos = thisHomePosition.ClosestPoint(candidatePos);

                var l1 = new LineCurve(lastHomePosition.Origin, candidatePos);
                Curve l2 = new LineCurve(candidatePos, exitPos);
                Curve l3 = new LineCurve(exitPos, thisHomePosition.Origin);
                if (!CurveIntersectsBrep(l1, originalBrep, tol) && !CurveIntersectsBrep(l2, originalBrep, tol) && !CurveIntersectsBrep(l3, originalBrep, tol))
                    return new List<ToolPathPlaneModel>
                    {
                        new ToolPathPlaneModel(AveragedPlane(lastHomePosition, candidatePlane, candidatePos), ToolPathType.PTP, "PTP"),
                        new ToolPathPlaneModel(AveragedPlane(candidatePlane, thisHomePosition, exitPos), ToolPathType.PTP, "PTP")
                    };
            }

            return new List<ToolPathPlaneModel>
            {
                new ToolPathPlaneModel(Plane.Unset, ToolPathType.PTP, "PTP") // No clear path found.
            };
        }

        // Orientation halfway between two planes, placed at the given origin.
        private static Plane AveragedPlane(Plane first, Plane second, Point3d origin)
        {
            // Normals +Z and +X sum to (1,0,1), which unitizes to about (0.707,0,0.707), 45
            // degrees from each. Opposite normals sum to zero, and the first normal is kept
            // instead.
            Vector3d zAxis = first.ZAxis + second.ZAxis;
            if (zAxis.Length < 1e-10)
                zAxis = first.ZAxis;
            zAxis.Unitize();

            Vector3d xAxis = first.XAxis + second.XAxis;
            if (xAxis.Length < 1e-10)
                xAxis = first.XAxis;
            xAxis.Unitize();
            // Removes the part of xAxis that lies along zAxis, keeping the frame orthogonal. If
            // xAxis was parallel to zAxis, the summed Y axes give a perpendicular instead, or, where
            // they cancel, the first plane's Y axis, which never lies along the summed normals.
            xAxis -= (xAxis * zAxis) * zAxis;
            if (xAxis.Length < 1e-10)
                xAxis = Vector3d.CrossProduct(zAxis, first.YAxis + second.YAxis);
            if (xAxis.Length < 1e-10)
                xAxis = Vector3d.CrossProduct(zAxis, first.YAxis);
            xAxis.Unitize();

            // Taking Y as Z cross X gives a right-handed orthonormal frame, so the Plane
            // constructor receives exact axes.
            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();
            return new Plane(origin, xAxis, yAxis);
        }

        public static List<Plane> FaceHomeToFaceHomeSmoothMovement(Plane lastHomePosition, Plane thisHomePosition, int currentIndex, Brep originalBrep, IList<FaceContourFeature> faceContourFeatures)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // A plane counts as artificial when snapping changed any normal component by more than
            // 1e-6.
            Plane lastOriented = ToolPathUtility.OrientHomePlane(lastHomePosition);
            Plane lastCardinal = SnapNormalToCardinal(lastOriented);
            bool lastIsArtificial = !lastOriented.ZAxis.EpsilonEquals(lastCardinal.ZAxis, 1e-6);
            Plane thisOriented = ToolPathUtility.OrientHomePlane(thisHomePosition);
            Plane thisCardinal = SnapNormalToCardinal(thisOriented);
            bool thisIsArtificial = !thisOriented.ZAxis.EpsilonEquals(thisCardinal.ZAxis, 1e-6);
            Quaternion qLast = QuaternionFromPlane(lastCardinal);
            Quaternion qThis = QuaternionFromPlane(thisCardinal);

            // The collision legs join the snapped planes, not the oriented ones.
            Point3d closestOnThis = thisCardinal.ClosestPoint(lastCardinal.Origin);
            var line1 = new LineCurve(lastCardinal.Origin, closestOnThis);
            Curve line2 = new LineCurve(closestOnThis, thisCardinal.Origin);
            if (!CurveIntersectsBrep(line1, originalBrep, tol) && !CurveIntersectsBrep(line2, originalBrep, tol))
            {
                List<Plane> direct = new List<Plane>();
                // Oriented planes are added only where they differ from the snapped ones. The
                // result order is [lastOriented], lastCardinal, the corner on thisCardinal with
                // last's axes, then [thisOriented].
                if (lastIsArtificial)
                    direct.Add(lastOriented);
                direct.AddRange(SmoothSegmentDirect(lastCardinal, thisCardinal, false));
                if (thisIsArtificial)
                    direct.Add(thisOriented);
                return direct;
            }

            List<int> searchOrder = new List<int>();
            if (currentIndex - 1 >= 0)
                searchOrder.Add(currentIndex - 1);
            for (int i = 0; i < faceContourFeatures.Count; i++)
            {
                if (i != currentIndex && i != currentIndex - 1)
                    searchOrder.Add(i);
            }

            foreach (int i in searchOrder)
            {
                // Candidates are reoriented but not snapped. The result is lastCardinal, then
                // candidatePos with last's axes, then exitPos with the candidate's axes.
                Plane candidatePlane = ToolPathUtility.OrientHomePlane(MovePathUtility.SearchHomePositionForFace(faceContourFeatures[i].BaseFace.Faces[0], originalBrep, 100));
                Quaternion qCandidate = QuaternionFromPlane(candidatePlane);
                Point3d candidatePos = candidatePlane.ClosestPoint(lastCardinal.Origin);
                Point3d exitPos = thisCardinal.ClosestPoint(candidatePos);

                var l1 = new LineCurve(lastCardinal.Origin, candidatePos);
                Curve l2 = new LineCurve(candidatePos, exitPos);
                Curve l3 = new LineCurve(exitPos, thisCardinal.Origin);
                if (!CurveIntersectsBrep(l1, originalBrep, tol) && !CurveIntersectsBrep(l2, originalBrep, tol) && !CurveIntersectsBrep(l3, originalBrep, tol))
                {
                    List<Plane> alt = new List<Plane>();
                    alt.AddRange(SmoothSegmentDirect(lastCardinal, candidatePlane, false));
                    // The second segment starts where the first ends, at candidatePos. Passing
                    // true drops that start plane, so it is not listed twice.
                    alt.AddRange(SmoothSegmentDirect(new Plane(candidatePos, candidatePlane.XAxis, candidatePlane.YAxis), thisCardinal, true));
                    return alt;
                }
            }

            return new List<Plane> { Plane.Unset };
        }

        // Snaps the plane normal to the nearest world axis, keeping the X axis as close as possible.
        private static Plane SnapNormalToCardinal(Plane plane)
        {
            // Picks the world axis with the largest dot product against the normal, with ties
            // going to the earlier entry. For example, normal (0.6,0,0.8) picks +Z.
            Vector3d[] cardinals = { Vector3d.XAxis, -Vector3d.XAxis, Vector3d.YAxis, -Vector3d.YAxis, Vector3d.ZAxis, -Vector3d.ZAxis };
            double bestDot = double.MinValue;
            Vector3d bestAxis = Vector3d.ZAxis;
            foreach (Vector3d axis in cardinals)
            {
                double dot = plane.ZAxis * axis;
                if (dot > bestDot)
                {
                    bestDot = dot;
                    bestAxis = axis;
                }
            }

            // Removes X's component along the chosen axis. For example, X (0.8,0,-0.6) with +Z
            // becomes (0.8,0,0), then (1,0,0). If X lay along the axis, axis cross Y supplies a
            // perpendicular instead.
            Vector3d xAxis = plane.XAxis - (plane.XAxis * bestAxis) * bestAxis;
            if (xAxis.Length < 1e-6)
                xAxis = Vector3d.CrossProduct(bestAxis, plane.YAxis);
            xAxis.Unitize();
            Vector3d yAxis = Vector3d.CrossProduct(bestAxis, xAxis);
            yAxis.Unitize();
            return new Plane(plane.Origin, xAxis, yAxis);
        }

        // Dense slerp subdivision; the origin follows the path via the closest point on lastPlane, split in proportion to distance.
        private static List<Plane> SmoothSegmentSlowApproach(Plane lastPlane, Plane thisPlane, bool removeStartPoint, double maxAngleDeg = 15)
        {
            Point3d closestOnLast = lastPlane.ClosestPoint(thisPlane.Origin);
            double departDistance = lastPlane.Origin.DistanceTo(closestOnLast);
            double arriveDistance = closestOnLast.DistanceTo(thisPlane.Origin);
            double totalDistance = departDistance + arriveDistance;
            double split = totalDistance > 1e-10 ? departDistance / totalDistance : 0.5;
            Quaternion qLast = QuaternionFromPlane(lastPlane);
            Quaternion qThis = QuaternionFromPlane(thisPlane);
            double totalAngle = QuaternionAngleDeg(qLast, qThis);
            int segments = Math.Max(2, (int)Math.Ceiling(totalAngle / maxAngleDeg));
            List<Plane> result = new List<Plane>();
            for (int k = (removeStartPoint ? 1 : 0); k <= segments; k++)
            {
                double t = (double)k / segments;
                Point3d origin;
                if (t <= split)
                {
                    double s = split > 1e-10 ? t / split : 0.0;
                    origin = lastPlane.Origin + s * (closestOnLast - lastPlane.Origin);
                }
                else
                {
                    double s = 1.0 - split > 1e-10 ? (t - split) / (1.0 - split) : 1.0;
                    origin = closestOnLast + s * (thisPlane.Origin - closestOnLast);
                }
                result.Add(SlerpPlane(qLast, qThis, t, origin));
            }
            return result;
        }

        private static List<Plane> SmoothSegmentDirectNew(Plane lastPlane, Plane thisPlane, bool removeStartPoint)
        {
            int segments = 5;
            Point3d closestOnThis = lastPlane.ClosestPoint(thisPlane.Origin);
            Plane midPlane = new Plane(closestOnThis, lastPlane.XAxis, lastPlane.YAxis);
            List<Plane> result = new List<Plane>();
            for (int k = (removeStartPoint ? 1 : 0); k <= segments; k++)
            {
                double t = (double)k / segments;
                result.Add(PlaneUtility.InterpolatePlane(lastPlane, midPlane, t));
            }
            for (int k = 1; k <= segments; k++)
            {
                double t = (double)k / segments;
                result.Add(PlaneUtility.InterpolatePlane(midPlane, thisPlane, t));
            }
            return result;
        }

        private static List<Plane> SmoothSegmentDirect(Plane lastPlane, Plane thisPlane, bool removeStartPoint)
        {
            // The projection of lastPlane's origin onto thisPlane: the corner whose two legs the
            // callers check against the part, so the move goes where it was checked.
            Point3d closestOnThis = thisPlane.ClosestPoint(lastPlane.Origin);
            // The corner keeps lastPlane's axes, so thisPlane's orientation never enters the
            // output. With removeStartPoint set, only the corner is returned.
            Plane midPlane = new Plane(closestOnThis, lastPlane.XAxis, lastPlane.YAxis);
            if (removeStartPoint)
                return new List<Plane> { midPlane };
            return new List<Plane> { lastPlane, midPlane };
        }

        public static List<Plane> FaceHomeToFaceHomeSmoothMovementOld(Plane lastHomePosition, Plane thisHomePosition, int currentIndex, Brep originalBrep, IList<FaceContourFeature> faceContourFeatures)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            Plane lastOriented = ToolPathUtility.OrientHomePlane(lastHomePosition);
            Plane thisOriented = ToolPathUtility.OrientHomePlane(thisHomePosition);
            Quaternion qLast = QuaternionFromPlane(lastOriented);
            Quaternion qThis = QuaternionFromPlane(thisOriented);

            // A rotation above 30 degrees tries a lifted escape first. Waypoints at 25% and 75% of
            // the straight move are raised to safeZ, with orientations slerped to the same
            // fractions. For example, origins (0,0,50) and (400,0,50) under a box top of 200 give
            // (100,0,350) and (300,0,350).
            if (QuaternionAngleDeg(qLast, qThis) > SINGULARITY_ROTATION_THRESHOLD_DEG)
            {
                BoundingBox bbox = originalBrep.GetBoundingBox(false);
                double safeZ = bbox.Max.Z + SINGULARITY_ESCAPE_HEIGHT;
                Point3d midLift = lastOriented.Origin + 0.25 * (thisOriented.Origin - lastOriented.Origin);
                Point3d midLift2 = lastOriented.Origin + 0.75 * (thisOriented.Origin - lastOriented.Origin);
                Point3d escapePos1 = new Point3d(midLift.X, midLift.Y, safeZ);
                Point3d escapePos2 = new Point3d(midLift2.X, midLift2.Y, safeZ);
                Quaternion qInterp1 = Slerp(qLast, qThis, 0.25);
                Quaternion qInterp2 = Slerp(qLast, qThis, 0.75);

                var l1 = new LineCurve(lastOriented.Origin, escapePos1);
                Curve l2 = new LineCurve(escapePos1, escapePos2);
                Curve l3 = new LineCurve(escapePos2, thisOriented.Origin);
                // If any escape leg hits the part, control falls through to the direct route and
                // then to the detour search.
                if (!CurveIntersectsBrep(l1, originalBrep, tol) && !CurveIntersectsBrep(l2, originalBrep, tol) && !CurveIntersectsBrep(l3, originalBrep, tol))
                {
                    List<Plane> escape = new List<Plane>();
                    escape.AddRange(SmoothSegment(lastOriented.Origin, qLast, escapePos1, qInterp1, 45));
                    escape.AddRange(SmoothSegment(escapePos1, qInterp1, escapePos2, qInterp2, 45));
                    escape.AddRange(SmoothSegment(escapePos2, qInterp2, thisOriented.Origin, qThis, 45));
                    return escape;
                }
            }

            Point3d closestOnThis = thisOriented.ClosestPoint(lastOriented.Origin);
            var line1 = new LineCurve(lastOriented.Origin, closestOnThis);
            Curve line2 = new LineCurve(closestOnThis, thisOriented.Origin);
            if (!CurveIntersectsBrep(line1, originalBrep, tol) && !CurveIntersectsBrep(line2, originalBrep, tol))
            {
                // The emitted planes end at the corner, fully rotated to qThis. The leg from that
                // corner on to thisOriented's origin is checked but adds no plane.
                return SmoothSegment(lastOriented.Origin, qLast, closestOnThis, qThis, 45);
            }

            List<int> searchOrder = new List<int>();
            if (currentIndex - 1 >= 0)
                searchOrder.Add(currentIndex - 1);
            for (int i = 0; i < faceContourFeatures.Count; i++)
            {
                if (i != currentIndex && i != currentIndex - 1)
                    searchOrder.Add(i);
            }

            foreach (int i in searchOrder)
            {
                Plane candidatePlane = ToolPathUtility.OrientHomePlane(MovePathUtility.SearchHomePositionForFace(faceContourFeatures[i].BaseFace.Faces[0], originalBrep, 100));
                Quaternion qCandidate = QuaternionFromPlane(candidatePlane);
                Point3d candidatePos = candidatePlane.ClosestPoint(lastOriented.Origin);
                Point3d exitPos = thisOriented.ClosestPoint(candidatePos);

                var l1 = new LineCurve(lastOriented.Origin, candidatePos);
                Curve l2 = new LineCurve(candidatePos, exitPos);
                Curve l3 = new LineCurve(exitPos, thisOriented.Origin);
                if (!CurveIntersectsBrep(l1, originalBrep, tol) && !CurveIntersectsBrep(l2, originalBrep, tol) && !CurveIntersectsBrep(l3, originalBrep, tol))
                {
                    List<Plane> alt = new List<Plane>();
                    // SmoothSegment omits each start point, so candidatePos appears only once.
                    alt.AddRange(SmoothSegment(lastOriented.Origin, qLast, candidatePos, qCandidate, 45));
                    alt.AddRange(SmoothSegment(candidatePos, qCandidate, exitPos, qThis, 45));
                    return alt;
                }
            }

            return new List<Plane> { Plane.Unset };
        }

        private static List<Plane> SmoothSegment(Point3d fromPos, Quaternion qFrom, Point3d toPos, Quaternion qTo, double maxAngleDeg = 45)
        {
            List<Plane> result = new List<Plane>();
            double totalAngle = QuaternionAngleDeg(qFrom, qTo);
            // Uses at least one step, so zero rotation still yields one plane at toPos. For
            // example, 100 degrees gives ceil(100/45) = 3 steps at t = 1/3, 2/3 and 1, with the
            // origin moving linearly and the start pose excluded.
            int segments = Math.Max(1, (int)Math.Ceiling(totalAngle / maxAngleDeg));
            for (int k = 1; k <= segments; k++)
            {
                double t = (double)k / segments;
                Point3d origin = fromPos + t * (toPos - fromPos);
                result.Add(SlerpPlane(qFrom, qTo, t, origin));
            }
            return result;
        }
        private static double QuaternionAngleDeg(Quaternion qA, Quaternion qB)
        {
            // The absolute value treats q and -q as the same rotation, and the clamp keeps Acos
            // defined despite rounding. Dot 0.9659 is a 15-degree half-angle, which gives 30
            // degrees.
            double dot = Math.Abs(qA.A * qB.A + qA.B * qB.B + qA.C * qB.C + qA.D * qB.D);
            dot = Math.Min(dot, 1.0);
            return 2.0 * Math.Acos(dot) * 180.0 / Math.PI;
        }
        private static Plane SlerpPlane(Quaternion qA, Quaternion qB, double t, Point3d origin)
        {
            Quaternion qSlerp = Slerp(qA, qB, t);
            // GetRotation yields WorldXY rotated by the quaternion. Only its axes are kept, and
            // the origin is replaced.
            qSlerp.GetRotation(out Plane pSlerp);
            return new Plane(origin, pSlerp.XAxis, pSlerp.YAxis);
        }
        // Rotation matrix of WorldXY -> plane converted with the branch-on-largest-term scheme.
        private static Quaternion QuaternionFromPlane(Plane plane)
        {
            var t = Transform.PlaneToPlane(Plane.WorldXY, plane);
            double m00 = t.M00, m01 = t.M01, m02 = t.M02;
            double m10 = t.M10, m11 = t.M11, m12 = t.M12;
            double m20 = t.M20, m21 = t.M21, m22 = t.M22;
            // Branches on the trace or the largest diagonal term so the square-root argument stays
            // large and s never nears zero. For WorldXY the trace is 3, so s = 0.25, w = 1 and x =
            // y = z = 0, the identity. The scalar part is stored in A.
            double trace = m00 + m11 + m22;
            double w, x, y, z;
            if (trace > 0.0)
            {
                double s = 0.5 / Math.Sqrt(trace + 1.0);
                w = 0.25 / s;
                x = (m21 - m12) * s;
                y = (m02 - m20) * s;
                z = (m10 - m01) * s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = 2.0 * Math.Sqrt(1.0 + m00 - m11 - m22);
                w = (m21 - m12) / s;
                x = 0.25 * s;
                y = (m01 + m10) / s;
                z = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = 2.0 * Math.Sqrt(1.0 + m11 - m00 - m22);
                w = (m02 - m20) / s;
                x = (m01 + m10) / s;
                y = 0.25 * s;
                z = (m12 + m21) / s;
            }
            else
            {
                double s = 2.0 * Math.Sqrt(1.0 + m22 - m00 - m11);
                w = (m10 - m01) / s;
                x = (m02 + m20) / s;
                y = (m12 + m21) / s;
                z = 0.25 * s;
            }
            var qt = new Quaternion(w, x, y, z);
            qt.Unitize();
            return qt;
        }

        private static Quaternion Slerp(Quaternion qA, Quaternion qB, double t)
        {
            double dot = qA.A * qB.A + qA.B * qB.B + qA.C * qB.C + qA.D * qB.D;
            // Negating qB when the dot is negative makes the interpolation take the shorter arc,
            // since qB and -qB are the same rotation.
            if (dot < 0.0)
            {
                qB = new Quaternion(-qB.A, -qB.B, -qB.C, -qB.D);
                dot = -dot;
            }
            // Above 0.9995, the half-angle is under about 1.8 degrees and the rotation under about
            // 3.6. There sinTheta is tiny, so a normalized linear blend replaces the sine weights.
            if (dot > 0.9995)
            {
                Quaternion result = new Quaternion(
                    qA.A + t * (qB.A - qA.A),
                    qA.B + t * (qB.B - qA.B),
                    qA.C + t * (qB.C - qA.C),
                    qA.D + t * (qB.D - qA.D)
                );
                result.Unitize();
                return result;
            }
            double theta = Math.Acos(dot);
            double sinTheta = Math.Sin(theta);
            // t = 0 weights fully toward qA, and t = 1 fully toward qB or its negation.
            double wA = Math.Sin((1.0 - t) * theta) / sinTheta;
            double wB = Math.Sin(t * theta) / sinTheta;
            Quaternion slerped = new Quaternion(
                wA * qA.A + wB * qB.A,
                wA * qA.B + wB * qB.B,
                wA * qA.C + wB * qB.C,
                wA * qA.D + wB * qB.D
            );
            slerped.Unitize();
            return slerped;
        }
        // Shared clear-path check.
        private static bool CurveIntersectsBrep(Curve curve, Brep brep, double tolerance)
        {
            Curve[] overlaps; Point3d[] points;
            // A failed intersection call reports no hit, so that leg counts as clear. Otherwise
            // any overlap segment or intersection point counts as a hit.
            if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(curve, brep, tolerance, out overlaps, out points))
                return false;
            return (overlaps != null && overlaps.Length > 0) || (points != null && points.Length > 0);
        }
    }
}
