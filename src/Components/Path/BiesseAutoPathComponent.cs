/*
 * Turns extracted features and a stock brep into an ordered, origin-relative list of Biesse
 * fabrication operations, a parallel list of tool labels and a text log. SolveInstance checks the
 * inputs and derives the material definition and board top Z from the stock. It then walks each
 * face contour and, through ProcessChildFeatures, the pockets, holes, bosses and steps attached to
 * its faces, passing shared processed-index sets so a pocket, hole or boss is generated at most
 * once. Holes and pockets not yet visited are generated afterwards, and then the whole list is
 * sorted, shifted, renumbered and output. CollectMessages sends each generator's errors and
 * warnings to both the log and the component's runtime messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.Types;
using cyrolor.FeatureEngine;
using cyrolor.FabToolPathGenerator;
using cyrolor.Utilities;
using cyrolor.ToolDataModels;
using cyrolor.DataModels;
using cyrolor.License;

namespace cyrolor.Components.Path
{
    public class BiesseAutoPathComponent : GH_Component
    {
        public BiesseAutoPathComponent()
            : base("Create Biesse Operations", "CBO", "Create Biesse CNC operations from extracted features with material auto-detection", "TalvidorRobot", "03 Path")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_Feature(), "Features", "F", "Extracted features from brep", GH_ParamAccess.list);
            pManager.AddParameter(new Params.Param_ToolDefinition(), "Tools", "T", "Available tool definitions", GH_ParamAccess.list);
            pManager.AddBrepParameter("MaterialBox", "MB", "Material box brep (pre-machining stock). Dimensions and thickness are auto-detected from bounding box.", GH_ParamAccess.item);
            // The origin number goes to MaterialBoxAnalyzer and into the material log line.
            pManager.AddIntegerParameter("Origin", "O", "Biesse origin number PUOS (1 or 5)", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("JigThickness", "JT", "Jig / spoilboard thickness (mm). Used as safety upper bound for cut depth.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Overcut", "OC", "Through-cut overcut depth (mm). Default 2.0 mm.", GH_ParamAccess.item, 2.0);

            // Indices 4 and 5 are JigThickness and Overcut. When these are left unconnected, their
            // registered defaults of 0.0 and 2.0 apply.
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_FabOperation(), "Operations", "Ops", "Generated fab operations (sorted for optimal machining order)", GH_ParamAccess.list);
            pManager.AddGenericParameter("Material", "Mat", "Auto-detected material definition (LX, LY, Thickness)", GH_ParamAccess.item);
            // One label is produced per operation, in the same order as Ops, so item i of each
            // list describes the same operation.
            pManager.AddTextParameter("ToolIDs", "TID", "Tool ID/name selected for each operation (parallel to Ops)", GH_ParamAccess.list);
            pManager.AddTextParameter("Logs", "L", "Processing logs", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without a licence the method returns before any SetData call, so every output stays
            // empty.
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            // ---- Inputs ----
            List<IFeatureBase> features = new List<IFeatureBase>();
            List<ToolDefinition> tools = new List<ToolDefinition>();
            Brep materialBox = null;
            int origin = 5;
            double jigThickness = 0.0;
            double overcut = 2.0;

            // A missing or empty value for any of the three required inputs stops the solve with a
            // warning and sets no outputs.
            if (!DA.GetDataList(0, features) || features == null || features.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }

            if (!DA.GetDataList(1, tools) || tools == null || tools.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools provided");
                return;
            }

            if (!DA.GetData(2, ref materialBox) || materialBox == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No material box provided");
                return;
            }

            // GetData leaves a local unchanged when it reads nothing, so the values initialised
            // above still apply in that case.
            DA.GetData(3, ref origin);
            DA.GetData(4, ref jigThickness);
            DA.GetData(5, ref overcut);

            // ---- Material analysis ----
            DataModels.MaterialDef material;
            // An exception from the analyzer becomes an Error message and ends the solve, so no
            // operations are produced without a material definition.
            try
            {
                material = Utilities.MaterialBoxAnalyzer.Analyze(materialBox, origin);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Material analysis failed: {ex.Message}");
                return;
            }

            double thickness = material.Thickness;

            // ---- Derive boardTopZ from Material Box ----
            BoundingBox materialBbox = materialBox.GetBoundingBox(true);
            // The board top is the highest Z of the stock's accurate bounding box. Only the
            // contour and hole generators receive it; the pocket, boss and step generators receive
            // just the thickness.
            double boardTopZ = materialBbox.Max.Z;

            // ---- Log material ----
            var logs = new List<string>();
            // This line stays at index 0, so the summary lines inserted later at indices 1 to 3
            // come directly after it.
            logs.Add($"Material: {material.Width:F1} x {material.Length:F1} x {thickness:F1} mm (Origin={origin})");

            // ---- Classify features ----
            var faceContours = features.OfType<FaceContourFeature>().ToList();
            var pockets = features.OfType<PocketFeature>().ToList();
            var holes = features.OfType<HoleFeature>().ToList();
            var bosses = features.OfType<BossFeature>().ToList();
            var steps = features.OfType<StepFeature>().ToList();

            logs.Add($"Features: {faceContours.Count} contours, {holes.Count} holes, " +
                     $"{pockets.Count} pockets, {bosses.Count} bosses, {steps.Count} steps");

            // ---- Hierarchical processing ----
            // For each contour: generate contour ops, then traverse child features by ParentFaceIndex
            var allOps = new List<FabOperation>();
            // These sets are keyed by feature Index and shared by every contour traversal and by
            // the orphan passes. Two features of one kind that share an Index are therefore
            // generated only once.
            var processedHoles = new HashSet<int>();
            var processedPockets = new HashSet<int>();
            var processedBosses = new HashSet<int>();

            // Contours are handled in input order. A hole or boss listing faces of two contours is
            // generated under whichever contour comes first.
            foreach (var contour in faceContours)
            {
                // 1. Generate this contour's operations
                var contourGen = new FabContourGenerator(contour, tools, thickness, jigThickness, boardTopZ, overcut);
                var contourOps = contourGen.GenerateOperations();
                CollectMessages(contourGen.errorMessages, contourGen.warningMessages, logs);
                allOps.AddRange(contourOps);

                if (contourOps.Count > 0)
                    logs.Add($"  Contour[{contour.Index}]: {contourOps.Count} ops ({string.Join(", ", contourOps.Select(o => o.OperationType))})");

                // 2. Recursive child processing: find features whose ParentFaceIndex matches
                //    this contour's BaseFaceIndex
                ProcessChildFeatures(contour.BaseFaceIndex, pockets, holes, bosses, steps,
                    tools, thickness, jigThickness, boardTopZ, overcut, allOps, logs, processedHoles, processedPockets, processedBosses);
            }

            // 3. Process remaining orphan features (not attached to any contour)
            foreach (var hole in holes)
            {
                if (processedHoles.Contains(hole.Index)) continue;
                // Only holes that no contour traversal has reached get here, using the same
                // generator arguments as attached holes.
                var gen = new FabHoleGenerator(hole, tools, thickness, jigThickness, boardTopZ, overcut);
                var ops = gen.GenerateOperations();
                CollectMessages(gen.errorMessages, gen.warningMessages, logs);
                allOps.AddRange(ops);
                processedHoles.Add(hole.Index);
                if (ops.Count > 0)
                    logs.Add($"  Hole[{hole.Index}] (orphan): {ops[0].OperationType}");
            }

            foreach (var pocket in pockets)
            {
                if (processedPockets.Contains(pocket.Index)) continue;
                // Orphan pockets are generated singly. Unlike attached pockets, their
                // BaseFacesIndices are not searched for nested features.
                var gen = new FabPocketGenerator(pocket, tools, thickness);
                var ops = gen.GenerateOperations();
                CollectMessages(gen.errorMessages, gen.warningMessages, logs);
                allOps.AddRange(ops);
                processedPockets.Add(pocket.Index);
                if (ops.Count > 0)
                    logs.Add($"  Pocket[{pocket.Index}] (orphan): {ops[0].OperationType}");
            }

            // ---- Sorting ----
            allOps = FabOperationSorter.Sort(allOps);

            // ---- Coordinate translation (World Point-Search → Local Origin PUOS) ----
            Point3d originPt = materialBbox.Min;
            // The vector is minus the stock's minimum X and Y, with Z left at zero. For example, a
            // box minimum of (120, 40, 5) gives (-120, -40, 0), so board height values are not
            // shifted.
            Vector3d translation = new Vector3d(-originPt.X, -originPt.Y, 0);
            FabOperationTranslator.Translate(allOps, translation);

            // ---- Sequence prefix on operation IDs ----
            for (int i = 0; i < allOps.Count; i++)
            {
                // Numbering happens after sorting, so the prefix follows machining order. For
                // example, the eighth operation with ID "pocket" becomes "op_007_pocket". D3 pads
                // to three digits, and an index of 1000 or more simply prints wider.
                allOps[i].OperationId = $"op_{i:D3}_{allOps[i].OperationId}";
            }

            // ---- Collect tool IDs ----
            var toolIds = new List<string>();
            foreach (var op in allOps)
            {
                // An operation without a tool yields the label "unknown (? d=0.0)".
                string toolName = op.Tool?.GetBiesseToolName() ?? "unknown";
                string toolType = op.Tool?.Physical.Type.ToString() ?? "?";
                double toolDiameter = op.Tool?.Physical.Diameter ?? 0;
                toolIds.Add($"{toolName} ({toolType} d={toolDiameter:F1})");
            }

            // ---- Output ----
            logs.Insert(1, $"Generated {allOps.Count} operations total");

            // Operations are counted per OperationType. For example, two of one type and one of
            // another produce "A=2, B=1".
            var opTypes = allOps.GroupBy(o => o.OperationType)
                .Select(g => $"{g.Key}={g.Count()}")
                .ToList();
            logs.Insert(2, "  Types: " + string.Join(", ", opTypes));

            // Distinct compares the full label strings, so one tool name paired with two different
            // types or diameters appears twice.
            var usedTools = toolIds.Distinct().ToList();
            logs.Insert(3, "  Tools used: " + string.Join(", ", usedTools));

            foreach (var log in logs)
            {
                if (log.StartsWith("Error"))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log);
            }

            var opsOutput = allOps.Select(op => new GH_FabOperation(op)).ToList();
            DA.SetDataList(0, opsOutput);
            DA.SetData(1, material);
            DA.SetDataList(2, toolIds);
            DA.SetDataList(3, logs);
        }

        /// <summary>
        /// Generates operations for every feature attached to one face, in a fixed order: pockets,
        /// then holes, then bosses, then steps. Pockets match on a single ParentFaceIndex, holes
        /// and bosses on membership in ParentFaceIndices, and steps on BaseFaceIndex. Each pocket
        /// is marked processed before its own base faces are searched, so reaching it again through
        /// a loop of face indices skips it, and recursion depth is bounded by the number of
        /// pockets.
        /// </summary>
        private void ProcessChildFeatures(int parentFaceIndex,
            List<PocketFeature> pocketFeatures, List<HoleFeature> holeFeatures,
            List<BossFeature> bossFeatures, List<StepFeature> stepFeatures,
            List<ToolDefinition> tools, double thickness, double jigThickness, double boardTopZ, double overcut,
            List<FabOperation> allOps,
            List<string> logs, HashSet<int> processedHoles, HashSet<int> processedPockets, HashSet<int> processedBosses)
        {
            // Pockets whose ParentFaceIndex == parentFaceIndex
            foreach (var pocket in pocketFeatures)
            {
                if (pocket.ParentFaceIndex != parentFaceIndex || processedPockets.Contains(pocket.Index))
                    continue;

                var gen = new FabPocketGenerator(pocket, tools, thickness);
                var ops = gen.GenerateOperations();
                CollectMessages(gen.errorMessages, gen.warningMessages, logs);
                allOps.AddRange(ops);
                processedPockets.Add(pocket.Index);
                if (ops.Count > 0)
                    logs.Add($"  Pocket[{pocket.Index}] -> {ops[0].OperationType} (parent face {parentFaceIndex})");

                // Recursive: pockets can nest infinitely
                // Use BaseFacesIndices to find grandchild features
                foreach (int baseFace in pocket.BaseFacesIndices)
                {
                    // The traversal is depth-first. A pocket's nested features are emitted before
                    // its sibling pockets and before the parent face's holes, although the later
                    // sort can reorder them.
                    ProcessChildFeatures(baseFace, pocketFeatures, holeFeatures, bossFeatures, stepFeatures,
                        tools, thickness, jigThickness, boardTopZ, overcut, allOps, logs, processedHoles, processedPockets, processedBosses);
                }
            }

            // Holes whose ParentFaceIndices contains this face
            foreach (var hole in holeFeatures)
            {
                if (!hole.ParentFaceIndices.Contains(parentFaceIndex) || processedHoles.Contains(hole.Index))
                    continue;

                // Attached holes use the same generator arguments as orphan holes, including jig
                // thickness, board top and overcut.
                var gen = new FabHoleGenerator(hole, tools, thickness, jigThickness, boardTopZ, overcut);
                var ops = gen.GenerateOperations();
                CollectMessages(gen.errorMessages, gen.warningMessages, logs);
                allOps.AddRange(ops);
                processedHoles.Add(hole.Index);
                if (ops.Count > 0)
                    logs.Add($"  Hole[{hole.Index}] -> {ops[0].OperationType} (parent face {parentFaceIndex})");
            }

            // Bosses whose ParentFaceIndices contains this face
            foreach (var boss in bossFeatures)
            {
                // Like a hole, a boss that lists several parent faces is generated only for the
                // first one visited.
                if (!boss.ParentFaceIndices.Contains(parentFaceIndex) || processedBosses.Contains(boss.Index))
                    continue;

                // Boss operations are added without a per-feature log line; only generator
                // messages reach the log.
                var gen = new FabBossGenerator(boss, tools, thickness);
                var ops = gen.GenerateOperations();
                CollectMessages(gen.errorMessages, gen.warningMessages, logs);
                allOps.AddRange(ops);
                processedBosses.Add(boss.Index);
            }

            // Steps (profile trim operations)
            foreach (var step in stepFeatures)
            {
                // Steps are matched only on BaseFaceIndex and are not recorded in any processed
                // set.
                if (step.BaseFaceIndex != parentFaceIndex)
                    continue;

                var gen = new FabStepGenerator(step, tools, thickness);
                var ops = gen.GenerateOperations();
                CollectMessages(gen.errorMessages, gen.warningMessages, logs);
                allOps.AddRange(ops);
            }
        }

        /// <summary>
        /// Errors are handled before warnings. The log copy carries an "Error: " or "Warning: "
        /// prefix, while the runtime message shows the raw text.
        /// </summary>
        private void CollectMessages(List<string> errors, List<string> warnings, List<string> logs)
        {
            foreach (var msg in errors) { logs.Add("Error: " + msg); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg); }
            foreach (var msg in warnings) { logs.Add("Warning: " + msg); AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg); }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon
        {
            get
            {
                // If the embedded resource is not found, the component shows no icon.
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-biesseautopath.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }
        /// <summary>
        /// Grasshopper uses this fixed GUID to recognise the component in saved definitions, so
        /// changing it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7a3b9c1d-e2f4-5678-9abc-def012345678");
    }
}
