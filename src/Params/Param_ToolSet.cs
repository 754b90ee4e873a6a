/*
 * Grasshopper parameter carrying one GH_ToolSet per item, filed with the other parameters here.
 * Its icon is read from an embedded resource each time it is requested.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_ToolSet : GH_Param<GH_ToolSet>
    {
        public Param_ToolSet()
            : base("Tool Set", "ToolSet",
                "Tool collection for nesting",
                "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_ToolSet(IGH_InstanceDescription tag)
            : base(tag) { }

        public Param_ToolSet(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag, access) { }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this id, so it must stay constant and
            // unique.
            get { return new Guid("a1b2c3d4-e5f6-7890-abcd-100000000002"); }
        }

        protected override Bitmap Icon
        {
            get
            {
                Stream stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-param-toolset.png");
                // An unknown resource name gives a null stream, so the icon is null rather than
                // Bitmap being handed null.
                return stream == null ? null : new Bitmap(stream);
            }
        }
    }
}
