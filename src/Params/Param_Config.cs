/*
 * Defines the Grasshopper parameter type that carries GH_Config values, with an icon taken from an
 * embedded PNG. The default constructor registers under "TalvidorRobot" / "00 Params", whereas the
 * name-taking overload uses subcategory "Params". The fixed ComponentGuid identifies this type in
 * saved definitions, so changing it would break existing files that use it.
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
    /// Grasshopper parameter for KUKA Config values.
    /// </summary>
    public class Param_Config : GH_Param<Types.GH_Config>
    {
        public Param_Config() 
            : base("KUKA Config", "Config", "KUKA Config", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }

        public Param_Config(IGH_InstanceDescription tag) 
            : base(tag) { }

        public Param_Config(IGH_InstanceDescription tag, GH_ParamAccess access) 
            : base(tag, access) { }
        
        public Param_Config(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "TalvidorRobot", "Params", access) { }

        public override Guid ComponentGuid => new Guid("237A5F11-9D6B-41AE-AC4F-E4DAEE002885");
        /// <summary>
        /// The resource stream is opened and a new Bitmap is built on every read; null means the
        /// resource name was not found.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-param-config.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }


    }
}
