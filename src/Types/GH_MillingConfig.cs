/*
 * Wraps a MillingConfig for Grasshopper wires. CastFrom stores a MillingConfig by reference.
 * CastTo returns Value.Clone() when the target type can hold a MillingConfig and otherwise defers
 * to the GH_Goo base. Duplicate does not use Clone: it builds a new wrapper around a MillingConfig
 * constructed from Value.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.ShopbotCAM.Models;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo for  Talvidor MillingConfig class
    /// </summary>
    public class GH_MillingConfig : GH_Goo<MillingConfig>
    {
        public GH_MillingConfig()
        {
        }

        public GH_MillingConfig(MillingConfig internal_data) : base(internal_data)
        {
        }

        public GH_MillingConfig(GH_MillingConfig other) : base(other)
        {
        }

        public override bool IsValid
        {
            get { return Value != null; }
        }

        public override string TypeName
        {
            get { return "GH_MillingConfig"; }
        }

        public override string TypeDescription
        {
            get { return "GH_Goo for Talvidor MillingConfig class"; }
        }

        public override bool CastFrom(object source)
        {
            if (source is MillingConfig millingConfig)
            {
                Value = millingConfig;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            // Matches MillingConfig, object and any base type or interface of MillingConfig. A
            // subclass of MillingConfig is not matched here.
            if (typeof(Q).IsAssignableFrom(typeof(MillingConfig)))
            {
                target = (Q)Value.Clone();
                return true;
            }
            return base.CastTo<Q>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            // Here the MillingConfig constructor that takes a MillingConfig is used, while CastTo
            // uses Clone. A change to one path does not carry over to the other.
            return new GH_MillingConfig(new MillingConfig(Value));
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
