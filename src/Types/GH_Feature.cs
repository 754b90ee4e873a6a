/*
 * Wraps an IFeatureBase so features can pass between Grasshopper components. CastFrom accepts any
 * IFeatureBase and keeps the reference. CastTo and Duplicate both work from Value.Clone(), so
 * outgoing values and duplicates are whatever Clone returns rather than the stored object.
 * Unmatched types fall back to the GH_Goo base.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.FeatureEngine;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo for Feature Class
    /// </summary>
    public class GH_Feature : GH_Goo<IFeatureBase>
    {
        public GH_Feature()
        {
        }

        public GH_Feature(IFeatureBase internal_data) : base(internal_data)
        {
        }

        public GH_Feature(GH_Feature other) : base(other)
        {
        }

        public override bool IsValid
        {
            get { return Value != null; }
        }

        public override string TypeName
        {
            get { return "GH_Feature"; }
        }

        public override string TypeDescription
        {
            get { return "GH_Goo for Feature Class"; }
        }

        public override bool CastFrom(object source)
        {
            if (source is IFeatureBase feature)
            {
                Value = feature;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            // Example: Q = object or Q = IFeatureBase passes. Q = a class that implements
            // IFeatureBase does not, and gets the base result.
            if (typeof(Q).IsAssignableFrom(typeof(IFeatureBase)))
            {
                target = (Q)Value.Clone();
                return true;
            }
            return base.CastTo<Q>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_Feature(Value.Clone() as IFeatureBase);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
