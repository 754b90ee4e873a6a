// Stand-in for Grasshopper's GH_Convert: wraps plain values in the goo Grasshopper uses for them.
using System;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public static class GH_Convert
    {
        /// <summary>The built-in goo for a plain value, or a GH_ObjectWrapper around anything else.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Plane pl: return new GH_Plane(pl);
                case Line l: return new GH_Line(l);
                case Circle c: return new GH_Circle(c);
                case Rectangle3d r: return new GH_Rectangle(r);
                case Curve crv: return new GH_Curve(crv);
                case Brep brep: return new GH_Brep(brep);
                default: return new GH_ObjectWrapper(data);
            }
        }

        /// <summary>data as a T: kept when it is one, else cast by a new T (or its value); null when it does not convert.</summary>
        internal static T ToGoo<T>(object data) where T : class, IGH_Goo
        {
            if (data is T same) return same;
            if (typeof(T).IsInterface || typeof(T).IsAbstract)
                return ToGoo(data) as T;
            var goo = (T)Activator.CreateInstance(typeof(T));
            if (goo.CastFrom(data)) return goo;
            var value = (data as IGH_Goo)?.ScriptVariable();
            return value != null && goo.CastFrom(value) ? goo : null;
        }
    }
}
