using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.ToolDataModels;

namespace cyrolor.Utilities
{
    /// <summary>
    /// Factory class for creating FabOperation instances from Rhino geometry.
    /// Centralizes the conversion between user geometry, tool library entries, and operation data models.
    /// </summary>
    public static class BatchFabOpFactory
    {
        /// <summary>
        /// Find a tool from a library list by its type.
        /// </summary>
        public static ToolDefinition? FindToolByType(List<ToolDefinition> tools, ToolType type)
        {
            return tools.FirstOrDefault(t => t.Physical.Type == type);
        }

        /// <summary>
        /// Find a drill matching a specific diameter within tolerance.
        /// </summary>
        public static ToolDefinition? FindDrillByDiameter(List<ToolDefinition> tools, double diameter, double tolerance = 0.1)
        {
            return tools.FirstOrDefault(t =>
                t.Physical.Type == ToolType.Drill &&
                Math.Abs(t.Physical.Diameter - diameter) < tolerance);
        }

        /// <summary>
        /// Create a SawOp from a cut line.
        /// </summary>
        public static SawOp CreateSawOp(
            Line line,
            Vector3d normal,
            ToolDefinition tool,
            double thickness,
            double overrun,
            int index)
        {
            // Depth per pass from tool or default; B angle from normal
            double depthPerPass = tool.Defaults.StepDown > 0 ? tool.Defaults.StepDown : 14.5;
            double bAngle = CoordinateTransform.NormalToCB(normal).BAngle;

            // Handle vertical normals
            if (Math.Abs(normal.Z + 1) < 1e-6)
            {
                bAngle = 90;
            }

            // Calculate C axis angle from cut direction
            Vector3d direction = line.Direction;
            direction.Unitize();
            double cAngle = Math.Atan2(-direction.Y, direction.X) * 180 / Math.PI + 180;
            if (cAngle >= 360) cAngle -= 360;

            double travelDistance = line.Length + 2 * overrun;

            double qX = line.From.X - direction.X * overrun;
            double qY = line.From.Y - direction.Y * overrun;

            return new SawOp
            {
                OperationId = $"saw_{index}",
                Tool = (ToolDefinition)tool.Clone(),
                CutLine = line,
                CutDirection = direction,
                Overrun = overrun,
                TravelDistance = travelDistance,
                NumPasses = 2,
                CAngle = cAngle,
                BAngle = bAngle,
                DepthPerPass = depthPerPass,
                QX = qX,
                QY = qY,
                QZ = -209.0,
                QAX = qX,
                QAY = qY,
                DDX = travelDistance
            };
        }

        /// <summary>
        /// Create a FiveAxisOp for file generation (does NOT set OutputPath - caller must handle that).
        /// </summary>
        public static FiveAxisOp CreateFiveAxisOp(
            Line topLine,
            Line bottomLine,
            ToolDefinition tool,
            double thickness,
            double overrun,
            int index,
            int divisions = 100,
            int numPasses = 3)
        {
            double feedRate = tool.Defaults.FeedRate > 0 ? tool.Defaults.FeedRate : 6.0;
            double plungeRate = tool.Defaults.PlungeRate > 0 ? tool.Defaults.PlungeRate : 5.0;

            double dist1 = topLine.From.DistanceTo(bottomLine.From) + topLine.To.DistanceTo(bottomLine.To);
            double dist2 = topLine.From.DistanceTo(bottomLine.To) + topLine.To.DistanceTo(bottomLine.From);
            // Example: top 0→100 along X, bottom 100→0. Straight pairing sums to about 200,
            // crosswise to about 0, so the bottom is reversed to 0→100.
            if (dist2 < dist1)
            {
                bottomLine = new Line(bottomLine.To, bottomLine.From);
            }

            List<FiveAxisPass> passes = new List<FiveAxisPass>();
            for (int passIdx = 0; passIdx < numPasses; passIdx++)
            {
                var pass = new FiveAxisPass();
                // Each pass sinks by an equal share of the thickness, and the last pass reaches
                // the full thickness. For thickness 18 and 3 passes the offsets are 6, 12 and 18.
                // A numPasses of zero yields no passes.
                double passOffset = (double)(passIdx + 1) / numPasses * thickness;
                // Where the lines touch, the tool keeps the last direction they gave, straight
                // down before any.
                Vector3d toolAxis = -Vector3d.ZAxis;

                // The loop runs to divisions inclusive, giving divisions + 1 points that include
                // both ends. A divisions of zero would divide by zero and give NaN parameters.
                for (int k = 0; k <= divisions; k++)
                {
                    double t = (double)k / divisions;
                    Point3d pTop = topLine.PointAt(t);
                    Point3d pBottom = bottomLine.PointAt(t);

                    Point3d midPoint = new Point3d(
                        (pTop.X + pBottom.X) / 2.0,
                        (pTop.Y + pBottom.Y) / 2.0,
                        (pTop.Z + pBottom.Z) / 2.0 - passOffset
                    );

                    // The tool axis runs from the top point to the bottom point.
                    Vector3d toolAxisVector = pBottom - pTop;
                    if (toolAxisVector.Unitize()) toolAxis = toolAxisVector;
                    var angles = CoordinateTransform.DirectionToCB(toolAxis);

                    double? velocity = null;
                    // Only the first point carries the plunge rate, and point 3 switches to the
                    // feed rate. All other points leave velocity null, so the rate set earlier
                    // stays in effect.
                    if (k == 0)
                        velocity = plungeRate;
                    else if (k == 3)
                        velocity = feedRate;

                    var pt = new ToolpathPoint(midPoint, angles.CAngle, angles.BAngle, velocity);
                    pass.Points.Add(pt);
                }

                if (pass.Points.Count > 0)
                {
                    // The approach goes down in two steps, 10 and then 5 units above the first
                    // point. It keeps that point's angles, so the head is already tilted before it
                    // descends.
                    var startPt = pass.Points[0];
                    pass.ApproachStart = new ToolpathPoint(
                        new Point3d(startPt.Position.X, startPt.Position.Y, startPt.Position.Z + 10),
                        startPt.CAngle,
                        startPt.BAngle,
                        plungeRate);
                    pass.ApproachMid = new ToolpathPoint(
                        new Point3d(startPt.Position.X, startPt.Position.Y, startPt.Position.Z + 5),
                        startPt.CAngle,
                        startPt.BAngle,
                        null);
                }

                // Rotary-axis unwrap: keep C/B angles continuous across the pass
                // so the machine doesn't spin a full turn at boundary crossings.
                CoordinateTransform.UnwrapToolpathAngles(pass.Points);

                passes.Add(pass);
            }

            // These stay 0/0 when there is no pass or no point. Otherwise the operation starts at
            // the first point of the first pass.
            double startC = 0, startB = 0;
            if (passes.Count > 0 && passes[0].Points.Count > 0)
            {
                startC = passes[0].Points[0].CAngle;
                startB = passes[0].Points[0].BAngle;
            }

            return new FiveAxisOp
            {
                OperationId = $"fiveaxis_{index}",
                Tool = (ToolDefinition)tool.Clone(),
                Passes = passes,
                InitialC = startC,
                InitialB = startB,
                StartPosition = topLine.From
            };
        }

        /// <summary>
        /// Create a FiveAxisOp from boundary curves for face pocketing (curved surfaces).
        /// With divisions = 0 the top curve is sampled by its own structure;
        /// a positive value samples it at that many uniform parameter steps.
        /// </summary>
        public static FiveAxisOp CreateFiveAxisOp(
            Curve topCurve,
            Curve bottomCurve,
            ToolDefinition tool,
            double thickness,
            int index,
            int divisions = 0,
            int numPasses = 3)
        {
            double feedRate = tool.Defaults.FeedRate > 0 ? tool.Defaults.FeedRate : 6.0;
            double plungeRate = tool.Defaults.PlungeRate > 0 ? tool.Defaults.PlungeRate : 5.0;

            // Sample the top curve. The matching bottom point is found via
            // ClosestPoint on the top point, which keeps the two curves correlated
            // by geometric distance rather than raw parameter.
            var topSamples = SampleTopCurve(topCurve, divisions);

            List<FiveAxisPass> passes = new List<FiveAxisPass>();
            for (int passIdx = 0; passIdx < numPasses; passIdx++)
            {
                var pass = new FiveAxisPass();
                double passOffset = (double)(passIdx + 1) / numPasses * thickness;
                Vector3d toolAxis = -Vector3d.ZAxis;

                for (int i = 0; i < topSamples.Count; i++)
                {
                    Point3d pTop = topSamples[i];
                    // A ClosestPoint failure is not checked here. bParam then keeps whatever value
                    // the call leaves, and that value is used as it stands.
                    bottomCurve.ClosestPoint(pTop, out double bParam);
                    Point3d pBottom = bottomCurve.PointAt(bParam);

                    Point3d midPoint = new Point3d(
                        (pTop.X + pBottom.X) / 2.0,
                        (pTop.Y + pBottom.Y) / 2.0,
                        (pTop.Z + pBottom.Z) / 2.0 - passOffset
                    );

                    Vector3d toolAxisVector = pBottom - pTop;
                    if (toolAxisVector.Unitize()) toolAxis = toolAxisVector;
                    var angles = CoordinateTransform.DirectionToCB(toolAxis);

                    double? velocity = null;
                    // The index counts top samples, so the plunge and feed changes follow sample
                    // order and not geometric distance.
                    if (i == 0)
                        velocity = plungeRate;
                    else if (i == 3)
                        velocity = feedRate;

                    var pt = new ToolpathPoint(midPoint, angles.CAngle, angles.BAngle, velocity);
                    pass.Points.Add(pt);
                }

                if (pass.Points.Count > 0)
                {
                    var startPt = pass.Points[0];
                    pass.ApproachStart = new ToolpathPoint(
                        new Point3d(startPt.Position.X, startPt.Position.Y, startPt.Position.Z + 10),
                        startPt.CAngle,
                        startPt.BAngle,
                        plungeRate);
                    pass.ApproachMid = new ToolpathPoint(
                        new Point3d(startPt.Position.X, startPt.Position.Y, startPt.Position.Z + 5),
                        startPt.CAngle,
                        startPt.BAngle,
                        null);
                }

                // As for line pairs, the angles are unwrapped so the head does not spin a full
                // turn where C crosses 0/360.
                CoordinateTransform.UnwrapToolpathAngles(pass.Points);
                passes.Add(pass);
            }

            double startC = 0, startB = 0;
            if (passes.Count > 0 && passes[0].Points.Count > 0)
            {
                startC = passes[0].Points[0].CAngle;
                startB = passes[0].Points[0].BAngle;
            }

            return new FiveAxisOp
            {
                OperationId = $"fiveaxis_{index}",
                Tool = (ToolDefinition)tool.Clone(),
                Passes = passes,
                InitialC = startC,
                InitialB = startB,
                StartPosition = topCurve.PointAtStart
            };
        }

        /// <summary>
        /// Create a dense-sample FiveAxisOp from a brep face for surface pocketing.
        /// Sweeps the surface UV grid (zigzag) at a step-over based on tool diameter,
        /// and tilts the tool along the local surface normal.
        /// </summary>
        public static FiveAxisOp CreateSurfaceFiveAxisOp(
            Brep brep,
            ToolDefinition tool,
            double thickness,
            int index,
            int numPasses = 1)
        {
            double feedRate = tool.Defaults.FeedRate > 0 ? tool.Defaults.FeedRate : 6.0;
            double plungeRate = tool.Defaults.PlungeRate > 0 ? tool.Defaults.PlungeRate : 5.0;
            double stepOverRatio = tool.Defaults.StepOver > 0 ? tool.Defaults.StepOver : 0.5;

            double toolDiameter = tool.Physical.Diameter;
            // For example, a 10 mm tool with a ratio of 0.5 gives a 5 mm step-over between V rows.
            double stepOver = toolDiameter * stepOverRatio;

            // Only the first face is machined. Any further faces of the brep are ignored.
            var face = brep.Faces[0];
            var domainU = face.Domain(0);
            var domainV = face.Domain(1);

            // Compute V divisions such that adjacent rows are ~stepOver apart,
            // estimated from a single midline.
            double midU = (domainU.Min + domainU.Max) / 2.0;
            Point3d pStart = face.PointAt(midU, domainV.Min);
            Point3d pEnd = face.PointAt(midU, domainV.Max);
            double lengthV = pStart.DistanceTo(pEnd);

            // Example: lengthV 52 with stepOver 5 gives ceil(10.4) = 11 divisions, which is 12
            // rows. The floor of 2 keeps at least 3 rows.
            int divisionsV = Math.Max(2, (int)Math.Ceiling(lengthV / stepOver));

            double midV = (domainV.Min + domainV.Max) / 2.0;
            Point3d pStartU = face.PointAt(domainU.Min, midV);
            Point3d pEndU = face.PointAt(domainU.Max, midV);
            double lengthU = pStartU.DistanceTo(pEndU);

            // Heavier sampling along U: 0.5 * stepOver spacing.
            // Floor at 20 to keep small concavities visible.
            int divisionsU = Math.Max(20, (int)Math.Ceiling(lengthU / (stepOver * 0.5)));

            List<FiveAxisPass> passes = new List<FiveAxisPass>();
            for (int passIdx = 0; passIdx < numPasses; passIdx++)
            {
                var pass = new FiveAxisPass();

                // Serpentine V-major / U-minor sweep
                for (int j = 0; j <= divisionsV; j++)
                {
                    double v = domainV.Min + (domainV.Max - domainV.Min) * j / divisionsV;
                    // Odd rows run U backwards so that each row starts where the previous one
                    // ended, with no jump back across the face.
                    bool reverseU = (j % 2 == 1);

                    for (int i = 0; i <= divisionsU; i++)
                    {
                        // iSeq walks the U index in reverse on odd rows while i still counts the
                        // points added to the row.
                        int iSeq = reverseU ? (divisionsU - i) : i;
                        double u = domainU.Min + (domainU.Max - domainU.Min) * iSeq / divisionsU;

                        Point3d pos = face.PointAt(u, v);
                        Vector3d normal = face.NormalAt(u, v);
                        var angles = CoordinateTransform.NormalToCB(normal);

                        double? velocity = null;
                        // The velocity is keyed on the running point count, so only the very first
                        // point of the whole pass plunges. Later rows do not re-plunge.
                        if (pass.Points.Count == 0)
                            velocity = plungeRate;
                        else if (pass.Points.Count == 3)
                            velocity = feedRate;

                        var pt = new ToolpathPoint(pos, angles.CAngle, angles.BAngle, velocity);
                        pass.Points.Add(pt);
                    }
                }

                // Unwrap before approach markers — ApproachMid/Start reference the first
                // unwrapped point and must share its continuous C frame.
                CoordinateTransform.UnwrapToolpathAngles(pass.Points);

                if (pass.Points.Count > 0)
                {
                    var startPt = pass.Points[0];
                    pass.ApproachStart = new ToolpathPoint(
                        new Point3d(startPt.Position.X, startPt.Position.Y, startPt.Position.Z + 10),
                        startPt.CAngle,
                        startPt.BAngle,
                        plungeRate);
                    pass.ApproachMid = new ToolpathPoint(
                        new Point3d(startPt.Position.X, startPt.Position.Y, startPt.Position.Z + 5),
                        startPt.CAngle,
                        startPt.BAngle,
                        null);
                }

                passes.Add(pass);
            }

            double startC = 0, startB = 0;
            if (passes.Count > 0 && passes[0].Points.Count > 0)
            {
                startC = passes[0].Points[0].CAngle;
                startB = passes[0].Points[0].BAngle;
            }

            // StartPosition is the center of the brep's bounding box. It is not a point on the
            // toolpath.
            var bb = brep.GetBoundingBox(true);
            Point3d startPos = new Point3d(
                (bb.Min.X + bb.Max.X) / 2,
                (bb.Min.Y + bb.Max.Y) / 2,
                (bb.Min.Z + bb.Max.Z) / 2);

            return new FiveAxisOp
            {
                OperationId = $"surface5ax_{index}",
                Tool = (ToolDefinition)tool.Clone(),
                Passes = passes,
                InitialC = startC,
                InitialB = startB,
                StartPosition = startPos
            };
        }

        /// <summary>
        /// Create a DrillOp from a circle.
        /// </summary>
        public static DrillOp CreateDrillOp(
            Point3d position,
            Vector3d normal,
            ToolDefinition tool,
            double depth,
            int index)
        {
            // Calculate Z start position
            double drillStartZ = -(depth / 2.0 + 3.08);

            // Get enter stepdown from tool or use default
            double enterStepDown = tool.Defaults.StepDown > 0 ? tool.Defaults.StepDown : 6.5;

            // Calculate 5-axis angles
            var (cAngle, bAngle) = CoordinateTransform.NormalToCB(normal);

            return new DrillOp
            {
                OperationId = $"drill_{index}",
                Tool = (ToolDefinition)tool.Clone(),
                Position = position,
                Depth = depth,
                CAngle = cAngle,
                BAngle = bAngle,
                StartZ = drillStartZ,
                PeckCycle = new PeckCycle(enterStepDown, RetractMode.FullRetract)
            };
        }

        /// <summary>
        /// Create a SurfaceOp for pocket milling from a brep face.
        /// Analyzes tool axis tilt and builds spiral passes with Z depth modulation.
        /// </summary>
        public static SurfaceOp CreateSurfaceOp(
            Brep brep,
            ToolDefinition tool,
            double thickness,
            int index)
        {
            // Get step-over ratio from tool (default 0.5 = 50%)
            double stepOverRatio = tool.Defaults.StepOver > 0 ? tool.Defaults.StepOver : 0.5;

            // Calculate actual step-over distance
            double stepOver = tool.Physical.Diameter * stepOverRatio;
            // Without one the passes below would never grow.
            if (stepOver <= 0) throw new ArgumentException($"Tool {tool.ToolId} has no diameter to step over");

            // Tool radius
            double toolRadius = tool.Physical.Diameter / 2.0;

            var face = brep.Faces[0];

            // Sample the surface normal at the point closest to the face's bounding box center
            face.ClosestPoint(face.GetBoundingBox(true).Center, out double sampleU, out double sampleV);
            Vector3d sampleNormal = face.NormalAt(sampleU, sampleV);
            var (cAngle, bAngle) = CoordinateTransform.NormalToCB(sampleNormal);

            // Tilt factor for depth modulation: tan(B)
            double tanB = Math.Tan(bAngle * Math.PI / 180.0);

            // Z modulation for a Y offset from center: Z_extra = -y * tan(B).
            double ZiY(double yi)
            {
                // Below 0.01 degrees the tilt is treated as flat and no Z compensation is added.
                if (Math.Abs(bAngle) <= 0.01) return 0.0;
                return -yi * tanB;
            }

            // Get bounding box for center calculation
            var bb = brep.GetBoundingBox(true);
            Point3d centerPoint = new Point3d(
                (bb.Min.X + bb.Max.X) / 2,
                (bb.Min.Y + bb.Max.Y) / 2,
                (bb.Min.Z + bb.Max.Z) / 2);

            // Get the boundary curve
            Curve? boundaryCurve = face.OuterLoop?.To3dCurve();

            // Get the face plane for offset calculations
            Plane facePlane;
            // A face that is not planar gets a plane through the box center, normal to the sampled
            // normal. Offsets are then computed in that plane.
            if (!face.TryGetPlane(out facePlane))
            {
                facePlane = new Plane(centerPoint, sampleNormal);
            }

            // The null-forgiving operator is used here, but IsRectangularBoundary itself returns
            // false for a null curve, so control falls to the square-grid branch.
            bool isRectangular = IsRectangularBoundary(boundaryCurve!, 0.5);

            List<SpiralPass> spiralPasses = new List<SpiralPass>();

            // The spiral segments are relative moves. Each square pass starts at its mid edge,
            // goes around four corners and returns to the same mid edge.
            if (isRectangular)
            {
                // Rectangular layout: simple nested concentric squares.
                double maxDim = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
                // The half side starts at half a step-over and grows by a full step-over each
                // loop. It stops above 0.6 of the larger box side, so the outer square overlaps
                // the boundary.
                double halfSide = stepOver / 2.0;
                while (halfSide <= maxDim * 0.6)
                {
                    var pass = new SpiralPass(halfSide);
                    double mid = halfSide / 2.0;
                    pass.Segments.Add(new SpiralSegment(0, mid, ZiY(mid)));
                    // The factor 1e-3 keeps each corner move slightly off a pure axis move, so no
                    // segment component is exactly zero.
                    pass.Segments.Add(new SpiralSegment(halfSide, halfSide * 1e-3, ZiY(halfSide * 1e-3)));
                    pass.Segments.Add(new SpiralSegment(halfSide * 1e-3, -halfSide, ZiY(-halfSide)));
                    pass.Segments.Add(new SpiralSegment(-halfSide, -halfSide * 1e-3, ZiY(-halfSide * 1e-3)));
                    pass.Segments.Add(new SpiralSegment(-halfSide * 1e-3, mid, ZiY(mid)));
                    spiralPasses.Add(pass);
                    halfSide += stepOver;
                }
            }
            else if (boundaryCurve != null && boundaryCurve.IsClosed)
            {
                // General pocket: offset the user's boundary inward by tool radius
                // to find the cutter center path, then repeatedly offset by stepOver
                // toward the center until the curve collapses.
                spiralPasses = GenerateOffsetSpirals(
                    boundaryCurve, facePlane, toolRadius, stepOver, bAngle, tanB);
            }
            else
            {
                // Degenerate boundary: fall back to square grid.
                double maxDim = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
                double halfSide = stepOver / 2.0;
                while (halfSide <= maxDim * 0.6)
                {
                    var pass = new SpiralPass(halfSide);
                    double mid = halfSide / 2.0;
                    pass.Segments.Add(new SpiralSegment(0, mid, 0));
                    pass.Segments.Add(new SpiralSegment(halfSide, halfSide * 1e-3, 0));
                    pass.Segments.Add(new SpiralSegment(halfSide * 1e-3, -halfSide, 0));
                    pass.Segments.Add(new SpiralSegment(-halfSide, -halfSide * 1e-3, 0));
                    pass.Segments.Add(new SpiralSegment(-halfSide * 1e-3, mid, 0));
                    spiralPasses.Add(pass);
                    halfSide += stepOver;
                }
            }

            // Calculate operation depth from the bounding box minimum point in Z
            double minZ = bb.Min.Z;
            // The depth is the thickness minus the lowest Z of the brep. Example: thickness 18 and
            // min Z 4 give 14.
            double operationDepth = thickness - minZ;

            if (operationDepth <= 0)
            {
                // When the brep reaches the thickness or goes beyond it, the depth falls back to
                // thickness + 2.
                operationDepth = thickness + 2; // Fallback minimum depth
            }

            return new SurfaceOp
            {
                OperationId = $"surface_{index}",
                Tool = (ToolDefinition)tool.Clone(),
                SourceSurface = brep,
                Boundary = boundaryCurve,
                PocketStrategy = PocketStrategy.Spiral,
                Spirals = spiralPasses,
                StepOver = stepOver,
                Depth = operationDepth,
                CAngle = cAngle,
                BAngle = bAngle,
                StartPosition = centerPoint
            };
        }

        /// <summary>
        /// Determine if a boundary curve is a rectangular quad (4 edges). Short edges
        /// (below `tolerance`) inside the loop are ignored. Used to choose between the
        /// squared-spiral fill and the offset-spiral path, which handles arbitrary
        /// pocket outlines.
        /// </summary>
        private static bool IsRectangularBoundary(Curve boundary, double tolerance)
        {
            if (boundary == null || !boundary.IsClosed) return false;
            Curve[] segments;
            if (boundary is PolyCurve polyBoundary)
            {
                // Flattening nested polycurves first makes every entry a leaf segment. Otherwise
                // one nested child could count as a single edge.
                polyBoundary.RemoveNesting();
                segments = new Curve[polyBoundary.SegmentCount];
                for (int i = 0; i < polyBoundary.SegmentCount; i++)
                {
                    segments[i] = polyBoundary.SegmentCurve(i);
                }
            }
            else
            {
                // A curve that is not a PolyCurve counts as one segment and so can never reach 4
                // edges.
                segments = new Curve[] { boundary };
            }
            int significantSegments = 0;
            foreach (var seg in segments)
            {
                // Edges shorter than the tolerance are skipped, but any curved edge longer than
                // that rejects the boundary at once.
                if (seg.GetLength() < tolerance) continue;
                if (!seg.IsLinear(tolerance)) return false;
                significantSegments++;
            }
            return significantSegments == 4;
        }

        /// <summary>
        /// Generate concentric spiral passes for an arbitrary closed pocket boundary.
        /// Outer-most pass inset = toolRadius (so the cutter just touches the wall);
        /// subsequent passes are inset by stepOver, walking inward until the offset
        /// curve is empty or too small. Sampling per pass = max(20, length / (stepOver/2)).
        /// </summary>
        private static List<SpiralPass> GenerateOffsetSpirals(
            Curve boundary,
            Plane facePlane,
            double toolRadius,
            double stepOver,
            double bAngle,
            double tanB)
        {
            var curves = new List<Curve>();

            // Outer cutter-center path: tool just touches the wall.
            Curve first = CurveUtility.OffsetCurveInward(boundary, facePlane, toolRadius);
            // If the first inset fails, for example because the pocket is narrower than the tool,
            // the result is an empty pass list.
            if (first == null) return new List<SpiralPass>();
            curves.Add(first);

            // Subsequent concentric paths, stepping inward.
            Curve current = first;
            // The cap bounds the loop in case the offsets never collapse.
            const int hardIterCap = 100;
            for (int iter = 0; iter < hardIterCap; iter++)
            {
                Curve next = CurveUtility.OffsetCurveInward(current, facePlane, stepOver);
                if (next == null) break;
                var amp = AreaMassProperties.Compute(next);
                // Inward stepping stops once the area drops below 0.1·stepOver². For example, with
                // stepOver 5 that is an area of 2.5.
                if (amp == null || Math.Abs(amp.Area) < stepOver * stepOver * 0.1) break;
                curves.Add(next);
                current = next;
            }

            // Curves were added outer-first; reverse so the innermost comes first.
            curves.Reverse();

            var passes = new List<SpiralPass>();
            bool needComp = Math.Abs(bAngle) > 0.01;

            foreach (var curve in curves)
            {
                var pass = new SpiralPass();
                pass.IsRectangular = false;
                // Cache arc-fitted boundary on the pass.
                pass.ArcSegments = ArcFitting.FitCurve(curve, 0.01);
                var boundaryAmp = AreaMassProperties.Compute(curve);
                // SideLength holds the square root of the enclosed area, an equivalent square
                // side, and is 0 when the area cannot be computed.
                pass.SideLength = boundaryAmp != null ? Math.Sqrt(Math.Abs(boundaryAmp.Area)) : 0;

                // Per-pass sample count proportional to curve length
                int sampleCount = Math.Max(20, (int)(curve.GetLength() / (stepOver * 0.5)));
                // Resetting the domain to 0..1 lets i/sampleCount serve directly as the parameter.
                // This changes the curve object itself.
                curve.Domain = new Interval(0, 1);
                Point3d prev = curve.PointAtStart;
                for (int i = 1; i <= sampleCount; i++)
                {
                    double t = (double)i / sampleCount;
                    Point3d curr = curve.PointAt(t);
                    double dxi = curr.X - prev.X;
                    double dyi = curr.Y - prev.Y;
                    // The Z term compensates for tilt per segment using only the Y step, and has
                    // the same form as ZiY.
                    double z = needComp ? -dyi * tanB : 0.0;
                    // Zero-length steps are dropped so that no empty segments are emitted.
                    if (Math.Abs(dxi) > 1e-6 || Math.Abs(dyi) > 1e-6)
                    {
                        pass.Segments.Add(new SpiralSegment(dxi, dyi, z));
                    }
                    prev = curr;
                }
                passes.Add(pass);
            }

            return passes;
        }

        /// <summary>
        /// Create an operation from a closed circle: a drill of matching diameter if available, otherwise an endmill route.
        /// </summary>
        public static FabOperation? CreateCircleDrillOrRouteOp(
            Circle topCircle,
            Circle? bottomCircle,
            List<ToolDefinition> tools,
            double thickness,
            int index,
            double jigThickness = 0,
            double boardTopZ = 0,
            double overcut = 2)
        {
            double diameter = topCircle.Radius * 2.0;
            double depth;
            Vector3d normal;
            if (bottomCircle.HasValue)
            {
                // The axis between the two circle centers gives both the depth and the drill
                // direction. Circles that coincide give a depth of 0 and a zero normal.
                Vector3d axis = bottomCircle.Value.Center - topCircle.Center;
                depth = axis.Length;
                normal = axis;
                normal.Unitize();
            }
            else
            {
                // Without a bottom circle the hole goes 2 units past the thickness and points
                // straight down.
                depth = thickness + 2.0;
                normal = new Vector3d(0, 0, -1);
            }

            // A drill is chosen only when its diameter is within 0.1 of the hole diameter.
            // Otherwise the hole is routed with the first endmill, and the result is null if no
            // endmill exists.
            ToolDefinition? drillTool = FindDrillByDiameter(tools, diameter);
            if (drillTool != null)
            {
                return CreateDrillOp(topCircle.Center, normal, drillTool, depth, index);
            }

            ToolDefinition? endmill = FindToolByType(tools, ToolType.Endmill);
            if (endmill != null)
            {
                return CreateRouteOp(topCircle.ToNurbsCurve(), endmill, thickness, index, jigThickness, boardTopZ, overcut);
            }

            return null;
        }

        /// <summary>
        /// Sampling of the top face curve. Polyline curves contribute their stored
        /// vertices; other curves contribute segment endpoints for linear segments and
        /// length-based samples for curved ones. If fewer than 10 points result, a fixed
        /// 10-bin parameter sample is used. `forceDivisions` > 0 uses
        /// parameter-uniform sampling instead.
        /// </summary>
        private static List<Point3d> SampleTopCurve(Curve topCurve, int forceDivisions)
        {
            var points = new List<Point3d>();

            // Parameter-uniform sampling when caller forced a division count
            if (forceDivisions > 0)
            {
                // Forced sampling resets the caller's curve domain to 0..1 and returns
                // forceDivisions + 1 points without clamping.
                topCurve.Domain = new Interval(0, 1);
                for (int i = 0; i <= forceDivisions; i++)
                {
                    points.Add(topCurve.PointAt((double)i / forceDivisions));
                }
                return points;
            }

            // Exact-vertex path for polyline curves. PolylineCurve.Point(i) returns
            // the stored polyline vertices verbatim — no resampling, no chord error.
            if (topCurve is PolylineCurve polyCurve)
            {
                int n = polyCurve.PointCount;
                for (int i = 0; i < n; i++)
                {
                    points.Add(polyCurve.Point(i));
                }
                return ClampSampleCount(points, 2000);
            }

            // Walk the curve for non-polyline boundaries. Curved segments get a
            // number of bins proportional to their length. Linear segments contribute
            // just their endpoints — no tessellation.
            var segments = new List<Curve>();
            if (topCurve is PolyCurve rootPoly)
            {
                // This flattens the caller's PolyCurve in place.
                rootPoly.RemoveNesting();
                for (int i = 0; i < rootPoly.SegmentCount; i++)
                {
                    segments.Add(rootPoly.SegmentCurve(i));
                }
            }
            else
            {
                segments.Add(topCurve);
            }

            // The curve start is added once, and each segment then adds only its end, so shared
            // vertices are not doubled.
            points.Add(topCurve.PointAtStart);
            foreach (var seg in segments)
            {
                if (seg == null) continue;
                if (seg.IsLinear(0.01))
                {
                    // Linear edge: just the endpoint (the start is shared with previous).
                    points.Add(seg.PointAtEnd);
                    continue;
                }
                double len = seg.GetLength();
                // One bin per unit of length, at least 2 per segment.
                int bins = Math.Max(2, (int)Math.Ceiling(len / 1.0));
                seg.Domain = new Interval(0, 1);
                for (int i = 1; i <= bins; i++)
                {
                    points.Add(seg.PointAt((double)i / bins));
                }
            }
            // Too few points: fall back to a 10-bin parameter sample.
            if (points.Count < 10)
            {
                points.Clear();
                topCurve.Domain = new Interval(0, 1);
                const int fallbackDivisions = 10;
                for (int i = 0; i <= fallbackDivisions; i++)
                {
                    points.Add(topCurve.PointAt((double)i / fallbackDivisions));
                }
                return points;
            }

            return ClampSampleCount(points, 2000);
        }

        private static List<Point3d> ClampSampleCount(List<Point3d> pts, int maxSamples)
        {
            if (pts.Count <= maxSamples) return pts;
            var clamped = new List<Point3d>(maxSamples);
            for (int i = 0; i < maxSamples; i++)
            {
                // The indices spread evenly and include the first and last points. For example,
                // 4000 points clamped to 2000 map i to round(i·3999/1999).
                int idx = (int)Math.Round((double)i * (pts.Count - 1) / (maxSamples - 1));
                if (idx < 0) idx = 0;
                if (idx >= pts.Count) idx = pts.Count - 1;
                clamped.Add(pts[idx]);
            }
            return clamped;
        }

        /// <summary>
        /// Create a RouteOp from a curve with depth passes.
        /// </summary>
        public static RouteOp CreateRouteOp(
            Curve curve,
            ToolDefinition tool,
            double thickness,
            int index,
            double jigThickness = 0,
            double boardTopZ = 0,
            double overcut = 2)
        {
            // Fit arcs
            var arcSegments = ArcFitting.FitCurve(curve, 0.01);

            double stepDown = tool.Defaults.StepDown > 0 ? tool.Defaults.StepDown : 6.5;
            var depthPasses = DepthFromCurveZ.Compute(
                curve, thickness, jigThickness, stepDown, boardTopZ, overcut);

            // Calculate approach/retract
            Vector3d tangentStart = curve.TangentAtStart;
            tangentStart.Unitize();
            Vector3d tangentEnd = curve.TangentAtEnd;
            tangentEnd.Unitize();

            // Lead-in and lead-out run along the end tangents for half the tool diameter plus 1. A
            // 6 mm tool gives 4 units.
            double overshootAmount = tool.Physical.Diameter * 0.5 + 1.0;
            var approach = new ApproachMove(-tangentStart.X * overshootAmount, -tangentStart.Y * overshootAmount);
            var retract = new RetractMove(tangentEnd.X * overshootAmount, tangentEnd.Y * overshootAmount);

            // Calculate start Z position
            double startZ = -(thickness / 2.0 + 3.23);

            return new RouteOp
            {
                OperationId = $"route_{index}",
                Tool = (ToolDefinition)tool.Clone(),
                SourceCurve = curve,
                ArcSegments = arcSegments,
                DepthPasses = depthPasses,
                ToolCompensation = ToolCompensation.None,
                Approach = approach,
                Retract = retract,
                StartZ = startZ
            };
        }
    }
}
