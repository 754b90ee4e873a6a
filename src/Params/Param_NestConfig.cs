/*
 * Grasshopper parameter carrying one GH_NestConfig per item, filed with the other parameters here.
 * Its icon comes from an embedded resource, read anew each time the property is accessed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_NestConfig : GH_Param<GH_NestConfig>
    {
        public Param_NestConfig()
            : base("Nest Config", "NestCfg",
                "Machine and output settings for nesting",
                "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_NestConfig(IGH_InstanceDescription tag)
            : base(tag) { }

        public Param_NestConfig(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag, access) { }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this id, so it must stay constant and
            // unique.
            get { return new Guid("a1b2c3d4-e5f6-7890-abcd-100000000003"); }
        }

        protected override Bitmap Icon
        {
            get
            {
                Stream stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-param-nestcfg.png");
                // A resource name that is not found gives a null stream, so the icon is null
                // rather than Bitmap being handed null.
                return stream == null ? null : new Bitmap(stream);
            }
        }
    }
}
