/*
 * Wraps a ToolPathPlaneModel for Grasshopper wires. CastFrom stores the incoming model by
 * reference. CastTo and Duplicate both work from Value.Clone(), so neither gives out the stored
 * instance. Conversions not covered fall back to the GH_Goo base.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.ToolPathGenerator;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo for ToolPathPlane Class
    /// </summary>
    public class GH_ToolPathPlane : GH_Goo<ToolPathPlaneModel>
    {
        public GH_ToolPathPlane()
        {
        }

        public GH_ToolPathPlane(ToolPathPlaneModel internal_data) : base(internal_data)
        {
        }

        public GH_ToolPathPlane(GH_ToolPathPlane other) : base(other)
        {
        }

        public override bool IsValid
        {
            get { return Value != null; }
        }

        public override string TypeName
        {
            get { return "GH_ToolPathPlane"; }
        }

        public override string TypeDescription
        {
            get { return "GH_Goo for ToolPathPlane Class"; }
        }

        public override bool CastFrom(object source)
        {
            if (source is ToolPathPlaneModel model)
            {
                Value = model;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            // Matches ToolPathPlaneModel, object and its base types or interfaces. A class derived
            // from ToolPathPlaneModel does not match and goes to the base cast.
            if (typeof(Q).IsAssignableFrom(typeof(ToolPathPlaneModel)))
            {
                target = (Q)Value.Clone();
                return true;
            }
            return base.CastTo<Q>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            // The as cast yields null if Clone returns something other than a ToolPathPlaneModel.
            return new GH_ToolPathPlane(Value.Clone() as ToolPathPlaneModel);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
