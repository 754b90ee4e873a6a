using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace cyrolor.DataModels
{
    /// <summary>A cut along sampled tool points, each with its own head angles, in one or more passes.</summary>
    public class FiveAxisOp : FabOperation
    {
        public override OperationType OperationType => OperationType.FiveAxis;

        public List<FiveAxisPass> Passes { get; set; } = new List<FiveAxisPass>();
        public double InitialC { get; set; }
        public double InitialB { get; set; }
        public Point3d StartPosition { get; set; }

        public override object Clone()
        {
            var copy = (FiveAxisOp)base.Clone();
            copy.Passes = Passes.Select(p => p.Clone()).ToList();
            return copy;
        }
    }

    /// <summary>One run over the tool points, with optional lead-in points above the first.</summary>
    public class FiveAxisPass
    {
        public List<ToolpathPoint> Points { get; set; } = new List<ToolpathPoint>();
        public ToolpathPoint ApproachStart { get; set; }
        public ToolpathPoint ApproachMid { get; set; }

        public FiveAxisPass Clone() => new FiveAxisPass
        {
            Points = Points.Select(p => p.Clone()).ToList(),
            ApproachStart = ApproachStart?.Clone(),
            ApproachMid = ApproachMid?.Clone()
        };
    }

    /// <summary>A tool position with head angles in degrees; a null FeedRate keeps the active feed.</summary>
    public class ToolpathPoint
    {
        public ToolpathPoint(Point3d position, double cAngle, double bAngle, double? feedRate)
        {
            Position = position;
            CAngle = cAngle;
            BAngle = bAngle;
            FeedRate = feedRate;
        }

        public Point3d Position { get; set; }
        public double CAngle { get; set; }
        public double BAngle { get; set; }
        public double? FeedRate { get; set; }

        public ToolpathPoint Clone() => new ToolpathPoint(Position, CAngle, BAngle, FeedRate);
    }
}
