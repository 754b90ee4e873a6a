/*
 * Grasshopper parameter carrying GH_Sheet values, with item access by default.
 */
using System;
using Grasshopper.Kernel;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_Sheet : GH_Param<GH_Sheet>
    {
        public Param_Sheet()
            : base("Sheet", "Sheet", "Sheet", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }
        /// <summary>
        /// Keeps the category and subcategory fixed while the caller picks the labels and the
        /// access mode.
        /// </summary>
        public Param_Sheet(String name, String nickname, String description, GH_ParamAccess access)
            : base(name, nickname, description, "TalvidorRobot", "00 Params", access) { }

        public override System.Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this id, so it must stay constant and
            // unique.
            get { return new System.Guid("3DB837B7-E4BE-47CC-A84A-7936079D5786"); }
        }
        public Param_Sheet(IGH_InstanceDescription tag) : base(tag) { }
        public Param_Sheet(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
    }
}
