using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.ToolPathGenerator
{
    /// <summary>
    /// Clears round a boss with a router or end mill: loops round its foot, one tool radius out
    /// and then a step-over at a time while they stay on the base face, cut from the boss outward
    /// at every depth pass down to the base. The depth is where a ray up from the base meets the
    /// original Brep, or else the boss's height.
    /// </summary>
    public class BossToolPathGenerator : FeatureToolPathGenerator
    {
        private readonly BossFeature bossFeature;
        private readonly Brep originalBrep;

        public BossToolPathGenerator(BossFeature _bossFeature, List<ToolDefinition> _tools,
            List<int> _processedFaces, Plane _homePosition, Brep _originalBrep)
            : base(_tools, _processedFaces, _homePosition)
        {
            bossFeature = _bossFeature;
            originalBrep = _originalBrep;
        }

        public static ToolType MatchTool(BossFeature feature, List<ToolDefinition> tools) => MillType(tools);

        public override void GenerateToolPath()
        {
            var faces = bossFeature.FaceIndices;
            string name = $"Boss {bossFeature.Index}";
            if (!Begin(name, faces)) return;
            var foot = bossFeature.BossBaseCurve;
            if (bossFeature.BaseFace == null || foot == null || !bossFeature.BaseFace.Faces[0].TryGetPlane(out Plane basePlane))
            {
                warningMessages.Add($"{name}: no planar base round its foot");
                return;
            }
            var mill = FirstOf(tools, ToolType.Router, ToolType.Endmill);
            if (mill == null)
            {
                warningMessages.Add($"{name}: no router or end mill");
                return;
            }

            var baseFace = bossFeature.BaseFace.Faces[0];
            var up = baseFace.NormalAt(baseFace.Domain(0).Mid, baseFace.Domain(1).Mid);
            if (basePlane.Normal * up < 0) basePlane = new Plane(basePlane.Origin, up);
            var outline = baseFace.OuterLoop.To3dCurve();
            double stepOver = mill.Physical.Diameter * (mill.Defaults.StepOver > 0 ? mill.Defaults.StepOver : 0.5);
            var loops = new List<Curve>();
            for (int i = 0; i < 1000; i++)
            {
                var loop = CurveUtility.OffsetCurveInward(foot, basePlane, -(mill.Physical.Diameter / 2.0 + EPSILON + i * stepOver));
                if (loop == null || (i > 0 && loop.DivideByCount(16, false).Any(t => outline.Contains(loop.PointAt(t), basePlane, EPSILON) != PointContainment.Inside)))
                    break;
                loops.Add(loop);
            }
            if (loops.Count == 0)
            {
                warningMessages.Add($"{name}: its foot gives no loop for {mill.ToolId}");
                return;
            }
            ToolPathUtility.OptimizeCurveStartPoints(loops);

            var hits = Intersection.RayShoot(new Ray3d(loops[0].PointAtStart, up), new List<GeometryBase> { originalBrep }, 1);
            double depth = hits?.Length > 0
                ? loops[0].PointAtStart.DistanceTo(hits[0])
                : bossFeature.AllFaces.SelectMany(f => f.GetBoundingBox(true).GetCorners()).Max(p => basePlane.DistanceTo(p));
            AddCuts(Layers(loops, up, depth, mill), mill);
            Finish(up, faces);
        }
    }
}
