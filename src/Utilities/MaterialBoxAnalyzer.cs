using Rhino.Geometry;
using cyrolor.DataModels;

namespace cyrolor.Utilities
{
    /// <summary>
    /// Analyzes a Brep material box and creates a MaterialDef with computed length, width, thickness.
    /// </summary>
    public static class MaterialBoxAnalyzer
    {
        /// <summary>
        /// Converts a Brep material box to a MaterialDef.
        /// </summary>
        /// <param name="materialBox">The material box Brep.</param>
        /// <param name="origin">Origin corner code.</param>
        /// <returns>A MaterialDef with computed dimensions.</returns>
        public static MaterialDef Analyze(Brep materialBox, int origin = 5)
        {
            if (materialBox == null)
                throw new System.ArgumentNullException(nameof(materialBox));

            BoundingBox bbox = materialBox.GetBoundingBox(true);
            double dx = bbox.Max.X - bbox.Min.X;
            double dy = bbox.Max.Y - bbox.Min.Y;
            double dz = bbox.Max.Z - bbox.Min.Z;

            double length, width, thickness;
            // The smallest extent becomes the thickness; on ties the earlier branch wins, so a
            // cube keeps dz as the thickness.
            if (dz <= dx && dz <= dy)
            {
                length = dx;
                width = dy;
                thickness = dz;
            }
            else if (dy <= dx && dy <= dz)
            {
                length = dx;
                width = dz;
                thickness = dy;
            }
            else
            {
                // Here dx is smallest, so Y becomes the length even when dz is larger.
                length = dy;
                width = dz;
                thickness = dx;
            }

            return new MaterialDef(length, width, thickness, origin);
        }
    }
}
