// Stand-in for Grasshopper's built-in goo of plain values and geometry, with the conversions
// Grasshopper applies when a value reaches a parameter of that type.
using System;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool IsValid => Rhino.RhinoMath.IsValidDouble(m_value);
        public override string TypeName => "Number";
        public override string TypeDescription => "A double precision floating point number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case double d: m_value = d; return true;
                case int i: m_value = i; return true;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out m_value);
                case IGH_Goo g when g.ScriptVariable() is int gi: m_value = gi; return true;
                // Booleans, and any goo that does not hold an integer, give false here.
                // Grasshopper's GH_Number also converts booleans (True to 1) and number, text and
                // boolean goo.
                default: return false;
            }
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) == typeof(int)) { target = (Q)(object)(int)Math.Round(m_value); return true; }
            return base.CastTo(ref target);
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Integer";
        public override string TypeDescription => "A 32-bit signed integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case int i: m_value = i; return true;
                case double d: m_value = (int)Math.Round(d); return true;
                case string s: return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out m_value);
                case IGH_Goo g when g.ScriptVariable() is double gd: m_value = (int)Math.Round(gd); return true;
                // Booleans, and any goo that does not hold a double, give false here.
                // Grasshopper's GH_Integer also converts booleans (True to 1) and integer or text
                // goo.
                default: return false;
            }
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) == typeof(double)) { target = (Q)(object)(double)m_value; return true; }
            return base.CastTo(ref target);
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override string TypeDescription => "A boolean value";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override string ToString() => m_value ? "True" : "False";

        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case bool b: m_value = b; return true;
                case int i: m_value = i != 0; return true;
                case string s: return bool.TryParse(s, out m_value);
                // Numbers and any goo give false here. Grasshopper's GH_Boolean also converts
                // numbers, zero to False and any other value to True.
                default: return false;
            }
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => "Text";
        public override string TypeDescription => "A text string";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
        public override string ToString() => m_value ?? "<null>";

        /// <summary>Text takes numbers and other plain values by their invariant text.</summary>
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo goo) source = goo.ScriptVariable();
            if (source is string s) { m_value = s; return true; }
            if (source is IConvertible c) { m_value = c.ToString(CultureInfo.InvariantCulture); return true; }
            return false;
        }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override string TypeDescription => "A 3D point";
        public override IGH_Goo Duplicate() => new GH_Point(m_value);
        public override string ToString() => $"{{{m_value}}}";
        public override bool CastFrom(object source)
        {
            if (source is Point3d p) { m_value = p; return true; }
            // Only a bare Point3d is taken here. Grasshopper's GH_Point also takes point goo,
            // vectors and coordinate text such as 1,2,3.
            return false;
        }
    }

    public class GH_Vector : GH_GeometricGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Vector";
        public override string TypeDescription => "A 3D vector";
        public override IGH_Goo Duplicate() => new GH_Vector(m_value);
        public override string ToString() => $"{{{m_value}}}";
        public override bool CastFrom(object source)
        {
            if (source is Vector3d v) { m_value = v; return true; }
            // Only a bare Vector3d is taken here. Grasshopper's GH_Vector also takes vector goo
            // and points.
            return false;
        }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Plane";
        public override string TypeDescription => "A 3D plane";
        public override IGH_Goo Duplicate() => new GH_Plane(m_value);
        public override string ToString() => $"O({m_value.Origin}) Z({m_value.ZAxis})";
        public override bool CastFrom(object source)
        {
            if (source is Plane p) { m_value = p; return true; }
            return false;
        }
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Line";
        public override string TypeDescription => "A line segment";
        public override IGH_Goo Duplicate() => new GH_Line(m_value);
        public override string ToString() => $"Line (L:{m_value.Length.ToString(CultureInfo.InvariantCulture)})";
        public override bool CastFrom(object source)
        {
            if (source is Line l) { m_value = l; return true; }
            if (source is Curve c && c.IsLinear()) { m_value = new Line(c.PointAtStart, c.PointAtEnd); return true; }
            return false;
        }
    }

    public class GH_Circle : GH_GeometricGoo<Circle>
    {
        public GH_Circle() { }
        public GH_Circle(Circle value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Circle";
        public override string TypeDescription => "A circle";
        public override IGH_Goo Duplicate() => new GH_Circle(m_value);
        public override string ToString() => $"Circle (R:{m_value.Radius.ToString(CultureInfo.InvariantCulture)})";
        public override bool CastFrom(object source)
        {
            if (source is Circle c) { m_value = c; return true; }
            return false;
        }
    }

    public class GH_Rectangle : GH_GeometricGoo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Rectangle";
        public override string TypeDescription => "A rectangle";
        public override IGH_Goo Duplicate() => new GH_Rectangle(m_value);
        public override string ToString() =>
            $"Rectangle ({m_value.Width.ToString(CultureInfo.InvariantCulture)} x {m_value.Height.ToString(CultureInfo.InvariantCulture)})";
        public override bool CastFrom(object source)
        {
            if (source is Rectangle3d r) { m_value = r; return true; }
            return false;
        }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => "Curve";
        public override string TypeDescription => "A curve";
        public override IGH_Goo Duplicate() => new GH_Curve(m_value?.DuplicateCurve());
        public override string ToString() => m_value == null ? "Null Curve" : m_value.GetType().Name;

        /// <summary>Curves, and the curve-like values Grasshopper turns into curves.</summary>
        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case Curve c: m_value = c; return true;
                case Line l: m_value = new LineCurve(l); return true;
                case Circle ci: m_value = new ArcCurve(ci); return true;
                case Arc a: m_value = new ArcCurve(a); return true;
                case Polyline pl: m_value = new PolylineCurve(pl); return true;
                case Rectangle3d r: m_value = new PolylineCurve(r.ToPolyline()); return true;
                // Goo is not unwrapped here, so a GH_Line or GH_Circle passed in gives false.
                // Grasshopper's GH_Curve converts it to a curve.
                default: return false;
            }
        }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => "Brep";
        public override string TypeDescription => "A boundary representation";
        public override IGH_Goo Duplicate() => new GH_Brep(m_value?.DuplicateBrep());
        public override string ToString() => m_value == null ? "Null Brep" : "Brep";
        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case Brep b: m_value = b; return true;
                case Surface srf: m_value = srf.ToBrep(); return true;
                case Box box: m_value = box.ToBrep(); return true;
                // As with curves, goo such as a GH_Brep is not unwrapped here and gives false,
                // unlike Grasshopper.
                default: return false;
            }
        }
    }
}
