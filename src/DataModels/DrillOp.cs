using Rhino.Geometry;

namespace cyrolor.DataModels
{
    /// <summary>
    /// A hole drilled in pecks at Position (the hole's top centre), Depth along the tool axis given
    /// by CAngle/BAngle, starting StartZ from the board in the rotated frame.
    /// </summary>
    public class DrillOp : FabOperation
    {
        public override OperationType OperationType => OperationType.Drill;

        public Point3d Position { get; set; }
        public double Depth { get; set; }
        public double CAngle { get; set; }
        public double BAngle { get; set; }
        public double StartZ { get; set; }

        /// <summary>Null means the writer's default step.</summary>
        public PeckCycle PeckCycle { get; set; }

        public override object Clone()
        {
            var copy = (DrillOp)base.Clone();
            copy.PeckCycle = PeckCycle == null ? null : new PeckCycle(PeckCycle.StepDown, PeckCycle.RetractMode);
            return copy;
        }
    }

    /// <summary>How deep each peck goes before the drill retracts.</summary>
    public class PeckCycle
    {
        public PeckCycle(double stepDown, RetractMode retractMode)
        {
            StepDown = stepDown;
            RetractMode = retractMode;
        }

        public double StepDown { get; }
        public RetractMode RetractMode { get; }
    }
}
