using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// Drills a circular hole with a drill of its diameter, or routes it with an endmill, from its
    /// upper rim to its lower one.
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

        public override List<FabOperation> GenerateOperations()
        {
            var ops = new List<FabOperation>();
            if (_hole.HoleShape != HoleShape.Circular)
            {
                warningMessages.Add($"Hole {_hole.Index}: only circular holes are machined ({_hole.HoleShape})");
                return ops;
            }
            var rims = CircleRims.Of(_hole.HoleStartCurve, _hole.HoleEndCurve);
            if (rims == null)
            {
                errorMessages.Add($"Hole {_hole.Index}: rims are not circles");
                return ops;
            }
            var op = BatchFabOpFactory.CreateCircleDrillOrRouteOp(rims.Value.Top, rims.Value.Bottom, _tools, _thickness, 0, _jigThickness, _boardTopZ, _overcut);
            if (op == null)
            {
                errorMessages.Add($"Hole {_hole.Index}: no drill of Ø{2 * rims.Value.Top.Radius:0.###} and no endmill");
                return ops;
            }
            op.OperationId = $"hole_{_hole.Index}_0";
            ops.Add(op);
            return ops;
        }
    }

    /// <summary>The upper and lower circle of a round hole or pocket.</summary>
    internal static class CircleRims
    {
        /// <summary>Null unless both curves are circles; the higher one is the top.</summary>
        public static (Circle Top, Circle Bottom)? Of(Curve a, Curve b)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            if (a == null || b == null || !a.TryGetCircle(out Circle ca, tol) || !b.TryGetCircle(out Circle cb, tol)) return null;
            return ca.Center.Z >= cb.Center.Z ? (ca, cb) : (cb, ca);
        }
    }
}
