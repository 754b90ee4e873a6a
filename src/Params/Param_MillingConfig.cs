/*
 * Grasshopper parameter carrying GH_MillingConfig values, with item access by default.
 */
using System;
using Grasshopper.Kernel;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_MillingConfig : GH_Param<GH_MillingConfig>
    {
        public Param_MillingConfig()
            : base("MillingConfig", "MillingConfig", "MillingConfig", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }
        /// <summary>
        /// Lets callers set the name, nickname, description and access while keeping the category
        /// and subcategory fixed.
        /// </summary>
        public Param_MillingConfig(String name, String nickname, String description,GH_ParamAccess access)
            : base(name, nickname, description, "TalvidorRobot", "00 Params", access) { }

        public override System.Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this id, so it must stay constant and
            // unique.
            get { return new System.Guid("7FA32D52-59AC-4530-BC24-6E0F992DBCC4"); }
        }
        public Param_MillingConfig(IGH_InstanceDescription tag) : base(tag) { }
        public Param_MillingConfig(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
    }
}
