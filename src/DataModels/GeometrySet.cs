using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace cyrolor.DataModels
{
    /// <summary>
    /// Container for the machining geometry of a set of sheets, grouped into data trees.
    /// </summary>
    public class GeometrySet : System.ICloneable
    {
        /// <summary>
        /// Gets or sets a value indicating whether the data structure contains nested branches (Groups > 0).
        /// </summary>
        public bool HasGroups { get; set; }

        /// <summary>Rectangles representing material sheets, tree-branched by group.</summary>
        public GH_Structure<GH_Rectangle> Sheets { get; set; } = new GH_Structure<GH_Rectangle>();

        /// <summary>Cutting lines for face-contour and step features.</summary>
        public GH_Structure<GH_Curve> CutLines { get; set; } = new GH_Structure<GH_Curve>();

        /// <summary>Lower-level cutting lines, paired with cut lines for multi-level contours.</summary>
        public GH_Structure<GH_Curve> BottomCutLines { get; set; } = new GH_Structure<GH_Curve>();


        /// <summary>Route curves for routing features (Fräsen).</summary>
        public GH_Structure<GH_Curve> RouteCurves { get; set; } = new GH_Structure<GH_Curve>();

        /// <summary>Drilling points for drilling features (Bohren).</summary>
        public GH_Structure<GH_Point> DrillPoints { get; set; } = new GH_Structure<GH_Point>();

        /// <summary>Normalized drilling directions corresponding to each drilling point.</summary>
        public GH_Structure<GH_Vector> DrillNormals { get; set; } = new GH_Structure<GH_Vector>();

        /// <summary>Freeform milling surfaces for surface features (Fräsen, freiform).</summary>
        public GH_Structure<GH_Brep> Surfaces { get; set; } = new GH_Structure<GH_Brep>();

        /// <summary>Top circles for rounded features (pockets, holes, steps).</summary>
        public GH_Structure<GH_Circle> TopCircles { get; set; } = new GH_Structure<GH_Circle>();

        /// <summary>Bottom circles for rounded features (pockets, holes, steps).</summary>
        public GH_Structure<GH_Circle> BottomCircles { get; set; } = new GH_Structure<GH_Circle>();

        /// <summary>Pad positions for pad holes (Nesting markers).</summary>
        public GH_Structure<GH_Point> PadPositions { get; set; } = new GH_Structure<GH_Point>();

        /// <summary>Whether stop directives are to be inserted for this set.</summary>
        public bool InsertStops { get; set; } = true;

        public GeometrySet() { }

        /// <summary>
        /// Copy constructor: builds a deeply duplicated (independent) copy of the given instance.
        /// </summary>
        public GeometrySet(GeometrySet other)
        {
            // Each tree is duplicated so the copy shares no branch lists with the source; a null
            // tree in the source becomes an empty tree, so a copy never holds null trees.
            Sheets = other.Sheets?.Duplicate() ?? new GH_Structure<GH_Rectangle>();
            CutLines = other.CutLines?.Duplicate() ?? new GH_Structure<GH_Curve>();
            BottomCutLines = other.BottomCutLines?.Duplicate() ?? new GH_Structure<GH_Curve>();
            RouteCurves = other.RouteCurves?.Duplicate() ?? new GH_Structure<GH_Curve>();
            DrillPoints = other.DrillPoints?.Duplicate() ?? new GH_Structure<GH_Point>();
            DrillNormals = other.DrillNormals?.Duplicate() ?? new GH_Structure<GH_Vector>();
            Surfaces = other.Surfaces?.Duplicate() ?? new GH_Structure<GH_Brep>();
            TopCircles = other.TopCircles?.Duplicate() ?? new GH_Structure<GH_Circle>();
            BottomCircles = other.BottomCircles?.Duplicate() ?? new GH_Structure<GH_Circle>();
            PadPositions = other.PadPositions?.Duplicate() ?? new GH_Structure<GH_Point>();
            // Flags are plain values and are copied as they stand.
            HasGroups = other.HasGroups;
            InsertStops = other.InsertStops;
        }

        /// <summary>
        /// Returns a deep clone of this instance.
        /// </summary>
        public object Clone() => new GeometrySet(this);

        /// <summary>
        /// Builds a one-line count summary, e.g. "3 sheets, 12 cuts, 4 circles"; the sheet count is
        /// always shown, other kinds only when non-zero.
        /// </summary>
        public string GetSummary()
        {
            // Sheets are counted by branch (one path per sheet), while every other kind is counted
            // by item, so a sheet branch holding several rectangles still counts once.
            int sheets = Sheets?.PathCount ?? 0;
            int cuts = CutLines?.DataCount ?? 0;
            int routes = RouteCurves?.DataCount ?? 0;
            int drills = DrillPoints?.DataCount ?? 0;
            int surfaces = Surfaces?.DataCount ?? 0;
            // Only top circles are counted, since every circle feature adds a top and a bottom
            // circle together; counting both would double the figure.
            int circles = TopCircles?.DataCount ?? 0;

            var parts = new List<string> { $"{sheets} sheets" };
            if (cuts > 0) parts.Add($"{cuts} cuts");
            if (routes > 0) parts.Add($"{routes} routes");
            if (drills > 0) parts.Add($"{drills} drills");
            if (surfaces > 0) parts.Add($"{surfaces} surfaces");
            if (circles > 0) parts.Add($"{circles} circles");
            // A null tree counts as zero, so the summary never throws on a partly filled set.
            int pads = PadPositions?.DataCount ?? 0;
            if (pads > 0) parts.Add($"{pads} pads");

            return string.Join(", ", parts);
        }

        public override string ToString() => $"GeometrySet({GetSummary()})";
    }
}
