using System.Collections.Generic;
using Rhino.Geometry;

namespace cyrolor.DataModels
{
    /// <summary>
    /// A milled path: SourceCurve fitted to relative line and arc moves, cut at each depth level
    /// (measured from the board bottom), with lead-in and lead-out moves.
    /// </summary>
    public class RouteOp : FabOperation
    {
        public override OperationType OperationType => OperationType.Route;

        public Curve SourceCurve { get; set; }
        public List<ArcSegment> ArcSegments { get; set; } = new List<ArcSegment>();
        public List<double> DepthPasses { get; set; } = new List<double>();
        public ToolCompensation ToolCompensation { get; set; } = ToolCompensation.None;

        /// <summary>Null means no lead-in offset.</summary>
        public ApproachMove Approach { get; set; }

        /// <summary>Null means the lead-out repeats the approach offset.</summary>
        public RetractMove Retract { get; set; }

        public double StartZ { get; set; }

        /// <summary>The curve and the lists are copied; segments and moves are immutable and shared.</summary>
        public override object Clone()
        {
            var copy = (RouteOp)base.Clone();
            copy.SourceCurve = SourceCurve?.DuplicateCurve();
            copy.ArcSegments = new List<ArcSegment>(ArcSegments);
            copy.DepthPasses = new List<double>(DepthPasses);
            return copy;
        }
    }

    /// <summary>A relative XY move before or after a cut.</summary>
    public abstract class LeadMove
    {
        protected LeadMove(double deltaX, double deltaY)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
        }

        public double DeltaX { get; }
        public double DeltaY { get; }
    }

    /// <summary>The lead-in: from the route start to where the tool first comes down.</summary>
    public class ApproachMove : LeadMove
    {
        public ApproachMove(double deltaX, double deltaY) : base(deltaX, deltaY) { }
    }

    /// <summary>The lead-out after the last move of a pass.</summary>
    public class RetractMove : LeadMove
    {
        public RetractMove(double deltaX, double deltaY) : base(deltaX, deltaY) { }
    }
}
