using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.ToolPathGenerator
{
    /// <summary>
    /// A round pocket without islands that a drill of its diameter fits is drilled to its floor.
    /// Any other is cleared with a router or end mill: loops offset into the floor outline, one
    /// tool radius in and then a step-over at a time until smaller than SmallestArea or within a
    /// tool radius of an island (an inner loop of the floor), cut from the innermost out at every
    /// depth pass from the rim down to the floor.
    /// </summary>
    public class PocketToolPathGenerator : FeatureToolPathGenerator
    {
        private readonly PocketFeature pocketFeature;

        public PocketToolPathGenerator(PocketFeature _pocketFeature, List<ToolDefinition> _tools,
            List<int> _processedFaces, Plane _homePosition)
            : base(_tools, _processedFaces, _homePosition)
        {
            pocketFeature = _pocketFeature;
        }

        public static ToolType MatchTool(PocketFeature feature, List<ToolDefinition> tools)
        {
            if (feature != null && tools != null && feature.BaseFaces.Count > 0 && feature.PocketEdgeLoopCurve != null)
            {
                PocketUtility.ClassifyTools(tools, out var drillTools, out _);
                if (PocketUtility.FindMatchingDrill(feature.PocketEdgeLoopCurve, feature.BaseFaces[0].Faces[0], drillTools, out _) != null)
                    return ToolType.Drill;
            }
            return MillType(tools);
        }

        public override void GenerateToolPath()
        {
            var faces = pocketFeature.BaseFacesIndices.Concat(pocketFeature.OtherFacesIndices).ToList();
            string name = $"Pocket {pocketFeature.Index}";
            if (!Begin(name, faces)) return;
            if (pocketFeature.BaseFaces.Count == 0 || !pocketFeature.BaseFaces[0].Faces[0].TryGetPlane(out Plane floorPlane))
            {
                warningMessages.Add($"{name}: no planar floor");
                return;
            }

            var floor = pocketFeature.BaseFaces[0].Faces[0];
            var normal = floor.NormalAt(floor.Domain(0).Mid, floor.Domain(1).Mid);
            if (floorPlane.Normal * normal < 0) floorPlane = new Plane(floorPlane.Origin, normal);
            var rim = pocketFeature.PocketEdgeLoopCurve;
            var axis = PocketUtility.ComputePocketAxis(normal, floor, rim);
            double depth = PocketUtility.ComputePocketDepth(floor, rim);

            PocketUtility.ClassifyTools(tools, out var drillTools, out _);
            var center = Point3d.Unset;
            var drill = rim == null ? null : PocketUtility.FindMatchingDrill(rim, floor, drillTools, out center);
            if (drill != null)
            {
                var bottom = center - axis * depth;
                AddCuts(new Curve[] { new LineCurve(center, bottom), new LineCurve(bottom, center) }, drill);
                Finish(axis, faces);
                return;
            }

            var mill = FirstOf(tools, ToolType.Router, ToolType.Endmill);
            if (mill == null)
            {
                warningMessages.Add($"{name}: no router or end mill");
                return;
            }
            var loops = Loops(floor, floorPlane, mill);
            if (loops.Count == 0)
            {
                warningMessages.Add($"{name}: too small for {mill.ToolId}");
                return;
            }
            loops.Reverse();
            ToolPathUtility.OptimizeCurveStartPoints(loops);
            AddCuts(Layers(loops, axis, depth, mill), mill);
            Finish(axis, faces);
        }

        /// <summary>The floor outline offset inward by the tool radius, then by the step-over while the loops keep clear.</summary>
        private List<Curve> Loops(BrepFace floor, Plane plane, ToolDefinition tool)
        {
            double radius = tool.Physical.Diameter / 2.0;
            double stepOver = tool.Physical.Diameter * (tool.Defaults.StepOver > 0 ? tool.Defaults.StepOver : 0.5);
            var islands = floor.Loops.Where(l => l.LoopType == BrepLoopType.Inner)
                .Select(l => CurveUtility.OffsetCurveInward(l.To3dCurve(), plane, -radius)).Where(c => c != null).ToList();
            bool Clear(Curve c)
            {
                if (Math.Abs(AreaMassProperties.Compute(c)?.Area ?? 0) < SmallestArea) return false;
                foreach (var island in islands)
                {
                    var relation = Curve.PlanarClosedCurveRelationship(c, island, plane, EPSILON);
                    if (relation == RegionContainment.MutualIntersection || relation == RegionContainment.AInsideB) return false;
                }
                return true;
            }
            var loops = new List<Curve>();
            var loop = CurveUtility.OffsetCurveInward(floor.OuterLoop.To3dCurve(), plane, radius + EPSILON);
            for (int i = 0; i < 1000 && loop != null && Clear(loop); i++)
            {
                loops.Add(loop);
                loop = CurveUtility.OffsetCurveInward(loop, plane, stepOver);
            }
            return loops;
        }
    }
}
