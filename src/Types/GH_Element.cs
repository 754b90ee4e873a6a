/*
 * Wraps an IElement for Grasshopper parameters. CastFrom stores an IElement as given, and it also
 * turns an incoming GH_Brep into a BrepElement, so plain Brep geometry wired into an element input
 * arrives as an element. CastTo returns Value.Clone() for IElement-compatible targets, and
 * Duplicate wraps that same kind of Clone result.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.ShopbotCAM.Elements;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo for  Talvidor Element class
    /// </summary>
    public class GH_Element : GH_Goo<IElement>
    {
        public GH_Element()
        {
        }

        public GH_Element(IElement internal_data) : base(internal_data)
        {
        }

        public GH_Element(GH_Element other) : base(other)
        {
        }

        public override bool IsValid
        {
            get { return Value != null; }
        }

        public override string TypeName
        {
            get { return "GH_Element"; }
        }

        public override string TypeDescription
        {
            get { return "GH_Goo for Talvidor Element class"; }
        }

        public override bool CastFrom(object source)
        {
            if (source is IElement element)
            {
                Value = element;
                return true;
            }
            else if (source is GH_Brep ghBrep)
            {
                // Reached only after the IElement test fails, so objects already implementing
                // IElement are kept as they are. A Brep wrapper is unpacked and its Brep becomes a
                // new BrepElement.
                Value = new BrepElement(ghBrep.Value);
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            // A concrete class implementing IElement fails this test and falls through to the base
            // cast.
            if (typeof(Q).IsAssignableFrom(typeof(IElement)))
            {
                target = (Q)Value.Clone();
                return true;
            }
            return base.CastTo<Q>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_Element(Value.Clone() as IElement);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
