/*
 * Holds the tool list and board thickness shared by all feature generators, and the one conversion
 * most of them use. FromGeometry runs GeometrySetBuilder once on the feature and then walks its
 * cut lines, surfaces and circles in that order. For each shape it picks a saw, route, 5-axis,
 * surface or drill operation from the tools on hand. Every result passes through one local Add,
 * which numbers ids and turns a null operation into an error. Callers read the error and warning
 * lists after GenerateOperations.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using cyrolor.Components.Generate;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// Turns one feature into Biesse operations in world coordinates; the components shift them to
    /// the board afterwards. With no fitting tool a generator reports it and gives no operation.
    /// </summary>
    public abstract class FabGenerator
    {
        /// <summary>
        /// Messages only accumulate here and are never cleared, so a second GenerateOperations call
        /// on the same instance repeats them.
        /// </summary>
        public List<string> errorMessages = new List<string>();
        public List<string> warningMessages = new List<string>();
        protected readonly List<ToolDefinition> _tools;
        protected readonly double _thickness;

        protected FabGenerator(List<ToolDefinition> tools, double thickness)
        {
            _tools = tools;
            _thickness = thickness;
        }

        /// <summary>Never null; empty when the feature gives nothing to machine.</summary>
        public abstract List<FabOperation> GenerateOperations();

        /// <summary>
        /// The feature's geometry as GeometrySetBuilder maps it for the nesting writer, turned into
        /// operations by that writer's rules (Nesting Batch ISO): cut lines are sawn, routed or cut
        /// 5-axis by their bottom lines, surfaces cleared, circles drilled or routed. Ids are
        /// idPrefix_k.
        /// </summary>
        protected List<FabOperation> FromGeometry(IFeatureBase feature, string idPrefix, double jigThickness = 0, double boardTopZ = 0, double overcut = 2)
        {
            // A new builder is used per call. The same GH_Path(0) is passed for both paths, so all
            // mapped geometry lands in branch {0}.
            var geo = new GeometrySetBuilder();
            var path = new GH_Path(0);
            geo.Process(feature, path, path);
            warningMessages.AddRange(geo.Warnings);

            var ops = new List<FabOperation>();
            // Either tool may be null. A missing tool only fails the shapes that need it, not the
            // whole feature.
            var saw = BatchFabOpFactory.FindToolByType(_tools, ToolType.Saw);
            var mill = BatchFabOpFactory.FindToolByType(_tools, ToolType.Endmill);
            // Uses the saw's default overrun when it is positive, otherwise 150. With no saw, the
            // lifted comparison null > 0 is false, so 150 is used.
            double overrun = saw?.Defaults.Overrun > 0 ? saw.Defaults.Overrun : 150;
            // A null operation records "idPrefix: missing" and takes no id. Otherwise the id is
            // the prefix plus the current count, so ids run _0, _1, _2 with no gaps even when some
            // shapes fail.
            void Add(FabOperation op, string missing)
            {
                if (op == null) { errorMessages.Add($"{idPrefix}: {missing}"); return; }
                op.OperationId = $"{idPrefix}_{ops.Count}";
                ops.Add(op);
            }

            // Top and bottom cut lines are paired by position. A top with no k-th bottom gets
            // null.
            var tops = geo.CutLines.AllData(true).Cast<GH_Curve>().Select(g => g.Value).ToList();
            var bottoms = geo.BottomCutLines.AllData(true).Cast<GH_Curve>().Select(g => g.Value).ToList();
            for (int k = 0; k < tops.Count; k++)
            {
                var top = tops[k];
                var bottom = k < bottoms.Count ? bottoms[k] : null;
                var topLine = new Line(top.PointAtStart, top.PointAtEnd);
                // With no bottom curve, bottomLine falls back to topLine, so the parallel check
                // and the saw branch treat the cut as straight down.
                var bottomLine = bottom == null ? topLine : new Line(bottom.PointAtStart, bottom.PointAtEnd);
                bool topLinear = top.IsLinear(0.1);
                // The order of the tests decides the tool. A straight top with no bottom, or with
                // a straight parallel bottom, is sawn. Otherwise an endmill is required: a missing
                // or parallel bottom gives a route along the top, two straight but non-parallel
                // lines give a 5-axis cut between lines, and anything else gives a 5-axis cut
                // between curves.
                if (topLinear && (bottom == null || (bottom.IsLinear(0.1) && BiesseBatchWriterComponent.AreLinesParallel(topLine, bottomLine))))
                    Add(saw == null ? null : BatchFabOpFactory.CreateSawOp(topLine,
                        BiesseBatchWriterComponent.DeriveNormalFromCutLinePair(topLine, bottom == null ? (Line?)null : bottomLine), saw, _thickness, overrun, k), "no saw for a straight cut");
                else if (mill == null)
                    Add(null, "no endmill to cut a shaped edge");
                else if (bottom == null || BiesseBatchWriterComponent.AreCurvesParallel(top, bottom))
                    Add(BatchFabOpFactory.CreateRouteOp(top, mill, _thickness, k, jigThickness, boardTopZ, overcut), null);
                else if (topLinear && bottom.IsLinear(0.1))
                    Add(BatchFabOpFactory.CreateFiveAxisOp(topLine, bottomLine, mill, _thickness, overrun, k, 100, 3), null);
                else
                    Add(BatchFabOpFactory.CreateFiveAxisOp(top, bottom, mill, _thickness, k, 0, 3), null);
            }

            // A surface whose first face is planar within 0.5 is cleared in spirals; any other
            // surface gets a 5-axis sweep. The count of operations made so far is passed as the
            // index.
            foreach (var brep in geo.Surfaces.AllData(true).Cast<GH_Brep>().Select(g => g.Value))
                Add(mill == null ? null : brep.Faces[0].TryGetPlane(out Plane _, 0.5)
                    ? BatchFabOpFactory.CreateSurfaceOp(brep, mill, _thickness, ops.Count)
                    : (FabOperation)BatchFabOpFactory.CreateSurfaceFiveAxisOp(brep, mill, _thickness, ops.Count, 1), "no endmill to clear a surface");

            var topCircles = geo.TopCircles.AllData(true).Cast<GH_Circle>().Select(g => g.Value).ToList();
            var bottomCircles = geo.BottomCircles.AllData(true).Cast<GH_Circle>().Select(g => g.Value).ToList();
            // Circles are paired by position like the cut lines, and the factory chooses a drill
            // or an endmill from the full tool list. A null result reports the diameter with up to
            // three decimals, for example Ø8 or Ø6.35.
            for (int k = 0; k < topCircles.Count; k++)
                Add(BatchFabOpFactory.CreateCircleDrillOrRouteOp(topCircles[k], k < bottomCircles.Count ? bottomCircles[k] : (Circle?)null,
                    _tools, _thickness, ops.Count, jigThickness, boardTopZ, overcut), $"no drill of Ø{topCircles[k].Diameter:0.###} and no endmill");
            return ops;
        }
    }
}
