using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;
using cyrolor.Utilities;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// A tilted step of one or two separate walls is cut along its faces' outlines, like contours;
    /// a step whose walls are not doubly curved is cleared from its base face with spirals.
    /// </summary>
    public class FabStepGenerator : FabGenerator
    {
        private readonly StepFeature _step;

        public FabStepGenerator(StepFeature step, List<ToolDefinition> tools, double thickness)
            : base(tools, thickness)
        {
            _step = step;
        }

        public override List<FabOperation> GenerateOperations()
        {
            var ops = new List<FabOperation>();
            if (_step.BaseFace == null || _step.WallFaces.Count == 0)
            {
                warningMessages.Add($"Step {_step.Index}: no base or walls");
                return ops;
            }
            var faces = new List<Brep> { _step.BaseFace };
            faces.AddRange(_step.WallFaces);
            bool tilted = faces.All(f => Math.Abs(GeoemtryCalculations.GetFaceNormal(f) * Vector3d.ZAxis) <= 0.866);
            if (tilted && _step.WallFaces.Count <= 2)
            {
                for (int i = 0; i < faces.Count; i++)
                {
                    var outline = faces[i].Faces[0].OuterLoop?.To3dCurve();
                    if (outline != null)
                        ops.AddRange(FabContourGenerator.Cuts(outline, _tools, _thickness, 0, 0, 2, $"step_{_step.Index}_{i}", this));
                }
                return ops;
            }
            if (_step.WallFaces.Any(w => FaceUtility.IsDoublyCurved(w.Faces[0])))
            {
                warningMessages.Add($"Step {_step.Index}: doubly curved walls are not machined");
                return ops;
            }
            var endmill = BatchFabOpFactory.FindToolByType(_tools, ToolType.Endmill);
            if (endmill == null)
            {
                errorMessages.Add($"Step {_step.Index}: no endmill");
                return ops;
            }
            var op = BatchFabOpFactory.CreateSurfaceOp(_step.BaseFace, endmill, _thickness, 0);
            op.OperationId = $"step_{_step.Index}_0";
            ops.Add(op);
            return ops;
        }
    }
}
