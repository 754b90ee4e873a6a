/*
 * Helpers for pocket machining: they split a tool list into drills and end mills, decide whether a
 * pocket can be drilled, and measure its depth and axis. Depth and axis both come from the
 * centroids of the base face and of the pocket's edge-loop curve. The fallbacks are 0 for depth
 * and the face normal for the axis when either centroid cannot be computed.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using cyrolor.ToolDataModels;
using cyrolor.DataModels;

namespace cyrolor.Utilities
{
    /// <summary>
    /// Pocket 가공 지원 유틸리티
    /// </summary>
    public static class PocketUtility
    {
        /// <summary>
        /// 공구를 Drill/EndMill로 분류
        /// </summary>
        public static void ClassifyTools(
            List<ToolDefinition> tools,
            out List<ToolDefinition> drillTools,
            out List<ToolDefinition> endMillTools)
        {
            // Tools of any other type go into neither list; input order is kept.
            drillTools = new List<ToolDefinition>();
            endMillTools = new List<ToolDefinition>();

            foreach (var tool in tools)
            {
                if (tool.Physical.Type == ToolType.Drill)
                    drillTools.Add(tool);
                else if (tool.Physical.Type == ToolType.Endmill)
                    endMillTools.Add(tool);
            }
        }

        /// <summary>
        /// Drilling 가능 여부 확인 및 매칭 Drill 찾기
        /// </summary>
        public static ToolDefinition FindMatchingDrill(
            Curve outerCurve,
            BrepFace baseFace,
            List<ToolDefinition> drillTools,
            out Point3d circleCenter)
        {
            // circleCenter is set first so it holds Point3d.Unset whenever null is returned early.
            circleCenter = Point3d.Unset;

            // A base face with any inner loop rules out drilling. Otherwise the match is left to
            // HoleUtility.FindMatchingDrill on the outer curve.
            foreach (var inner in baseFace.Loops)
            {
                if (inner.LoopType == BrepLoopType.Inner)
                    return null; // 내부 hole 있으면 drilling 불가
            }

            return HoleUtility.FindMatchingDrill(outerCurve, drillTools, out circleCenter);
        }

        /// <summary>
        /// Pocket depth 계산
        /// </summary>
        public static double ComputePocketDepth(BrepFace baseFace, Curve pocketEdgeLoopCurve)
        {
            if (pocketEdgeLoopCurve == null) return 0;

            var baseFaceCenter = AreaMassProperties.Compute(baseFace);
            if (baseFaceCenter == null) return 0;

            var pocketCenter = AreaMassProperties.Compute(pocketEdgeLoopCurve);
            if (pocketCenter == null) return 0;

            // This is the straight-line distance between the two centroids, so any sideways offset
            // between them adds to the depth.
            return baseFaceCenter.Centroid.DistanceTo(pocketCenter.Centroid);
        }

        /// <summary>
        /// Pocket axis 계산
        /// </summary>
        public static Vector3d ComputePocketAxis(Vector3d faceNormal, BrepFace baseFace, Curve pocketEdgeLoopCurve)
        {
            var axis = faceNormal;
            axis.Unitize();

            if (pocketEdgeLoopCurve != null)
            {
                var pocketCenter = AreaMassProperties.Compute(pocketEdgeLoopCurve);
                if (pocketCenter != null)
                {
                    var baseFaceCenter = AreaMassProperties.Compute(baseFace);
                    if (baseFaceCenter != null)
                    {
                        // The axis points from the base face's centroid to the pocket curve's
                        // centroid. If either centroid is unavailable, the unitized face normal is
                        // returned instead.
                        axis = pocketCenter.Centroid - baseFaceCenter.Centroid;
                        axis.Unitize();
                    }
                }
            }

            return axis;
        }
    }
}
