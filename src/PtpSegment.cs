namespace cyrolor
{
    using System.Collections.Generic;
    using cyrolor.Types;
    using cyrolor.ToolPathGenerator;

    /// <summary>
    /// A single PTP move segment containing interpolated cutting planes and PTP axis planes.
    /// </summary>
    public class PtpSegment
    {
        /// <summary>
        /// Both lists are created once and have no setter, so callers fill them in place and never
        /// replace them.
        /// </summary>
        public List<GH_ToolPathPlane> CuttingPlanes { get; } = new List<GH_ToolPathPlane>();
        public List<ToolPathPlaneModel> PtpPlanes { get; } = new List<ToolPathPlaneModel>();
    }
}
