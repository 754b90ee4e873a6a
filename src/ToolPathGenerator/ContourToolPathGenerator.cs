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
    /// Saws a face: the blade lies in the face, the tool axis along its normal, and runs along the
    /// two cut lines of ContourUtility (the higher first, then back along the lower), each
    /// lengthened by the saw's overrun. A face that no saw can cut is left for the other features.
    /// </summary>
    public class ContourToolPathGenerator : FeatureToolPathGenerator
    {
        private readonly FaceContourFeature contourFeature;
        private readonly Brep originalBrep;

        public ContourToolPathGenerator(FaceContourFeature _contourFeature, List<ToolDefinition> _tools,
            List<int> _processedFaces, Plane _homePosition, Brep _originalBrep)
            : base(_tools, _processedFaces, _homePosition)
        {
            contourFeature = _contourFeature;
            originalBrep = _originalBrep;
        }

        public static ToolType MatchTool(FaceContourFeature feature, List<ToolDefinition> tools) => ToolType.Saw;

        public override void GenerateToolPath()
        {
            var faces = new[] { contourFeature.BaseFaceIndex };
            if (!Begin($"Contour {contourFeature.Index}", faces)) return;

            var saw = contourFeature.IsCutableBySaw ? FirstOf(tools, ToolType.Saw) : null;
            if (saw == null)
            {
                warningMessages.Add($"Contour {contourFeature.Index}: no saw can cut this face");
                return;
            }
            var face = contourFeature.BaseFace.Faces[0];
            var lines = ContourUtility.SelectSawCutLinesBoundingBox(face, contourFeature.BaseFace, originalBrep);
            if (lines.Count == 0)
            {
                warningMessages.Add($"Contour {contourFeature.Index}: no cut line within 30 degrees of horizontal");
                return;
            }

            double overrun = saw.Defaults.Overrun;
            var cuts = lines.Select((line, i) =>
            {
                if (i % 2 == 1) line.Flip();
                var along = line.Direction;
                along.Unitize();
                return (Curve)new LineCurve(line.From - along * overrun, line.To + along * overrun);
            });
            AddCuts(cuts, saw);
            Finish(face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid), faces);
        }
    }
}
