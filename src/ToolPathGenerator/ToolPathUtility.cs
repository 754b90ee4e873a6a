/*
 * Builds and post-processes robot toolpath geometry: it joins pass curves into a zigzag, sets
 * where consecutive curves start, samples curves into target planes, wraps the path with approach
 * and lift moves, and rotates planes so their X axis follows a direction picked from the nearest
 * world axis. Several methods work on paired lists that must stay index-aligned: planeList with
 * toolPathPlaneModels, and toolPathCurve with toolPathModels. GeneratePlanesFromToolPathModels
 * clears both plane lists, so approach planes added before it are lost, while the orient methods
 * rewrite whatever planes the lists hold.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using cyrolor.Utilities;

namespace cyrolor.ToolPathGenerator
{
    public static class ToolPathUtility
    {
        #region Boundary algorithms

        /// <summary>
        /// Thin wrapper around <see cref="CurveUtility.IsPointInsideBoundary"/>. Kept so existing
        /// call sites compile unchanged.
        /// </summary>
        public static bool IsPointInsideBoundary(Point3d point, Curve boundary, Plane plane)
            => CurveUtility.IsPointInsideBoundary(point, boundary, plane);

        /// <summary>
        /// Thin wrapper around <see cref="CurveUtility.TrimCurveByBoundary"/>. Kept so existing
        /// call sites compile unchanged.
        /// </summary>
        public static Curve[] TrimCurveByBoundary(Curve curve, Curve boundary, Plane plane, bool keepInside)
            => CurveUtility.TrimCurveByBoundary(curve, boundary, plane, keepInside);

        #endregion

        #region Path building

        /// <summary>
        /// Reverses every odd-index curve in place, so the caller's curve objects change, and puts
        /// a straight connector after each curve but the last. Three passes give five segments: c0,
        /// link, reversed c1, link, c2.
        /// </summary>
        public static List<Curve> CreateZigzagSegments(List<Curve> curves)
        {
            var segments = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
            {
                if (i % 2 == 1) curves[i].Reverse();
                segments.Add(curves[i]);

                if (i < curves.Count - 1)
                {
                    Point3d endPt = curves[i].PointAtEnd;
                    Point3d startPt = curves[i + 1].PointAtStart;
                    // The next curve is odd-indexed and will be reversed on its own turn, so its
                    // current end is where it will start.
                    if ((i + 1) % 2 == 1)
                        startPt = curves[i + 1].PointAtEnd;
                    segments.Add(new LineCurve(endPt, startPt));
                }
            }
            return segments;
        }

        /// <summary>
        /// Adds a move from home to an approach plane before the first plane and from a lift plane
        /// after the last plane back to home. With includeHome the plane lists gain two entries at
        /// each end, without it one; the curve lists always gain two at each end. Approach and lift
        /// legs are tagged LineCut, legs touching home Move.
        /// </summary>
        public static void AddApproachPaths(
            List<Plane> planeList, List<ToolPathPlaneModel> toolPathPlaneModels,
            List<Curve> toolPathCurve, List<ToolPathCurveModel> toolPathModels,
            Plane homePosition, bool includeHome)
        {
            // Both plane lists must be non-empty, since tool ids and end planes are taken from
            // their first and last items.
            if (planeList.Count == 0 || toolPathPlaneModels.Count == 0) return;

            // Ids and end geometry are read before any insertion, while index 0 and Count - 1
            // still point at the original path ends.
            string firstToolID = toolPathPlaneModels[0].ToolID;
            string lastToolID = toolPathPlaneModels[toolPathPlaneModels.Count - 1].ToolID;

            Plane startApproach = MovePathUtility.GetApproachPlane(planeList[0], homePosition);
            Curve homeToApproach = new LineCurve(homePosition.Origin, startApproach.Origin);
            Curve approachToStart = new LineCurve(startApproach.Origin, planeList[0].Origin);

            Plane endLift = MovePathUtility.GetApproachPlane(planeList[planeList.Count - 1], homePosition);
            Curve endToLift = new LineCurve(planeList[planeList.Count - 1].Origin, endLift.Origin);
            Curve liftToHome = new LineCurve(endLift.Origin, homePosition.Origin);

            // The approach goes in at 0 first and home is inserted in front of it, giving home,
            // approach, then the original planes.
            planeList.Insert(0, startApproach);
            toolPathPlaneModels.Insert(0, new ToolPathPlaneModel(startApproach, ToolPathType.LineCut, firstToolID));
            if (includeHome)
            {
                planeList.Insert(0, homePosition);
                toolPathPlaneModels.Insert(0, new ToolPathPlaneModel(homePosition, ToolPathType.Move, firstToolID));
            }

            planeList.Add(endLift);
            toolPathPlaneModels.Add(new ToolPathPlaneModel(endLift, ToolPathType.LineCut, lastToolID));
            if (includeHome)
            {
                planeList.Add(homePosition);
                toolPathPlaneModels.Add(new ToolPathPlaneModel(homePosition, ToolPathType.Move, lastToolID));
            }

            // Same front-insert order for curves: homeToApproach ends up first and approachToStart
            // second.
            toolPathCurve.Insert(0, approachToStart);
            toolPathCurve.Insert(0, homeToApproach);
            toolPathCurve.Add(endToLift);
            toolPathCurve.Add(liftToHome);

            toolPathModels.Insert(0, new ToolPathCurveModel(approachToStart, ToolPathType.LineCut, firstToolID));
            toolPathModels.Insert(0, new ToolPathCurveModel(homeToApproach, ToolPathType.Move, firstToolID));
            toolPathModels.Add(new ToolPathCurveModel(endToLift, ToolPathType.LineCut, lastToolID));
            toolPathModels.Add(new ToolPathCurveModel(liftToHome, ToolPathType.Move, lastToolID));
        }

        /// <summary>
        /// Rebuilds both plane lists from scratch, one LineCut plane per sample carrying the curve
        /// model's ToolID. Each plane's Z is the given normal and its X is whatever Plane(point,
        /// normal) picks. A point shared by consecutive curves is added twice.
        /// </summary>
        public static void GeneratePlanesFromToolPathModels(
            List<ToolPathCurveModel> toolPathModels,
            List<Plane> planeList,
            List<ToolPathPlaneModel> toolPathPlaneModels,
            Vector3d normal,
            double planeInterval)
        {
            planeList.Clear();
            toolPathPlaneModels.Clear();

            foreach (var model in toolPathModels)
            {
                Curve curve = model.ToolPathCurve;
                if (curve == null) continue;

                // Pure-linear curves only contribute their endpoints.
                if (curve.IsLinear())
                {
                    AddPlane(curve.PointAtStart, normal, planeList, toolPathPlaneModels, model.ToolID);
                    AddPlane(curve.PointAtEnd, normal, planeList, toolPathPlaneModels, model.ToolID);
                    continue;
                }

                // Polyline-derived curves: samples land exactly on the polyline vertices
                // instead of being resampled at intermediate parameters.
                if (curve.TryGetPolyline(out Polyline poly))
                {
                    foreach (Point3d pt in poly)
                    {
                        AddPlane(pt, normal, planeList, toolPathPlaneModels, model.ToolID);
                    }
                    continue;
                }

                // Samples at even arc-length steps no longer than planeInterval, both ends
                // included: length 25 with interval 10 gives ceil(2.5) = 3 steps and 4 planes at t
                // = 0, 1/3, 2/3, 1; a curve shorter than the interval still gets its two
                // endpoints.
                double len = curve.GetLength();
                int samples = System.Math.Max(1, (int)System.Math.Ceiling(len / planeInterval));
                for (int i = 0; i <= samples; i++)
                {
                    double t = i / (double)samples;
                    AddPlane(curve.PointAtNormalizedLength(t), normal, planeList, toolPathPlaneModels, model.ToolID);
                }
            }
        }

        private static void AddPlane(Point3d point, Vector3d normal, List<Plane> planeList,
            List<ToolPathPlaneModel> toolPathPlaneModels, string toolID)
        {
            var plane = new Plane(point, normal);
            planeList.Add(plane);
            toolPathPlaneModels.Add(new ToolPathPlaneModel(plane, ToolPathType.LineCut, toolID));
        }

        /// <summary>
        /// One target X from the home plane's Z is applied to every plane, while each plane keeps
        /// its own Z. Models are rebuilt around the new plane, keeping type and ToolID, only at
        /// indices both lists have.
        /// </summary>
        public static void OrientPlanesForRobot(Plane homePosition, List<Plane> planeList, List<ToolPathPlaneModel> toolPathPlaneModels)
        {
            if (planeList.Count == 0) return;

            Vector3d targetX = GetTargetXFromNormal(homePosition.ZAxis);

            for (int i = 0; i < planeList.Count; i++)
            {
                var newPlane = ReorientPlane(planeList[i], targetX);
                planeList[i] = newPlane;
                if (i < toolPathPlaneModels.Count && toolPathPlaneModels.Count != 0)
                {
                    toolPathPlaneModels[i] = new ToolPathPlaneModel(newPlane,
                        toolPathPlaneModels[i].ToolPathType, toolPathPlaneModels[i].ToolID);
                }
            }
        }

        /// <summary>
        /// Reorient a single plane using the same Z-dominant rule as OrientPlanesForRobot,
        /// keyed off the supplied home plane's z-axis.
        /// </summary>
        public static Plane OrientPlaneForRobot(Plane homePosition, Plane plane)
        {
            var targetX = GetTargetXFromNormal(homePosition.ZAxis);
            return ReorientPlane(plane, targetX);
        }

        /// <summary>
        /// Make each curve start at the point nearest to the previous curve's end.
        /// Closed curves get their seam moved to the closest point; open curves are
        /// reversed only when their end lies closer to the previous endpoint than their start.
        /// </summary>
        public static void OptimizeCurveStartPoints(List<Curve> curves)
        {
            // Works greedily down the list: curves[i] may already be the replacement from the step
            // before, so each choice chains from the adjusted end. Replacements are duplicates, so
            // the curve objects passed in stay unchanged though the list entries are swapped.
            for (int i = 0; i < curves.Count - 1; i++)
            {
                Point3d prevEnd = curves[i].PointAtEnd;
                Curve next = curves[i + 1];

                // With double.MaxValue as the distance limit the search is not range-bound; if it
                // still fails the curve is left as is.
                if (!next.ClosestPoint(prevEnd, out double t, double.MaxValue)) continue;

                if (next.IsClosed)
                {
                    var fixedClosed = next.DuplicateCurve();
                    fixedClosed.ChangeClosedCurveSeam(t);
                    curves[i + 1] = fixedClosed;
                }
                else
                {
                    double distStart = prevEnd.DistanceTo(next.PointAtStart);
                    double distEnd = prevEnd.DistanceTo(next.PointAtEnd);
                    // Strict comparison: on a tie the curve keeps its direction.
                    if (distEnd < distStart)
                    {
                        var reversed = next.DuplicateCurve();
                        reversed.Reverse();
                        curves[i + 1] = reversed;
                    }
                }
            }
        }

        /// <summary>
        /// Reorient each plane in place using the Z-dominant rule, keyed off the plane's own z-axis.
        /// </summary>
        public static void OrientHomePositionPlanesForRobot(List<Plane> planeList)
        {
            // Unlike OrientPlanesForRobot, each plane picks its target X from its own Z.
            for (int i = 0; i < planeList.Count; i++)
            {
                var p = planeList[i];
                planeList[i] = ReorientPlane(p, GetTargetXFromNormal(p.ZAxis));
            }
        }

        /// <summary>
        /// Single-plane form of OrientHomePositionPlanesForRobot.
        /// </summary>
        public static Plane OrientHomePlane(Plane plane)
        {
            return ReorientPlane(plane, GetTargetXFromNormal(plane.ZAxis));
        }

        private static Vector3d? GetTargetXFromNormalOld(Vector3d normal)
        {
            double threshold = System.Math.Cos(System.Math.PI / 6.0); // cos(30°) ≈ 0.866

            if (Vector3d.Multiply(normal, -Vector3d.YAxis) > threshold) return Vector3d.XAxis;
            if (Vector3d.Multiply(normal, Vector3d.YAxis) > threshold) return Vector3d.XAxis;
            if (Vector3d.Multiply(normal, -Vector3d.XAxis) > threshold) return -Vector3d.ZAxis;
            if (Vector3d.Multiply(normal, Vector3d.XAxis) > threshold) return -Vector3d.ZAxis;
            if (Vector3d.Multiply(normal, Vector3d.ZAxis) > threshold) return Vector3d.XAxis;
            return null;
        }

        /// <summary>
        /// For a unit normal, a dot above cos 30° means the normal lies within 30° of that axis:
        /// normals near ±Y or ±Z get world X, normals near ±X get -Z. Otherwise the candidate with
        /// the largest dot wins, earlier entries winning ties. Example: normal (0.707, 0, 0.707)
        /// passes no threshold; +X scores 0.707 first and +Z only ties it, so the result is -Z.
        /// </summary>
        private static Vector3d GetTargetXFromNormal(Vector3d normal)
        {
            double threshold = System.Math.Cos(System.Math.PI / 6.0); // cos(30°) ≈ 0.866

            if (Vector3d.Multiply(normal, -Vector3d.YAxis) > threshold) return Vector3d.XAxis;
            if (Vector3d.Multiply(normal, Vector3d.YAxis) > threshold) return Vector3d.XAxis;
            if (Vector3d.Multiply(normal, -Vector3d.XAxis) > threshold) return -Vector3d.ZAxis;
            if (Vector3d.Multiply(normal, Vector3d.XAxis) > threshold) return -Vector3d.ZAxis;
            if (Vector3d.Multiply(normal, Vector3d.ZAxis) > threshold) return Vector3d.XAxis;
            if (Vector3d.Multiply(normal, -Vector3d.ZAxis) > threshold) return Vector3d.XAxis;

            var candidates = new[]
            {
                (axis: -Vector3d.YAxis, x: Vector3d.XAxis),
                (axis: Vector3d.YAxis, x: Vector3d.XAxis),
                (axis: -Vector3d.XAxis, x: -Vector3d.ZAxis),
                (axis: Vector3d.XAxis, x: -Vector3d.ZAxis),
                (axis: Vector3d.ZAxis, x: Vector3d.XAxis),
                (axis: -Vector3d.ZAxis, x: Vector3d.XAxis),
            };

            double best = double.MinValue;
            Vector3d bestTarget = Vector3d.XAxis;
            foreach (var (axis, x) in candidates)
            {
                double dot = Vector3d.Multiply(normal, axis);
                if (dot > best)
                {
                    best = dot;
                    bestTarget = x;
                }
            }
            return bestTarget;
        }

        /// <summary>
        /// Projects targetX onto the plane and builds a right-handed frame that keeps the original
        /// Z. If targetX is parallel to Z, the projection vanishes and Z × targetX is used instead.
        /// When the two are exactly parallel, that cross product is zero too and the plane keeps
        /// its own X.
        /// </summary>
        private static Plane ReorientPlane(Plane p, Vector3d targetX)
        {
            var zAxis = p.ZAxis;
            // Removes targetX's component along Z, e.g. Z = (1,0,0) with targetX = (0,0,-1) keeps
            // x = (0,0,-1).
            var xAxis = targetX - Vector3d.Multiply(targetX, zAxis) * zAxis;
            if (xAxis.Length < 1e-6)
                xAxis = Vector3d.CrossProduct(zAxis, targetX);
            if (xAxis.Length < 1e-6)
                xAxis = p.XAxis;
            xAxis.Unitize();
            // Y is Z × X, here (0,1,0), so the frame is right-handed and Plane(origin, x, y)
            // rebuilds the original Z as x × y.
            var yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();
            return new Plane(p.Origin, xAxis, yAxis);
        }
        #endregion
    }
}
