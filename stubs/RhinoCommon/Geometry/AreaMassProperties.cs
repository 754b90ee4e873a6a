// Stand-in for RhinoCommon's Rhino.Geometry.AreaMassProperties: area and centroid of planar closed
// curves, of planar faces (holes taken out) and of extruded strips; null where that does not apply.
using System;
using System.Linq;

namespace Rhino.Geometry
{
    public class AreaMassProperties
    {
        private AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }

        public double Area { get; }
        public Point3d Centroid { get; }

        /// <summary>The region a closed planar curve encloses.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane)) return null;
            var (area, sx, sy) = Planar.Moments(closedPlanarCurve.Pieces, plane);
            return area == 0 ? null : new AreaMassProperties(Math.Abs(area), plane.PointAt(sx / area, sy / area));
        }

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null || brep.Faces.Count == 0) return null;
            var parts = brep.Faces.Select(f => Compute((Surface)f)).ToList();
            if (parts.Any(p => p == null)) return null;
            double total = parts.Sum(p => p.Area);
            var weighted = parts.Aggregate(new Vector3d(), (sum, p) => sum + (Vector3d)p.Centroid * p.Area);
            return total == 0 ? null : new AreaMassProperties(total, (Point3d)(weighted / total));
        }

        /// <summary>A face (holes taken out), a plane's extent or an extruded strip.</summary>
        public static AreaMassProperties Compute(Surface surface)
        {
            if (surface is BrepFace face)
            {
                if (!face.TryGetPlane(out Plane plane))
                    return face.UnderlyingSurface() is Extrusion strip ? new AreaMassProperties(strip.Area, strip.Centroid()) : null;
                double area = 0, sx = 0, sy = 0;
                foreach (var loop in face.m_loops)
                {
                    var m = Planar.Moments(loop.m_trims.SelectMany(t => t.Curve().Pieces), plane);
                    area += m.Area; sx += m.Sx; sy += m.Sy;
                }
                return area == 0 ? null : new AreaMassProperties(Math.Abs(area), plane.PointAt(sx / area, sy / area));
            }
            if (surface is Extrusion ex) return new AreaMassProperties(ex.Area, ex.Centroid());
            if (surface.TryGetPlane(out Plane p))
            {
                var u = surface.Domain(0);
                var v = surface.Domain(1);
                return new AreaMassProperties(Math.Abs(u.Length * v.Length), p.PointAt(u.Mid, v.Mid));
            }
            // Other surfaces give null here, where RhinoCommon computes their area and centroid.
            // Through the Brep overload, one such face makes the whole result null.
            return null;
        }
    }
}
