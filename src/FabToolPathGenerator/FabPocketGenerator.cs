using System.Collections.Generic;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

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

        public override List<FabOperation> GenerateOperations()
        {
            var ops = new List<FabOperation>();
            FabOperation op;
            if (_pocket.PocketShape == PocketShape.Circular)
            {
                var top = _pocket.PocketType == PocketType.inclined ? _pocket.OffsetedBaseFaceCurve : _pocket.PocketEdgeLoopCurve;
                var rims = CircleRims.Of(top, _pocket.BaseFaceCurve);
                if (rims == null)
                {
                    errorMessages.Add($"Pocket {_pocket.Index}: rims are not circles");
                    return ops;
                }
                op = BatchFabOpFactory.CreateCircleDrillOrRouteOp(rims.Value.Top, rims.Value.Bottom, _tools, _thickness, 0);
            }
            else
            {
                if (_pocket.BaseFaces.Count == 0 || _pocket.BaseFaces[0] == null)
                {
                    errorMessages.Add($"Pocket {_pocket.Index}: no floor");
                    return ops;
                }
                var endmill = BatchFabOpFactory.FindToolByType(_tools, ToolType.Endmill);
                if (endmill == null)
                {
                    errorMessages.Add($"Pocket {_pocket.Index}: no endmill");
                    return ops;
                }
                var floor = _pocket.BaseFaces[0];
                op = floor.Faces[0].TryGetPlane(out _, 0.5)
                    ? BatchFabOpFactory.CreateSurfaceOp(floor, endmill, _thickness, 0)
                    : (FabOperation)BatchFabOpFactory.CreateSurfaceFiveAxisOp(floor, endmill, _thickness, 0, 1);
            }
            if (op == null)
            {
                errorMessages.Add($"Pocket {_pocket.Index}: no tool to cut it");
                return ops;
            }
            op.OperationId = $"pocket_{_pocket.Index}_0";
            ops.Add(op);
            return ops;
        }
    }
}
