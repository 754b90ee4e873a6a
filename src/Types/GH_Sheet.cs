/*
 * Wraps a Sheet so sheets can flow between Grasshopper components. CastFrom keeps an incoming
 * Sheet by reference. CastTo returns Value.Clone() for Sheet-compatible targets. Duplicate instead
 * wraps a Sheet built by the Sheet constructor from Value. Types not handled here go to the GH_Goo
 * base.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.ShopbotCAM.Models;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo for  Talvidor Sheet class
    /// </summary>
    public class GH_Sheet : GH_Goo<Sheet>
    {
        public GH_Sheet()
        {
        }

        public GH_Sheet(Sheet internal_data) : base(internal_data)
        {
        }

        public GH_Sheet(GH_Sheet other) : base(other)
        {
        }

        public override bool IsValid
        {
            get { return Value != null; }
        }

        public override string TypeName
        {
            get { return "GH_Sheet"; }
        }

        public override string TypeDescription
        {
            get { return "GH_Goo for Talvidor Sheet class"; }
        }

        public override bool CastFrom(object source)
        {
            if (source is Sheet sheet)
            {
                Value = sheet;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            // For example, Sheet or object passes and a class derived from Sheet does not.
            if (typeof(Q).IsAssignableFrom(typeof(Sheet)))
            {
                target = (Q)Value.Clone();
                return true;
            }
            return base.CastTo<Q>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            // Uses the Sheet constructor rather than Clone, so duplicates and CastTo results come
            // from two different creation paths.
            return new GH_Sheet(new Sheet(Value));
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
