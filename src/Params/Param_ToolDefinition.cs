/*
 * Grasshopper parameter carrying GH_ToolDefinition values, with item access by default, and an
 * icon loaded from an embedded image resource.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using cyrolor.Types;

namespace cyrolor.Params
{
    public class Param_ToolDefinition : GH_Param<GH_ToolDefinition>
    {
        public Param_ToolDefinition()
            : base("Tool Definition", "Tool", "CNC tool definition", "TalvidorRobot", "00 Params", GH_ParamAccess.item) { }
        /// <summary>
        /// This overload files the parameter under the Fab and Params category and subcategory, not
        /// under the ones the parameterless constructor uses.
        /// </summary>
        public Param_ToolDefinition(String name, String nickname, String description, GH_ParamAccess access)
            : base(name, nickname, description, "Fab", "Params", access) { }

        public override System.Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this id, so it must stay constant and
            // unique.
            get { return new System.Guid("D1E2F3A4-B5C6-7890-1234-567890ABCDE2"); }
        }
        public Param_ToolDefinition(IGH_InstanceDescription tag) : base(tag) { }
        public Param_ToolDefinition(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }

        protected override Bitmap Icon
        {
            get
            {
                // Get the image from the embedded resource
                System.IO.Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.CNCToolDefinition.png");
                // GetManifestResourceStream returns null when no resource has exactly this name.
                if (stream == null)
                {
                    // Return null if resource not found
                    return null;
                }

                // A new Bitmap is built from the resource stream on every read of Icon.
                return new System.Drawing.Bitmap(stream);
            }
        }
    }
}
