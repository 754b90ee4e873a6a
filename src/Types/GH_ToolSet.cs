/*
 * Wraps a ToolSet for Grasshopper. CastFrom stores an incoming ToolSet by reference, and CastTo
 * hands out Value.Clone() for ToolSet-compatible targets. Duplicate and ToString use
 * null-conditional access, so an empty wrapper duplicates into a wrapper holding null and prints
 * "Null ToolSet".
 */
using Grasshopper.Kernel.Types;
using cyrolor.DataModels;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo wrapper for ToolSet
    /// </summary>
    public class GH_ToolSet : GH_Goo<ToolSet>
    {
        public GH_ToolSet()
        {
        }

        public GH_ToolSet(ToolSet data) : base(data)
        {
        }

        public GH_ToolSet(GH_ToolSet other) : base(other)
        {
        }

        public override bool IsValid => Value != null;

        public override string TypeName => "ToolSet";

        public override string TypeDescription => "Collection of tool inputs for nesting";

        public override bool CastFrom(object source)
        {
            if (source is ToolSet toolSet)
            {
                Value = toolSet;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<T>(ref T target)
        {
            target = default(T);
            // True for ToolSet, object or a base type of ToolSet. Any other T is left to the
            // GH_Goo base.
            if (typeof(T).IsAssignableFrom(typeof(ToolSet)))
            {
                target = (T)(object)Value.Clone();
                return true;
            }
            return base.CastTo<T>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_ToolSet((ToolSet)Value?.Clone());
        }


        public override string ToString()
        {
            return Value?.ToString() ?? "Null ToolSet";
        }
    }
}
