using System.Collections.Generic;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// A round pocket is drilled or routed like a hole; any other pocket is cleared from its floor:
    /// spirals on a planar floor, a 5-axis sweep on a curved one.
    /// </summary>
    public class FabPocketGenerator : FabGenerator
    {
        private readonly PocketFeature _pocket;

        public FabPocketGenerator(PocketFeature pocket, List<ToolDefinition> tools, double thickness)
            : base(tools, thickness)
        {
            _pocket = pocket;
        }

        public override List<FabOperation> GenerateOperations() => FromGeometry(_pocket, $"pocket_{_pocket.Index}");
    }
}
