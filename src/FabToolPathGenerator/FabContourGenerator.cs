using System.Collections.Generic;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// Cuts the outline of a face through the board: the cut lines GeometrySetBuilder takes from it
    /// (none for a horizontal face), sawn, routed or cut 5-axis.
    /// </summary>
    public class FabContourGenerator : FabGenerator
    {
        private readonly FaceContourFeature _contour;
        private readonly double _jigThickness, _boardTopZ, _overcut;

        public FabContourGenerator(FaceContourFeature contour, List<ToolDefinition> tools, double thickness, double jigThickness, double boardTopZ, double overcut)
            : base(tools, thickness)
        {
            _contour = contour;
            _jigThickness = jigThickness;
            _boardTopZ = boardTopZ;
            _overcut = overcut;
        }

        public override List<FabOperation> GenerateOperations() =>
            FromGeometry(_contour, $"contour_{_contour.Index}", _jigThickness, _boardTopZ, _overcut);
    }
}
