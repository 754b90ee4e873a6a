/*
 * Grasshopper parameter type for GH_Element values, with no icon of its own. The default and
 * name-taking constructors both register under "TalvidorRobot" / "00 Params", and the fixed GUID
 * identifies the type in saved definitions.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_Element : GH_Param<Types.GH_Element>
    {
        public Param_Element() : base("Element", "Element", "Element", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_Element(IGH_InstanceDescription tag) : base(tag) { }

        public Param_Element(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        
        public Param_Element(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "TalvidorRobot", "00 Params", access) { }

        public override Guid ComponentGuid => new Guid("789F06C4-1509-44A6-94A9-189E26B801ED");
    }
}
