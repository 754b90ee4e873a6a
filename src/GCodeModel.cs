namespace cyrolor
{
    using System;

    /// <summary>
    /// Simple POCO representing a robot TCP pose (X, Y, Z, A, B, C) in Rhino-space.
    /// </summary>
    public class GCodeModel : ICloneable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>
        /// A, B and C are rotation values stored as given; no unit or order is enforced here.
        /// </summary>
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public GCodeModel(double x, double y, double z, double a, double b, double c)
        {
            X = x;
            Y = y;
            Z = z;
            A = a;
            B = b;
            C = c;
        }

        /// <summary>
        /// All fields are doubles, so this copy shares no state with the original.
        /// </summary>
        public object Clone()
        {
            return new GCodeModel(X, Y, Z, A, B, C);
        }
    }
}
