using System.Collections.Generic;
using cyrolor.DataModels;
using cyrolor.FeatureEngine;
using cyrolor.ToolDataModels;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// A tilted step of one or two separate walls is cut along its faces' outlines, like contours;
    /// a step whose walls are not doubly curved is cleared from its base face.
    /// </summary>
    public class FabStepGenerator : FabGenerator
    {
        private readonly StepFeature _step;

        public FabStepGenerator(StepFeature step, List<ToolDefinition> tools, double thickness)
            : base(tools, thickness)
        {
            _step = step;
        }

        public override List<FabOperation> GenerateOperations() => FromGeometry(_step, $"step_{_step.Index}");
    }
}
