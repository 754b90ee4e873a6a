/*
 * Wraps an IConfigBase so Grasshopper parameters can carry, check, duplicate and display it.
 * CastFrom stores an incoming IConfigBase by reference. CastTo gives out the result of
 * Value.Clone() when the requested type can hold any IConfigBase. Otherwise it returns the stored
 * Value itself if that object already is the requested type. Anything unmatched falls back to the
 * GH_Goo base conversions.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.AllConfig;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo for Config Class
    /// </summary>
    public class GH_Config : GH_Goo<IConfigBase>
    {
        public GH_Config()
        {
        }

        public GH_Config(IConfigBase internal_data) : base(internal_data)
        {
        }

        public GH_Config(GH_Config other) : base(other)
        {
        }

        public override bool IsValid
        {
            get { return Value != null; }
        }

        public override string TypeName
        {
            get { return "GH_Config"; }
        }

        public override string TypeDescription
        {
            get { return "GH_Goo for Config Class"; }
        }

        public override bool CastFrom(object source)
        {
            if (source is IConfigBase config)
            {
                Value = config;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            // Passes when Q is IConfigBase, object or an interface IConfigBase extends. A concrete
            // class that implements IConfigBase fails here and is caught by the next check
            // instead, which returns the stored object without calling Clone.
            if (typeof(Q).IsAssignableFrom(typeof(IConfigBase)))
            {
                target = (Q)Value.Clone();
                return true;
            }
            if (Value is Q)
            {
                target = (Q)(object)Value;
                return true;
            }
            return base.CastTo<Q>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_Config(Value.Clone() as IConfigBase);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
