/*
 * Grasshopper parameter carrying one GH_GeometrySet per item, filed under the same category and
 * subcategory as the other parameters here. Its icon is read from an embedded resource each time
 * the property is read.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_GeometrySet : GH_Param<GH_GeometrySet>
    {
        public Param_GeometrySet()
            : base("Geometry Set", "GeoSet",
                "Nesting geometry collection",
                "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_GeometrySet(IGH_InstanceDescription tag)
            : base(tag) { }

        public Param_GeometrySet(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag, access) { }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this id, so it must stay constant and
            // unique.
            get { return new Guid("a1b2c3d4-e5f6-7890-abcd-100000000001"); }
        }

        protected override Bitmap Icon
        {
            get
            {
                Stream stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-param-geoset.png");
                // GetManifestResourceStream gives null for an unknown resource name, which then
                // yields a null icon rather than passing null to Bitmap.
                return stream == null ? null : new Bitmap(stream);
            }
        }
    }
}
