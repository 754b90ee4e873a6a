/*
 * Grasshopper parameter carrying GH_ToolPathPlane values, with item access by default.
 */
using Grasshopper.Kernel;
using cyrolor.Types;
using System;

namespace cyrolor.Params
{
    public class Param_ToolPathPlane : GH_Param<GH_ToolPathPlane>
    {
        public Param_ToolPathPlane()
            : base("ToolPathPlane", "TPP", "ToolPathPlaneModel", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }
        /// <summary>
        /// This overload files the parameter under the Fab and Params category and subcategory, not
        /// under the ones the parameterless constructor uses.
        /// </summary>
        public Param_ToolPathPlane(String name, String nickname, String description, GH_ParamAccess access)
            : base(name, nickname, description, "Fab", "Params", access) { }

        public override System.Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this id, so it must stay constant and
            // unique.
            get { return new System.Guid("5B10ECD9-7492-46AA-AF2D-7EA1DF8124B0"); }
        }
        public Param_ToolPathPlane(IGH_InstanceDescription tag) : base(tag) { }
        public Param_ToolPathPlane(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
    }
}
