/*
 * Grasshopper parameter type for GH_FabOperation values, shown as "Biesse Operation" with nickname
 * "FabOp" and an icon loaded from an embedded PNG. The tag-based constructors take their name and
 * placement from the given description, while the default and name-taking constructors set these
 * themselves. The fixed ComponentGuid is what saved definitions use to find this type again.
 */
using System;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.Types;

namespace cyrolor.Params
{
    /// <summary>
    /// Grasshopper parameter for Biesse fabrication operations.
    /// </summary>
    public class Param_FabOperation : GH_Param<Types.GH_FabOperation>
    {
        public Param_FabOperation()
            : base("Biesse Operation", "FabOp", "Biesse fabrication operation",
                   "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_FabOperation(IGH_InstanceDescription tag)
            : base(tag) { }

        public Param_FabOperation(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag, access) { }

        /// <summary>
        /// This overload registers under category "Fab" and subcategory "Params", unlike the
        /// default constructor, which uses "TalvidorRobot" and "00 Params".
        /// </summary>
        public Param_FabOperation(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Fab", "Params", access) { }

        public override Guid ComponentGuid => new Guid("D1E2F3A4-B5C6-7890-1234-567890ABCDE1");

        /// <summary>
        /// Opens the resource stream on every request and builds a new Bitmap from it; if the
        /// resource name does not match, null is returned and no icon is set.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly
                    .GetManifestResourceStream("cyrolor.Resources.icon-param-fabop.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }
    }
}
