using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using cyrolor.DataModels;
using cyrolor.Types;
using cyrolor.License;
using cyrolor.ToolDataModels;
using cyrolor.FeatureEngine;
using cyrolor.FabToolPathGenerator;
using cyrolor.Utilities;

namespace cyrolor.Components.Path
{
    /// <summary>
    /// Feature-driven Biesse operation dispatcher. Converts extracted FeatureEngine instances
    /// (Contour/Pocket/Hole/Boss/Step) into FabOps by invoking the corresponding
    /// FabXXXGenerator with the available tools. Parent-child contour relationships are preserved
    /// (pocket/boss features are recursed under their parent contour's face indices).
    /// </summary>
    public class FabToolPathComponent : GH_Component
    {
        public FabToolPathComponent()
            : base("Biesse Tool Path", "BTP", "Automatically generate Biesse CNC operations from extracted features",
                  "TalvidorRobot", "03 Path")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_Feature(), "Features", "F", "Extracted features from brep", GH_ParamAccess.list);
            pManager.AddParameter(new Params.Param_ToolDefinition(), "Tools", "T", "Available tool definitions", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddNumberParameter("JigThickness", "JT", "Jig / spoilboard thickness (mm). Used as safety upper bound for cut depth.", GH_ParamAccess.item, 0.0);
            pManager.AddRectangleParameter("Sheet", "Sh", "Sheet rectangle placed at the BOARD BOTTOM face. Provides board origin (XY translation) and Z reference (Corner(0).Z + thickness = board top).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Overcut", "OC", "Through-cut overcut depth (mm). Default 2.0 mm.", GH_ParamAccess.item, 2.0);
            pManager[3].Optional = true;  // JigThickness optional
            pManager[4].Optional = true;  // Sheet rectangle optional
            pManager[5].Optional = true;  // Overcut optional
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_FabOperation(), "Ops", "Ops", "Generated fab operations", GH_ParamAccess.list);
            pManager.AddTextParameter("Logs", "L", "Processing logs", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            List<IFeatureBase> featuresInput = new List<IFeatureBase>();
            List<ToolDataModels.ToolDefinition> userTools = new List<ToolDataModels.ToolDefinition>();
            double thickness = 24.0;
            double jigThickness = 0.0;
            Rhino.Geometry.Rectangle3d sheet = Rhino.Geometry.Rectangle3d.Unset;
            double overcut = 2.0;

            // Both features and tools are required; an empty or missing list stops the solve with
            // a warning and no outputs.
            if (!DA.GetDataList(0, featuresInput) || featuresInput == null || featuresInput.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }
            if (!DA.GetDataList(1, userTools) || userTools == null || userTools.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools provided");
                return;
            }
            DA.GetData(2, ref thickness);
            DA.GetData(3, ref jigThickness);
            DA.GetData(4, ref sheet);
            DA.GetData(5, ref overcut);
            // Board origin from Sheet rect → XY translation so all coords become board-local (X=0..length, Y=0..width).
            // boardTopZ = Sheet.Corner(0).Z + thickness — Contours and Holes use this as the board top level.
            Rhino.Geometry.Point3d boardOrigin = sheet.IsValid ? sheet.Corner(0) : Rhino.Geometry.Point3d.Origin;
            // Without a sheet the board lies on world zero, so its top is at the thickness.
            double boardTopZ = boardOrigin.Z + thickness;

            // Partition features
            var contourFeatures = featuresInput.OfType<FaceContourFeature>().ToList();
            var pocketFeatures = featuresInput.OfType<PocketFeature>().ToList();
            var holeFeatures = featuresInput.OfType<HoleFeature>().ToList();
            var bossFeatures = featuresInput.OfType<BossFeature>().ToList();
            var stepFeatures = featuresInput.OfType<StepFeature>().ToList();

            var allOps = new List<FabOperation>();
            var logs = new List<string>();

            // Generate operations from features
            foreach (var contour in contourFeatures)
            {
                var contourGen = new FabContourGenerator(contour, userTools, thickness, jigThickness, boardTopZ, overcut);
                var ops = contourGen.GenerateOperations();
                logs.AddRange(contourGen.errorMessages);
                logs.AddRange(contourGen.warningMessages);
                allOps.AddRange(ops);

                // Also process child features
                ProcessChildFeatures(contour.BaseFaceIndex, pocketFeatures, holeFeatures, bossFeatures, stepFeatures,
                    userTools, thickness, jigThickness, boardTopZ, overcut, allOps, logs);
            }

            // Process orphan features (not attached to any contour)
            foreach (var hole in holeFeatures)
            {
                // Orphan detection matches by ID prefix: the hole generator names its ops
                // "hole_<index>_<k>", so index 1 does not match "hole_12_0".
                if (!allOps.Any(op => op.OperationId.StartsWith($"hole_{hole.Index}_")))
                {
                    var gen = new FabHoleGenerator(hole, userTools, thickness, jigThickness, boardTopZ, overcut);
                    var ops = gen.GenerateOperations();
                    logs.AddRange(gen.errorMessages);
                    logs.AddRange(gen.warningMessages);
                    allOps.AddRange(ops);
                }
            }

            foreach (var pocket in pocketFeatures)
            {
                // Pockets use the same prefix test. Child pockets are recursed by face index,
                // and any pocket whose parent is no contour's face is generated here.
                if (!allOps.Any(op => op.OperationId.StartsWith($"pocket_{pocket.Index}_")))
                {
                    // Unlike holes, pocket, boss and step generators get no jig thickness, board
                    // top or overcut.
                    var gen = new FabPocketGenerator(pocket, userTools, thickness);
                    var ops = gen.GenerateOperations();
                    logs.AddRange(gen.errorMessages);
                    logs.AddRange(gen.warningMessages);
                    allOps.AddRange(ops);
                }
            }

            // Translate from world coords → board-local coords.
            // CNC path coords become: board corner = (0,0), X = length, Y = width, Z unchanged.
            FabOperationTranslator.Translate(allOps, new Rhino.Geometry.Vector3d(-boardOrigin.X, -boardOrigin.Y, 0));

            // Renumber operation IDs so numbering reflects sequence order
            for (int i = 0; i < allOps.Count; i++)
            {
                // The prefix holds the zero-padded list position, e.g. the 12th op becomes
                // "op_011_<old id>", so IDs sort in sequence order.
                allOps[i].OperationId = $"op_{i:D3}_{allOps[i].OperationId}";
            }

            // Add posting log
            foreach (var log in logs)
            {
                // Messages starting with "Error" become component errors; all other log lines,
                // including generator warnings, are shown as warnings.
                if (log.StartsWith("Error"))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log);
                else
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, log);
            }

            // The summary goes to the front of the Logs output only, after runtime messages are
            // posted, so it never appears as a warning.
            logs.Insert(0, $"Generated {allOps.Count} operations from {featuresInput.Count} features");

            var results = allOps.Select(op => new GH_FabOperation(op)).ToList();
            DA.SetDataList(0, results);
            DA.SetDataList(1, logs);
        }

        /// <summary>
        /// Recursively process child features (pockets/bosses under contours)
        /// </summary>
        private void ProcessChildFeatures(
            int parentFaceIndex,
            List<PocketFeature> pocketFeatures,
            List<HoleFeature> holeFeatures,
            List<BossFeature> bossFeatures,
            List<StepFeature> stepFeatures,
            List<ToolDataModels.ToolDefinition> tools,
            double thickness,
            double jigThickness,
            double boardTopZ,
            double overcut,
            List<FabOperation> allOps,
            List<string> logs)
        {
            // Process pockets with this parent
            foreach (var pocket in pocketFeatures)
            {
                // Pockets match a single parent face, whereas holes and bosses match if any of
                // their parent faces is this one; one listing several parent faces is generated
                // only for the first one visited.
                if (pocket.ParentFaceIndex == parentFaceIndex)
                {
                    var gen = new FabPocketGenerator(pocket, tools, thickness);
                    var ops = gen.GenerateOperations();
                    logs.AddRange(gen.errorMessages);
                    logs.AddRange(gen.warningMessages);
                    allOps.AddRange(ops);

                    // Recursively process children of this pocket
                    foreach (var childFaceIdx in pocket.BaseFacesIndices)
                    {
                        ProcessChildFeatures(childFaceIdx, pocketFeatures, holeFeatures, bossFeatures, stepFeatures,
                            tools, thickness, jigThickness, boardTopZ, overcut, allOps, logs);
                    }
                }
            }

            // Process holes with this parent
            foreach (var hole in holeFeatures)
            {
                if (hole.ParentFaceIndices.Contains(parentFaceIndex) && !allOps.Any(op => op.OperationId.StartsWith($"hole_{hole.Index}_")))
                {
                    var gen = new FabHoleGenerator(hole, tools, thickness, jigThickness, boardTopZ, overcut);
                    var ops = gen.GenerateOperations();
                    logs.AddRange(gen.errorMessages);
                    logs.AddRange(gen.warningMessages);
                    allOps.AddRange(ops);
                }
            }

            // Process bosses with this parent
            foreach (var boss in bossFeatures)
            {
                if (boss.ParentFaceIndices.Contains(parentFaceIndex) && !allOps.Any(op => op.OperationId.StartsWith($"boss_{boss.Index}_")))
                {
                    var gen = new FabBossGenerator(boss, tools, thickness);
                    var ops = gen.GenerateOperations();
                    logs.AddRange(gen.errorMessages);
                    logs.AddRange(gen.warningMessages);
                    allOps.AddRange(ops);
                }
            }

            // Process steps with this parent
            foreach (var step in stepFeatures)
            {
                // Steps attach by their own base face, not by a parent index.
                if (step.BaseFaceIndex == parentFaceIndex)
                {
                    var gen = new FabStepGenerator(step, tools, thickness);
                    var ops = gen.GenerateOperations();
                    logs.AddRange(gen.errorMessages);
                    logs.AddRange(gen.warningMessages);
                    allOps.AddRange(ops);
                }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon 
        { 
            get 
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.BiesseToolPath.png");
                return stream != null ? new Bitmap(stream) : null!;
            } 
        }
        public override Guid ComponentGuid => new Guid("0c136fb9-f645-489c-bd01-91975b712d96");
    }
}
