using System.Collections.Generic;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// Routes round a boss at its foot, one tool radius outside it, so that the walls are cut
    /// clean. The board is taken to stand on Z = 0, so its top is at the thickness.
    /// </summary>
    public class FabBossGenerator : FabGenerator
    {
        private readonly BossFeature _boss;

        public FabBossGenerator(BossFeature boss, List<ToolDefinition> tools, double thickness)
            : base(tools, thickness)
        {
            _boss = boss;
        }

        public override List<FabOperation> GenerateOperations()
        {
            var ops = new List<FabOperation>();
            var foot = _boss.BossBaseCurve;
            if (foot == null || !foot.TryGetPlane(out Plane plane))
            {
                errorMessages.Add($"Boss {_boss.Index}: no planar foot outline");
                return ops;
            }
            // A foot on the board's top leaves nothing to cut round it.
            if (foot.PointAtStart.Z >= _thickness - 0.001)
            {
                warningMessages.Add($"Boss {_boss.Index}: stands on the board top, nothing to cut");
                return ops;
            }
            var endmill = BatchFabOpFactory.FindToolByType(_tools, ToolType.Endmill);
            if (endmill == null)
            {
                errorMessages.Add($"Boss {_boss.Index}: no endmill");
                return ops;
            }
            var path = CurveUtility.OffsetCurveInward(foot, plane, -endmill.Physical.Diameter / 2);
            if (path == null)
            {
                errorMessages.Add($"Boss {_boss.Index}: the tool path round the foot could not be made");
                return ops;
            }
            var op = BatchFabOpFactory.CreateRouteOp(path, endmill, _thickness, 0, 0, _thickness);
            op.OperationId = $"boss_{_boss.Index}_0";
            ops.Add(op);
            return ops;
        }
    }
}
