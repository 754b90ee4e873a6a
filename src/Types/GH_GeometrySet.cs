/*
 * Wraps a GeometrySet for Grasshopper. Unlike the other wrappers in this set, validity depends on
 * the content as well as on a non-null Value. CastFrom stores the incoming set by reference, and
 * CastTo hands out Value.Clone(). Duplicate and ToString tolerate a null Value.
 */
using Grasshopper.Kernel.Types;
using cyrolor.DataModels;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo wrapper for GeometrySet
    /// </summary>
    public class GH_GeometrySet : GH_Goo<GeometrySet>
    {
        public GH_GeometrySet()
        {
        }

        public GH_GeometrySet(GeometrySet data) : base(data)
        {
        }

        public GH_GeometrySet(GH_GeometrySet other) : base(other)
        {
        }

        /// <summary>
        /// The lifted comparison makes a null Sheets count as invalid, because null &gt; 0 is
        /// false. For example, PathCount 0 is invalid and PathCount 3 is valid.
        /// </summary>
        public override bool IsValid => Value != null && Value.Sheets?.PathCount > 0;

        public override string TypeName => "GeometrySet";

        public override string TypeDescription => "Collection of nesting geometry inputs";

        public override bool CastFrom(object source)
        {
            if (source is GeometrySet geometrySet)
            {
                Value = geometrySet;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<T>(ref T target)
        {
            target = default(T);
            if (typeof(T).IsAssignableFrom(typeof(GeometrySet)))
            {
                target = (T)(object)Value.Clone();
                return true;
            }
            return base.CastTo<T>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_GeometrySet((GeometrySet)Value?.Clone());
        }


        public override string ToString()
        {
            return Value?.ToString() ?? "Null GeometrySet";
        }
    }
}
