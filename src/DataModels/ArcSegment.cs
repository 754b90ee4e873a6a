namespace cyrolor.DataModels
{
    /// <summary>
    /// One relative XY move of a fitted path: a line (Radius 0) or an arc, Radius positive for
    /// clockwise and negative for counter-clockwise.
    /// </summary>
    public class ArcSegment
    {
        public ArcSegment(ArcSegmentType type, double deltaX, double deltaY, double radius)
        {
            Type = type;
            DeltaX = deltaX;
            DeltaY = deltaY;
            Radius = radius;
        }

        public ArcSegmentType Type { get; }
        public double DeltaX { get; }
        public double DeltaY { get; }
        public double Radius { get; }
    }
}
