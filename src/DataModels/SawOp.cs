using Rhino.Geometry;

namespace cyrolor.DataModels
{
    /// <summary>
    /// A straight blade cut along CutLine. The saw enters at Q (QX, QY, QZ), an overrun before the
    /// line start, approaches at (QAX, QAY) and travels DDX along the cut.
    /// </summary>
    public class SawOp : FabOperation
    {
        public override OperationType OperationType => OperationType.Saw;

        public Line CutLine { get; set; }
        public Vector3d CutDirection { get; set; }
        public double Overrun { get; set; }
        public double TravelDistance { get; set; }
        public int NumPasses { get; set; }
        public double CAngle { get; set; }
        public double BAngle { get; set; }
        public double DepthPerPass { get; set; }
        public double QX { get; set; }
        public double QY { get; set; }
        public double QZ { get; set; }
        public double QAX { get; set; }
        public double QAY { get; set; }
        public double DDX { get; set; }
    }
}
