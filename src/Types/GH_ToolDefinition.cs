/*
 * Wraps a ToolDefinition for Grasshopper parameters. CastFrom accepts a ToolDefinition and keeps
 * the reference. CastTo gives out Value.Clone() when the target can hold a ToolDefinition.
 * Duplicate and ToString use null-conditional access: an empty wrapper yields a wrapper holding
 * null and prints "Null ToolDefinition".
 */
using Grasshopper.Kernel.Types;
using cyrolor.ToolDataModels;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo wrapper for ToolDefinition
    /// </summary>
    public class GH_ToolDefinition : GH_Goo<ToolDefinition>
    {
        public GH_ToolDefinition()
        {
        }

        public GH_ToolDefinition(ToolDefinition data) : base(data)
        {
        }

        public GH_ToolDefinition(GH_ToolDefinition other) : base(other)
        {
        }

        public override bool IsValid => Value != null;

        public override string TypeName => "ToolDefinition";

        public override string TypeDescription => "CNC tool definition with physical properties and machine references";

        public override bool CastFrom(object source)
        {
            if (source is ToolDefinition tool)
            {
                Value = tool;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<T>(ref T target)
        {
            target = default(T);
            // Passes for ToolDefinition, object and any base class or interface of ToolDefinition.
            // A subclass target falls to the base cast.
            if (typeof(T).IsAssignableFrom(typeof(ToolDefinition)))
            {
                target = (T)(object)Value.Clone();
                return true;
            }
            return base.CastTo<T>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_ToolDefinition((ToolDefinition)Value?.Clone());
        }


        public override string ToString()
        {
            return Value?.ToString() ?? "Null ToolDefinition";
        }
    }
}
