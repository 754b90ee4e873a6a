using Rhino.Geometry;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// The direction the tool travels toward a face: against the face's outward normal.
    /// isBidirectional means the face can be reached from both sides.
    /// </summary>
    public class FaceAccessVector
    {
        public Vector3d AccessVector { get; set; } = Vector3d.Unset;
        public bool isBidirectional { get; set; }

        public override string ToString() => $"{AccessVector}{(isBidirectional ? " (both sides)" : "")}";
    }
}
