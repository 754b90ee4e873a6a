using Rhino.Geometry;
using System;
using System.Collections.Generic;
using cyrolor.ToolDataModels;

namespace cyrolor.Utilities
{
    /// <summary>
    /// Hole-related geometry utilities: tool matching, axis computation.
    /// </summary>
    public static class HoleUtility
    {
        /// <summary>
        /// Find a drill tool from the collection whose diameter matches the hole circle.
        /// Returns the first matching tool, or null if none found.
        /// </summary>
        public static ToolDefinition FindMatchingDrill(
            Curve startCurve, List<ToolDefinition> drillTools, out Point3d circleCenter)
        {
            circleCenter = Point3d.Unset;

            // The circle test uses the active document's absolute tolerance, so an open Rhino
            // document is needed, and a curve that is not a circle yields null with the center
            // left Unset.
            if (!startCurve.TryGetCircle(out Circle circle,
                Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance))
                return null;

            circleCenter = circle.Center;
            double circleDiameter = circle.Diameter;

            foreach (var drill in drillTools)
            {
                // Diameters match within 0.01 model units, and the first tool in list order wins
                // when several are that close.
                if (Math.Abs(drill.Physical.Diameter - circleDiameter) < 0.01)
                    return drill;
            }

            return null;
        }

        /// <summary>
        /// Compute hole axis direction and depth from start/end curves or face normal.
        /// </summary>
        public static bool ComputeHoleAxis(
            Curve startCurve,
            Curve endCurve,
            double thickness,
            double marginHeight,
            out Vector3d holeAxis,
            out double depth)
        {
            holeAxis = Vector3d.Unset;
            depth = 0;

            if (startCurve == null)
                return false;

            // With an end curve, the axis runs from the start centroid to the end centroid; for
            // example, centroids 20 apart with margin 3 give depth 23.
            if (endCurve != null)
            {
                var startProps = AreaMassProperties.Compute(startCurve);
                var endProps = AreaMassProperties.Compute(endCurve);

                // AreaMassProperties needs closed planar curves; if either result is null, the
                // method fails.
                if (startProps == null || endProps == null)
                    return false;

                holeAxis = endProps.Centroid - startProps.Centroid;
                depth = holeAxis.Length + marginHeight;
                holeAxis.Unitize();
            }
            else
            {
                // Without an end curve, depth is thickness plus 2 plus margin; for example,
                // thickness 18 and margin 3 give 23.
                depth = thickness + 2 + marginHeight;

                // A non-planar start curve falls back to straight down (-Z); a planar one takes
                // the plane normal, whose sign follows the curve orientation.
                if (startCurve.TryGetPlane(out Plane plane))
                    holeAxis = plane.Normal;
                else
                    holeAxis = new Vector3d(0, 0, -1);
            }

            return true;
        }
    }
}
