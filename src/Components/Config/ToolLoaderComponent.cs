/*
 * Loads tool definitions from a single JSON file or from a directory through ToolDefinition, and
 * wraps each one for the Param_ToolDefinition output. A missing path or any exception during
 * loading is reported as an error, and no tools are output.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using cyrolor.Params;
using cyrolor.ToolDataModels;
using cyrolor.Types;

namespace cyrolor.Components.Config
{
    /// <summary>
    /// Loads tool definitions (blade/router) from JSON files. Accepts a file path or directory.
    /// </summary>
    public class ToolLoaderComponent : GH_Component
    {
        public ToolLoaderComponent()
            : base("Tool Loader", "ToolLoad", "Load tool definitions from JSON files", "TalvidorRobot", "02 Config") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "P", "JSON file path or directory", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Refresh", "R", "Refresh", GH_ParamAccess.item);
            pManager[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_ToolDefinition(), "Tools", "T", "Loaded tool definitions", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason); return; }

            string path = null;
            // Without a path, the method returns and the output stays empty.
            if (!DA.GetData(0, ref path)) return;

            var tools = new List<GH_ToolDefinition>();

            // Any exception thrown while loading discards the tools gathered so far, so the output
            // is empty rather than partial.
            try
            {
                // The directory check runs first, so a path naming a folder is never treated as a
                // file.
                if (System.IO.Directory.Exists(path))
                {
                    foreach (var tool in ToolDefinition.LoadFromDirectory(path))
                    {
                        tools.Add(new GH_ToolDefinition(tool));
                    }
                }
                else if (System.IO.File.Exists(path))
                {
                    var tool = ToolDefinition.LoadFromFile(path);
                    tools.Add(new GH_ToolDefinition(tool));
                }
                else
                {
                    // A path that is neither a folder nor a file ends the solve with an error and
                    // no output.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Path not found: {path}");
                    return;
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to load tools: {ex.Message}");
                return;
            }

            // Results are set only after every load has succeeded.
            DA.SetDataList(0, tools);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.CNCToolLoader.png");
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }
        /// <summary>
        /// This fixed GUID ties saved definitions to this node.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("e6ccd29b-9023-4b7d-bc8e-4f95244fe73d");
    }
}
