/*
 * Wraps a Path so it can travel along Grasshopper wires. CastFrom keeps an incoming Path by
 * reference. CastTo hands out Value.Clone() whenever the target type can hold a Path. Duplicate
 * builds its new wrapper around a Path constructed from Value rather than around a Clone result.
 * Other conversions go to the GH_Goo base.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using cyrolor.ShopbotCAM.Models;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo for  Talvidor Path class
    /// </summary>
    public class GH_EPath : GH_Goo<Path>
    {
        public GH_EPath()
        {
        }

        public GH_EPath(Path internal_data) : base(internal_data)
        {
        }

        public GH_EPath(GH_EPath other) : base(other)
        {
        }

        public override bool IsValid
        {
            get { return Value != null; }
        }

        public override string TypeName
        {
            get { return "GH_EPath"; }
        }

        public override string TypeDescription
        {
            get { return "GH_Goo for Talvidor Path class"; }
        }

        public override bool CastFrom(object source)
        {
            if (source is Path path)
            {
                Value = path;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            // Holds for Path, object and any base class or interface of Path. A type derived from
            // Path fails and goes to the base cast.
            if (typeof(Q).IsAssignableFrom(typeof(Path)))
            {
                target = (Q)Value.Clone();
                return true;
            }
            return base.CastTo<Q>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_EPath(new Path(Value));
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
