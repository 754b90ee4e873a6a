/*
 * Board material with sizes in millimetres along X, Y and Z and an origin number. It can be built
 * from defaults, from explicit values, or as a copy, and Clone goes through the copy constructor.
 */
using System;

namespace cyrolor.DataModels
{
    /// <summary>
    /// Generic board material.
    /// </summary>
    public class MaterialDef : ICloneable
    {
        public double Width { get; set; } = 500.0;     // X
        public double Length { get; set; } = 500.0;    // Y
        public double Thickness { get; set; } = 24.0;  // Z
        public int OriginNumber { get; set; } = 5;

        public MaterialDef() { }

        /// <summary>
        /// originNumber defaults to 5, matching the property default when it is omitted.
        /// </summary>
        public MaterialDef(double width, double length, double thickness, int originNumber = 5)
        {
            Width = width;
            Length = length;
            Thickness = thickness;
            OriginNumber = originNumber;
        }

        public MaterialDef(MaterialDef other)
        {
            Width = other.Width;
            Length = other.Length;
            Thickness = other.Thickness;
            OriginNumber = other.OriginNumber;
        }

        public object Clone() { return new MaterialDef(this); }

        public override string ToString()
        {
            // The defaults print as "Material(500.0x500.0x24.0mm, PUOS=5)".
            return string.Format("Material({0:F1}x{1:F1}x{2:F1}mm, PUOS={3})",
                Width, Length, Thickness, OriginNumber);
        }
    }
}
