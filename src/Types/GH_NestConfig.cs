/*
 * Wraps a NestConfig for Grasshopper. CastFrom stores an incoming NestConfig by reference. CastTo
 * gives out Value.Clone() for NestConfig-compatible targets. Duplicate and ToString go through
 * null-conditional access, so an empty wrapper duplicates into a wrapper holding null and prints
 * "Null NestConfig".
 */
using Grasshopper.Kernel.Types;
using cyrolor.DataModels;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo wrapper for NestConfig
    /// </summary>
    public class GH_NestConfig : GH_Goo<NestConfig>
    {
        public GH_NestConfig()
        {
        }

        public GH_NestConfig(NestConfig data) : base(data)
        {
        }

        public GH_NestConfig(GH_NestConfig other) : base(other)
        {
        }

        public override bool IsValid => Value != null;

        public override string TypeName => "NestConfig";

        public override string TypeDescription => "Machine and output settings for nesting ISO generation";

        public override bool CastFrom(object source)
        {
            if (source is NestConfig nestConfig)
            {
                Value = nestConfig;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<T>(ref T target)
        {
            target = default(T);
            // True when T is NestConfig, object, or a base class or interface of NestConfig.
            // Otherwise the GH_Goo base decides.
            if (typeof(T).IsAssignableFrom(typeof(NestConfig)))
            {
                target = (T)(object)Value.Clone();
                return true;
            }
            return base.CastTo<T>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_NestConfig((NestConfig)Value?.Clone());
        }


        public override string ToString()
        {
            return Value?.ToString() ?? "Null NestConfig";
        }
    }
}
