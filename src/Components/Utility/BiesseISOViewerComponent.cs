/*
 * Parses a Biesse ISO file and turns each tool's moves into cut curves, rapid lines and drill
 * points, plus a board outline and board and jig boxes. SolveInstance runs the parser, then
 * BuildGeometry, then SetOutputs, in that order: SetOutputs indexes the per-tool lists that
 * BuildGeometry fills, using the parsed tool-path count. The geometry stays in fields so the
 * viewport preview overrides can redraw it without reparsing. _hasData decides whether the preview
 * shows anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using cyrolor.License;
using cyrolor.Parsers;

namespace cyrolor.Components.Utility
{
  /// <summary>
  /// Reads a Biesse ISO text file and draws tool paths in the Rhino viewport.
  /// Also outputs board rectangle / board & jig volumes so users can verify
  /// the material PLPZ / PUOS / PCSG parsing.
  /// </summary>
  public class BiesseISOViewerComponent : GH_Component
  {
    /// <summary>
    /// Last parse result, read by BuildGeometry and SetOutputs; it stays in place after a failed
    /// solve.
    /// </summary>
    private ISOData _data;
    private Rectangle3d _boardRect;
    private Box _boardBox;
    private Box _jigBox;
    /// <summary>
    /// Set only when a box was built and Rhino reports it valid; these flags decide whether the
    /// boxes are output, drawn and counted in the clipping box.
    /// </summary>
    private bool _hasBoardBox;
    private bool _hasJigBox;
    private bool _hasData;
    /// <summary>
    /// These four lists run in parallel: index i always holds the data for _data.ToolPaths[i].
    /// </summary>
    private List<List<Curve>> _toolCurves = new List<List<Curve>>();
    private List<List<Line>> _toolRapids = new List<List<Line>>();
    private List<List<Point3d>> _toolDrills = new List<List<Point3d>>();
    private List<Color> _toolColors = new List<Color>();

    public BiesseISOViewerComponent()
      : base("ISO Viewer",
             "ISOView",
             "Visualize Biesse ISO file tool paths, board, and jig in the viewport",
             "TalvidorRobot",
             "05 Utility")
    {
    }

    public override Guid ComponentGuid => new Guid("A7F3B2C1-9D4E-4F6A-8B1C-3E5D7F9A2C4B");

    protected override Bitmap Icon
    {
      get
      {
        try
        {
          // Returns null when the embedded resource is missing or the bitmap cannot be read,
          // instead of throwing.
          var stream = GetType().Assembly.GetManifestResourceStream(
              "cyrolor.Resources.icon-iso-viewer.png");
          return stream != null ? new Bitmap(stream) : null;
        }
        catch { return null; }
      }
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
      pManager.AddTextParameter("FilePath", "F", "Path to Biesse ISO file", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
      // SolveInstance writes outputs by index 0 to 7, so this registration order must match
      // SetOutputs.
      pManager.AddCurveParameter("Curves", "C", "Tool path curves at actual cut Z (branch per tool, multi-pass passes appear at different Z)", GH_ParamAccess.tree);
      pManager.AddLineParameter("Rapids", "R", "Rapid move lines (branch per tool)", GH_ParamAccess.tree);
      pManager.AddPointParameter("DrillPoints", "D", "Drill point positions (branch per tool)", GH_ParamAccess.tree);
      pManager.AddTextParameter("ToolNames", "TN", "Tool name list", GH_ParamAccess.list);
      pManager.AddRectangleParameter("Board", "B", "Material outline rectangle (board top face at Z=0)", GH_ParamAccess.item);
      pManager.AddBrepParameter("BoardBox", "BB", "Board volume Brep (top at Z=0, bottom at Z=-PLPZ)", GH_ParamAccess.item);
      pManager.AddBrepParameter("JigBox", "JB", "Jig / spoilboard volume Brep (top at Z=-PLPZ, bottom at Z=-PLPZ-PCSG). Empty when PCSG=0.", GH_ParamAccess.item);
      pManager.AddTextParameter("Info", "I", "Parse summary", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      if (!LicenseManager.IsLicensed)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
        return;
      }

      string filePath = null;
      // With no input value it returns early and leaves the previous cached geometry and preview
      // untouched.
      if (!DA.GetData(0, ref filePath)) return;

      if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "ISO file not found");
        // Clearing the flag hides the earlier preview when the path is blank or the file does not
        // exist.
        _hasData = false;
        return;
      }

      // Any exception from parsing or building geometry becomes an error message and switches the
      // preview off.
      try
      {
        var parser = new ISOParser();
        _data = parser.Parse(filePath);
        BuildGeometry();
        SetOutputs(DA);
        _hasData = true;
      }
      catch (Exception ex)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Parse error: " + ex.Message);
        _hasData = false;
      }
    }

    private void BuildGeometry()
    {
      // Clears the cached lists so a new parse never appends to the last file's geometry.
      _toolCurves.Clear();
      _toolRapids.Clear();
      _toolDrills.Clear();
      _toolColors.Clear();
      _hasBoardBox = false;
      _hasJigBox = false;

      var m = _data.Material;
      // A non-positive size falls back to 500; for example LX = 0 and LY = 300 give a 500 x 300
      // outline.
      double lx = m.LX > 0 ? m.LX : 500;
      double ly = m.LY > 0 ? m.LY : 500;

      // Material outline on XY at Z=0 (top face)
      _boardRect = new Rectangle3d(Plane.WorldXY, lx, ly);

      // Board box: from Z=0 down to Z=-PLPZ
      if (m.PLPZ > 0.01)
      {
        // The board runs from Z = -PLPZ up to 0; for example PLPZ = 18 gives Z -18..0. A thickness
        // of 0.01 or less builds no box.
        _boardBox = new Box(
            Plane.WorldXY,
            new Interval(0, lx),
            new Interval(0, ly),
            new Interval(-m.PLPZ, 0));
        _hasBoardBox = _boardBox.IsValid;
      }

      // Jig box: sits immediately below board, from Z=-PLPZ down to -PLPZ-PCSG
      if (m.PCSG > 0.01 && m.PLPZ > 0.01)
      {
        // The jig hangs directly under the board; for example PLPZ = 18 and PCSG = 10 give Z
        // -28..-18. No jig is built without a board thickness.
        _jigBox = new Box(
            Plane.WorldXY,
            new Interval(0, lx),
            new Interval(0, ly),
            new Interval(-m.PLPZ - m.PCSG, -m.PLPZ));
        _hasJigBox = _jigBox.IsValid;
      }

      var currentPos = Point3d.Origin;

      for (int i = 0; i < _data.ToolPaths.Count; i++)
      {
        var tp = _data.ToolPaths[i];
        var curves = new List<Curve>();
        var rapids = new List<Line>();
        var drills = new List<Point3d>();
        _toolColors.Add(GetToolColor(tp.ToolName));

        // Each tool starts fresh, so no segment links one tool's last point to the next tool's
        // first.
        currentPos = Point3d.Origin;
        bool hasPrev = false;

        foreach (var move in tp.Moves)
        {
          var target = move.Position;

          // A tool's first move only sets the start position; even a first Drill move adds no
          // point.
          if (!hasPrev)
          {
            currentPos = target;
            hasPrev = true;
            continue;
          }

          // A move within 0.001 of the current position adds nothing, a drill there included, but
          // it still updates the position.
          if (currentPos.DistanceTo(target) < 0.001)
          {
            currentPos = target;
            continue;
          }

          switch (move.Type)
          {
            case MoveType.Rapid:
              rapids.Add(new Line(currentPos, target));
              break;

            case MoveType.Linear:
              curves.Add(new LineCurve(currentPos, target));
              break;

            case MoveType.ArcCW:
            case MoveType.ArcCCW:
              // Arcs that BuildArc cannot form are drawn as straight chords.
              var arc = BuildArc(currentPos, target, move.Radius, move.Type == MoveType.ArcCW);
              if (arc != null)
                curves.Add(arc);
              else
                curves.Add(new LineCurve(currentPos, target));
              break;

            case MoveType.Drill:
              drills.Add(target);
              break;
          }

          currentPos = target;
        }

        _toolCurves.Add(curves);
        _toolRapids.Add(rapids);
        _toolDrills.Add(drills);
      }
    }

    /// <summary>
    /// Finds the centre in the XY plane: it moves from the chord midpoint along the chord's left
    /// normal by sqrt(r² - (c/2)²), on the side set by the direction. For example, start (0,0), end
    /// (10,0) and r = 5 give dist 0 and centre (5,0). A clockwise arc then passes through (5,5).
    /// </summary>
    private Curve BuildArc(Point3d start, Point3d end, double radius, bool clockwise)
    {
      if (radius <= 0) return null;

      double chord = start.DistanceTo(end);
      // A chord up to 1% longer than the diameter is still accepted; the Math.Max below then
      // clamps the offset to zero.
      if (chord > 2.0 * radius * 1.01) return null;

      Point3d mid = (start + end) / 2.0;
      Vector3d chordVec = end - start;
      double halfChord = chord / 2.0;
      double dist = Math.Sqrt(Math.Max(0, radius * radius - halfChord * halfChord));

      // The Z of both points is ignored here; for a chord along +X this normal is +Y.
      Vector3d perp = new Vector3d(-chordVec.Y, chordVec.X, 0);
      perp.Unitize();

      Point3d center = clockwise ? mid - perp * dist : mid + perp * dist;

      // The arc runs from start to end through the point of the circle opposite the centre, seen
      // from the chord: the short way round, on the side the direction gives.
      try
      {
        var arc = new Arc(start, clockwise ? center + perp * radius : center - perp * radius, end);
        if (arc.IsValid && arc.Radius > 0)
          return new ArcCurve(arc);
      }
      catch
      {
      }

      // Second try: the point on the circle toward the chord midpoint, which is the top of the
      // shorter arc.
      try
      {
        Vector3d v = mid - center;
        v.Unitize();
        Point3d pOnCircle = center + v * radius;
        var arc = new Arc(start, pOnCircle, end);
        if (arc.IsValid)
          return new ArcCurve(arc);
      }
      catch
      {
      }

      // Null tells BuildGeometry to use a straight line.
      return null;
    }

    private void SetOutputs(IGH_DataAccess DA)
    {
      var curveTree = new DataTree<GH_Curve>();
      var rapidTree = new DataTree<GH_Line>();
      var drillTree = new DataTree<GH_Point>();
      var toolNames = new List<string>();

      int totalCurves = 0;
      int totalArcs = 0;

      for (int i = 0; i < _data.ToolPaths.Count; i++)
      {
        // Branch {i} is the same tool index in every tree and in the ToolNames list, so the
        // outputs line up by branch.
        var path = new GH_Path(i);

        foreach (var c in _toolCurves[i])
        {
          curveTree.Add(new GH_Curve(c), path);
          totalCurves++;
          // Only true arcs count here; chords that replaced failed arcs count as moves, and rapids
          // and drills are not counted.
          if (c is ArcCurve) totalArcs++;
        }

        foreach (var l in _toolRapids[i])
          rapidTree.Add(new GH_Line(l), path);

        foreach (var p in _toolDrills[i])
          drillTree.Add(new GH_Point(p), path);

        toolNames.Add(_data.ToolPaths[i].ToolName);
      }

      var mat = _data.Material;
      string info =
          $"File: {System.IO.Path.GetFileName(_data.SourceFile)}\n" +
          $"Board: {mat.LX:F0} x {mat.LY:F0} x {mat.PLPZ:F1} mm (PUOS={mat.PUOS})\n" +
          $"Jig (PCSG): {mat.PCSG:F1} mm\n" +
          $"LZ (board+jig): {mat.LZ:F1} mm\n" +
          $"Tools: {_data.ToolPaths.Count}\n" +
          $"Moves: {totalCurves} (arcs: {totalArcs})\n" +
          $"Tool list: {string.Join(", ", toolNames)}";

      DA.SetDataTree(0, curveTree);
      DA.SetDataTree(1, rapidTree);
      DA.SetDataTree(2, drillTree);
      DA.SetDataList(3, toolNames);
      DA.SetData(4, _boardRect);
      // When a box is absent its output stays empty, as the JigBox description says for PCSG = 0.
      if (_hasBoardBox)
        DA.SetData(5, new GH_Brep(_boardBox.ToBrep()));
      if (_hasJigBox)
        DA.SetData(6, new GH_Brep(_jigBox.ToBrep()));
      DA.SetData(7, info);
    }

    public override bool IsPreviewCapable => true;

    /// <summary>
    /// The bounds cover the boxes, the outline and the cut curves, so the viewport does not clip
    /// them.
    /// </summary>
    public override BoundingBox ClippingBox
    {
      get
      {
        if (!_hasData) return BoundingBox.Empty;
        var bbox = BoundingBox.Empty;
        if (_hasBoardBox) bbox.Union(_boardBox.BoundingBox);
        if (_hasJigBox) bbox.Union(_jigBox.BoundingBox);
        bbox.Union(_boardRect.BoundingBox);
        foreach (var toolCurves in _toolCurves)
          foreach (var c in toolCurves)
            bbox.Union(c.GetBoundingBox(false));
        return bbox;
      }
    }

    /// <summary>
    /// Both boxes are drawn shaded and partly transparent so the tool paths stay visible through
    /// them. Each Box is turned into a Brep again on every redraw.
    /// </summary>
    public override void DrawViewportMeshes(IGH_PreviewArgs args)
    {
      if (!_hasData) return;

      // Board: light wood tone, slightly translucent so tool path visible through it
      var boardMat = new DisplayMaterial(
          Color.FromArgb(220, 200, 160), 0.55);
      boardMat.Emission = Color.FromArgb(20, 20, 10);

      // Jig: darker orange tone
      var jigMat = new DisplayMaterial(
          Color.FromArgb(200, 100, 60), 0.65);
      jigMat.Emission = Color.FromArgb(20, 10, 5);

      if (_hasBoardBox)
        args.Display.DrawBrepShaded(_boardBox.ToBrep(), boardMat);
      if (_hasJigBox)
        args.Display.DrawBrepShaded(_jigBox.ToBrep(), jigMat);
    }

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
      if (!_hasData) return;

      // Rapids share one faint grey with alpha 60, whatever the tool.
      var rapidColor = Color.FromArgb(60, 128, 128, 128);

      // Draw tool paths
      for (int i = 0; i < _toolCurves.Count; i++)
      {
        // Falls back to black if there are fewer colours than tool curve lists.
        var color = i < _toolColors.Count ? _toolColors[i] : Color.Black;

        foreach (var crv in _toolCurves[i])
          args.Display.DrawCurve(crv, color, 2);

        foreach (var ln in _toolRapids[i])
          args.Display.DrawLine(ln, rapidColor, 1);

        foreach (var pt in _toolDrills[i])
        {
          args.Display.DrawPoint(pt, PointStyle.X, 4, color);
          // Each drill point also gets a circle of radius 6 in a plane parallel to XY.
          args.Display.DrawCircle(
              new Circle(new Plane(pt, Vector3d.ZAxis), 6.0), color, 1);
        }
      }

      // 平面矩形 (上面材料)
      args.Display.DrawPolyline(
          new[]
          {
            _boardRect.Corner(0), _boardRect.Corner(1),
            _boardRect.Corner(2), _boardRect.Corner(3),
            _boardRect.Corner(0),
          },
          Color.DarkGray, 1);

      // 加工対象物 (Board box) の境界線
      if (_hasBoardBox)
      {
        var boardBoxLineColor = Color.FromArgb(140, 110, 60);
        args.Display.DrawBox(_boardBox, boardBoxLineColor);
      }
      // ジグ (Jig box) の境界線
      if (_hasJigBox)
      {
        var jigBoxLineColor = Color.FromArgb(150, 80, 40);
        args.Display.DrawBox(_jigBox, jigBoxLineColor);
      }
    }

    /// <summary>
    /// Keywords are checked in this order and the first match wins; for example "DRILL_SAW" gives
    /// red. Case does not matter, and a null or empty name gives black.
    /// </summary>
    private static Color GetToolColor(string toolName)
    {
      if (string.IsNullOrEmpty(toolName))
        return Color.Black;

      string upper = toolName.ToUpperInvariant();
      if (upper.Contains("DRILL")) return Color.FromArgb(220, 50, 50);
      if (upper.Contains("FRESA")) return Color.FromArgb(230, 140, 20);
      if (upper.Contains("SAW")) return Color.FromArgb(230, 140, 20);
      if (upper.Contains("ROUTER")) return Color.FromArgb(40, 100, 220);
      if (upper.Contains("SURFACE")) return Color.FromArgb(40, 180, 80);

      var palette = new[]
      {
        Color.FromArgb(140, 80, 200),
        Color.FromArgb(200, 80, 160),
        Color.FromArgb(80, 180, 180),
        Color.FromArgb(180, 150, 40),
      };
      // Other names pick one of four colours from the string hash. The choice holds within one
      // process, but runtimes that randomise string hashes may give a different colour on the next
      // run.
      int hash = Math.Abs(toolName.GetHashCode());
      return palette[hash % palette.Length];
    }
  }
}
