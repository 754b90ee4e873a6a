/*
 * Parameter type for GH_Feature values, used by the feature components in this set for their
 * feature outputs. Those components create it with the default constructor and register it through
 * AddParameter with their own names and list or tree access, so the default item access is
 * replaced there.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.Types;

namespace cyrolor.Params
{
    /// <summary>
    /// A custom Grasshopper parameter designed to hold Biesse features (IFeatureBase).
    /// Provides a custom icon.
    /// </summary>
    public class Param_Feature : GH_Param<Types.GH_Feature>
    {
        public Param_Feature()
            : base("Feature", "Feature", "Feature", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_Feature(IGH_InstanceDescription tag)
            : base(tag) { }

        public Param_Feature(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag, access) { }
        
        /// <summary>
        /// Unlike the default constructor, this overload registers under subcategory "Params"
        /// rather than "00 Params".
        /// </summary>
        public Param_Feature(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "TalvidorRobot", "Params", access) { }

        public override Guid ComponentGuid => new Guid("F81452A1-3CCD-4532-AB47-09852CF66D82");

        protected override Bitmap Icon
        {
            get
            {
                // A new Bitmap is built from the embedded PNG on each read, and null is returned
                // when the resource cannot be found.
                Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-param-feature.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }
    }
}
