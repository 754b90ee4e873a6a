using System.Collections.Generic;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// Drills a round hole with a drill of its diameter, or routes it with an endmill, from its
    /// upper rim to its lower one; other holes give nothing.
    /// </summary>
    public class FabHoleGenerator : FabGenerator
    {
        private readonly HoleFeature _hole;
        private readonly double _jigThickness, _boardTopZ, _overcut;

        public FabHoleGenerator(HoleFeature hole, List<ToolDefinition> tools, double thickness, double jigThickness, double boardTopZ, double overcut)
            : base(tools, thickness)
        {
            _hole = hole;
            _jigThickness = jigThickness;
            _boardTopZ = boardTopZ;
            _overcut = overcut;
        }

        public override List<FabOperation> GenerateOperations() =>
            FromGeometry(_hole, $"hole_{_hole.Index}", _jigThickness, _boardTopZ, _overcut);
    }
}
