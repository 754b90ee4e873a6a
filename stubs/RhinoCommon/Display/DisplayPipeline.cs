// Stand-in for RhinoCommon's Rhino.Display: Rhino's viewport renderer is not rebuilt. These types
// let preview code compile; nothing here draws, and the Grasshopper stand-in never asks to draw.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple, ControlPoint, ActivePoint, X }

    /// <summary>A shading material: colour, transparency and emission.</summary>
    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }

        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
        public Color Emission { get; set; }
    }

    /// <summary>The viewport drawing calls; no viewport exists here, so they draw nothing.</summary>
    public class DisplayPipeline
    {
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawCircle(Circle circle, Color color, int thickness) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawBox(Box box, Color color) { }
    }
}
