/*
 * Moves fabrication operations by a fixed vector, changing the operation objects in place. Each
 * operation type stores its location differently, so the switch shifts whichever curves, breps,
 * points and coordinates that type holds. Unlisted types and a zero vector leave operations
 * untouched. The list overload applies the single-operation version to each item.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using cyrolor.DataModels;

namespace cyrolor.Utilities
{
    public static class FabOperationTranslator
    {
        public static void Translate(FabOperation op, Vector3d offset)
        {
            if (op == null) return;
            if (offset.IsZero) return;

            Transform xform = Transform.Translation(offset);

            switch (op)
            {
                case RouteOp route:
                    if (route.SourceCurve != null)
                    {
                        // The geometry is duplicated before it is moved, so any other holder of
                        // the original curve or brep keeps it unmoved; only this operation gets
                        // the new object.
                        route.SourceCurve = route.SourceCurve.DuplicateCurve();
                        route.SourceCurve.Translate(offset);
                    }
                    break;
                case SawOp saw:
                    // Line is a value type, so a copy is transformed and written back;
                    // transforming the property directly would change only a temporary.
                    var c = saw.CutLine;
                    c.Transform(xform);
                    saw.CutLine = c;
                    saw.QX += offset.X;
                    saw.QY += offset.Y;
                    saw.QZ += offset.Z;
                    saw.QAX += offset.X;
                    saw.QAY += offset.Y;
                    break;
                case DrillOp drill:
                    drill.Position = drill.Position + offset;
                    break;
                case SurfaceOp surface:
                    if (surface.SourceSurface != null)
                    {
                        surface.SourceSurface = surface.SourceSurface.DuplicateBrep();
                        surface.SourceSurface.Translate(offset);
                    }
                    if (surface.Boundary != null)
                    {
                        surface.Boundary = surface.Boundary.DuplicateCurve();
                        surface.Boundary.Translate(offset);
                    }
                    surface.StartPosition = surface.StartPosition + offset;
                    break;
                case FiveAxisOp fiveAxis:
                    fiveAxis.StartPosition = fiveAxis.StartPosition + offset;
                    // Points are shifted through their Position setters, so the existing pass and
                    // point objects are mutated rather than replaced.
                    foreach (var pass in fiveAxis.Passes)
                    {
                        if (pass.ApproachStart != null)
                            pass.ApproachStart.Position = pass.ApproachStart.Position + offset;
                        if (pass.ApproachMid != null)
                            pass.ApproachMid.Position = pass.ApproachMid.Position + offset;
                        for (int i = 0; i < pass.Points.Count; i++)
                            pass.Points[i].Position = pass.Points[i].Position + offset;
                    }
                    break;
            }
        }

        public static void Translate(IEnumerable<FabOperation> ops, Vector3d offset)
        {
            if (ops == null) return;
            if (offset.IsZero) return;
            foreach (var op in ops)
                Translate(op, offset);
        }
    }
}
