using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace cyrolor.DataModels
{
    /// <summary>
    /// A pocket cleared in spiral passes around StartPosition, tilted by CAngle/BAngle. A Depth of 0
    /// means through the board.
    /// </summary>
    public class SurfaceOp : FabOperation
    {
        public override OperationType OperationType => OperationType.Surface;

        public Brep SourceSurface { get; set; }
        public Curve Boundary { get; set; }
        public PocketStrategy PocketStrategy { get; set; }
        public List<SpiralPass> Spirals { get; set; } = new List<SpiralPass>();
        public double StepOver { get; set; }
        public double Depth { get; set; }
        public double CAngle { get; set; }
        public double BAngle { get; set; }
        public Point3d StartPosition { get; set; }

        public override object Clone()
        {
            var copy = (SurfaceOp)base.Clone();
            copy.SourceSurface = SourceSurface?.DuplicateBrep();
            copy.Boundary = Boundary?.DuplicateCurve();
            copy.Spirals = Spirals.Select(s => s.Clone()).ToList();
            return copy;
        }
    }

    /// <summary>One loop of a pocket spiral: straight Segments, or fitted ArcSegments when not rectangular.</summary>
    public class SpiralPass
    {
        public SpiralPass() { }

        /// <summary>size is the pass's half width.</summary>
        public SpiralPass(double size) { Size = size; }

        public double Size { get; set; }
        public List<SpiralSegment> Segments { get; set; } = new List<SpiralSegment>();
        public bool IsRectangular { get; set; } = true;
        public List<ArcSegment> ArcSegments { get; set; }
        public double SideLength { get; set; }

        public SpiralPass Clone()
        {
            var copy = (SpiralPass)MemberwiseClone();
            copy.Segments = new List<SpiralSegment>(Segments);
            copy.ArcSegments = ArcSegments == null ? null : new List<ArcSegment>(ArcSegments);
            return copy;
        }
    }

    /// <summary>A relative move of a spiral; DeltaZ corrects for a tilted head.</summary>
    public class SpiralSegment
    {
        public SpiralSegment(double deltaX, double deltaY, double deltaZ)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
            DeltaZ = deltaZ;
        }

        public double DeltaX { get; }
        public double DeltaY { get; }
        public double DeltaZ { get; }
    }
}
