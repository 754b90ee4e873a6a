/*
 * Reorders fabrication operations to shorten travel while keeping stop operations in place. Each
 * StopOp stays where it was and acts as a barrier, so the operations between two stops are sorted
 * as a separate segment. Within a segment, operations are grouped by type priority (saw, drill,
 * route, surface, five-axis), then by tool name. Each tool group is then ordered greedily by
 * nearest neighbour, starting from where the previous group ended.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using cyrolor.DataModels;

namespace cyrolor.Utilities
{
    public static class FabOperationSorter
    {
        public static List<FabOperation> Sort(List<FabOperation> ops)
        {
            // Null gives a new empty list, while an empty or single-item list is returned as the
            // same instance rather than a copy.
            if (ops == null || ops.Count <= 1)
                return ops ?? new List<FabOperation>();

            var hasStops = ops.Any(o => o is StopOp);
            if (!hasStops)
                return SortSegment(ops);

            var sortedWithStops = new List<FabOperation>();
            var currentSegment = new List<FabOperation>();
            foreach (var op in ops)
            {
                if (op is StopOp)
                {
                    if (currentSegment.Count > 0)
                    {
                        sortedWithStops.AddRange(SortSegment(currentSegment));
                        currentSegment = new List<FabOperation>();
                    }
                    sortedWithStops.Add(op);
                }
                else
                {
                    currentSegment.Add(op);
                }
            }
            // Operations after the last stop form a final segment; without this flush they would
            // be dropped.
            if (currentSegment.Count > 0)
                sortedWithStops.AddRange(SortSegment(currentSegment));
            return sortedWithStops;
        }

        private static List<FabOperation> SortSegment(List<FabOperation> ops)
        {
            if (ops == null || ops.Count <= 1)
                return ops ?? new List<FabOperation>();

            // There are buckets for priorities 0 to 4, which are all the values GetTypePriority
            // can return, so the lookup below never misses.
            var byType = new Dictionary<int, List<FabOperation>>
            {
                { 0, new List<FabOperation>() },
                { 1, new List<FabOperation>() },
                { 2, new List<FabOperation>() },
                { 3, new List<FabOperation>() },
                { 4, new List<FabOperation>() }
            };

            foreach (var op in ops)
            {
                int priority = GetTypePriority(op.OperationType);
                byType[priority].Add(op);
            }

            var sortedPerType = new List<FabOperation>();
            // The position carries across types and tools: the first group searches from the world
            // origin, and each later group starts from the last operation of the group before it.
            var currentPosition = Point3d.Origin;
            for (int typePriority = 0; typePriority <= 4; typePriority++)
            {
                var bucket = byType[typePriority];
                if (bucket.Count == 0) continue;
                var byTool = new Dictionary<string, List<FabOperation>>();
                foreach (var op in bucket)
                {
                    // Operations with no tool share one group under the "unknown" key.
                    string key = op.Tool?.GetBiesseToolName() ?? "unknown";
                    if (!byTool.ContainsKey(key))
                        byTool[key] = new List<FabOperation>();
                    byTool[key].Add(op);
                }
                foreach (var kvp in byTool)
                {
                    var sortedTool = SortByNearestNeighbor(kvp.Value, currentPosition);
                    sortedPerType.AddRange(sortedTool);
                    if (sortedTool.Count > 0)
                        currentPosition = GetOperationPosition(sortedTool[sortedTool.Count - 1]);
                }
            }
            return sortedPerType;
        }

        private static int GetTypePriority(OperationType type)
        {
            switch (type)
            {
                case OperationType.Saw: return 0;
                case OperationType.Drill: return 1;
                case OperationType.Route: return 2;
                case OperationType.Surface: return 3;
                case OperationType.FiveAxis: return 4;
                // Unrecognised types fall into the five-axis bucket, so they come last.
                default: return 4;
            }
        }

        private static Point3d GetOperationPosition(FabOperation op)
        {
            switch (op)
            {
                // A saw is located at the midpoint of its cut line, and a route at its curve's
                // start, or at the origin when the curve is missing.
                case SawOp saw: return saw.CutLine.PointAt(0.5);
                case DrillOp drill: return drill.Position;
                case RouteOp route: return route.SourceCurve?.PointAtStart ?? Point3d.Origin;
                case SurfaceOp surface: return surface.StartPosition;
                case FiveAxisOp fiveAxis: return fiveAxis.StartPosition;
                default: return Point3d.Origin;
            }
        }

        /// <summary>
        /// Greedy nearest neighbour: repeatedly take the remaining operation closest to the current
        /// point, then move there. Ties keep the earlier operation, since only a strictly smaller
        /// distance replaces the candidate. Example: from the origin, operations at x = 10, 1 and 5
        /// come out in the order 1, 5, 10.
        /// </summary>
        private static List<FabOperation> SortByNearestNeighbor(List<FabOperation> ops, Point3d start)
        {
            if (ops.Count <= 1)
                return new List<FabOperation>(ops);
            var remaining = new List<FabOperation>(ops);
            var result = new List<FabOperation>(ops.Count);
            var current = start;
            while (remaining.Count > 0)
            {
                int nearestIndex = 0;
                double nearestDist = current.DistanceTo(GetOperationPosition(remaining[0]));
                for (int i = 1; i < remaining.Count; i++)
                {
                    double dist = current.DistanceTo(GetOperationPosition(remaining[i]));
                    if (dist < nearestDist)
                    {
                        nearestDist = dist;
                        nearestIndex = i;
                    }
                }
                result.Add(remaining[nearestIndex]);
                current = GetOperationPosition(remaining[nearestIndex]);
                remaining.RemoveAt(nearestIndex);
            }
            return result;
        }
    }
}
