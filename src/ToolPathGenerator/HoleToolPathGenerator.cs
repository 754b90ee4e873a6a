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
    /// Drills a round hole with a drill of its diameter, in along the hole's axis and back out;
    /// without one, a router or end mill circles inside the rim, one tool radius in, pass by pass
    /// down the hole. A through hole is cut OVERCUT past its far rim, a blind one (with a floor) to it.
    /// </summary>
    public class HoleToolPathGenerator : FeatureToolPathGenerator
    {
        private readonly HoleFeature holeFeature;

        private const double OVERCUT = 2.0;

        public HoleToolPathGenerator(HoleFeature _holeFeature, List<ToolDefinition> _tools,
            List<int> _processedFaces, Plane _homePosition)
            : base(_tools, _processedFaces, _homePosition)
        {
            holeFeature = _holeFeature;
        }

        public static ToolType MatchTool(HoleFeature feature, List<ToolDefinition> tools)
        {
            if (feature?.HoleStartCurve != null && tools != null)
            {
                PocketUtility.ClassifyTools(tools, out var drillTools, out _);
                if (HoleUtility.FindMatchingDrill(feature.HoleStartCurve, drillTools, out _) != null) return ToolType.Drill;
            }
            return MillType(tools);
        }

        public override void GenerateToolPath()
        {
            var faces = holeFeature.FaceIndices.Append(holeFeature.BaseFaceIndex).ToList();
            string name = $"Hole {holeFeature.Index}";
            if (!Begin(name, faces)) return;

            var start = holeFeature.HoleStartCurve;
            var end = holeFeature.HoleEndCurve ?? holeFeature.BaseFace?.Faces[0].OuterLoop?.To3dCurve();
            if (!HoleUtility.ComputeHoleAxis(start, end, 0, holeFeature.BaseFace == null ? OVERCUT : 0, out Vector3d axis, out double depth))
            {
                warningMessages.Add($"{name}: its rims give no axis");
                return;
            }

            PocketUtility.ClassifyTools(tools, out var drillTools, out _);
            var drill = HoleUtility.FindMatchingDrill(start, drillTools, out Point3d center);
            if (drill != null)
            {
                var bottom = center + axis * depth;
                AddCuts(new Curve[] { new LineCurve(center, bottom), new LineCurve(bottom, center) }, drill);
            }
            else
            {
                var mill = FirstOf(tools, ToolType.Router, ToolType.Endmill);
                var ring = mill == null ? null : CurveUtility.OffsetHoleCurveInward(start, mill.Physical.Diameter / 2.0);
                if (ring == null)
                {
                    warningMessages.Add(mill == null ? $"{name}: no drill of its diameter and no router or end mill" : $"{name}: too narrow for {mill.ToolId}");
                    return;
                }
                ring.Translate(axis * depth);
                AddCuts(Layers(new List<Curve> { ring }, -axis, depth, mill), mill);
            }
            Finish(-axis, faces);
        }
    }
}
