/*
 * Grasshopper parameter type for GH_EPath values, with no icon of its own. The default and
 * name-taking constructors both register under "TalvidorRobot" / "00 Params", and the fixed GUID
 * identifies the type in saved definitions.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_EPath : GH_Param<Types.GH_EPath>
    {
        public Param_EPath() : base("EPath", "EPath", "EPath", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_EPath(IGH_InstanceDescription tag) : base(tag) { }

        public Param_EPath(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        
        public Param_EPath(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "TalvidorRobot", "00 Params", access) { }

        public override Guid ComponentGuid => new Guid("A9918AB9-88E0-4F9C-99C8-EE67677D5FDE");
    }
}
