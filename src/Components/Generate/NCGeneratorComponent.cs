/*
 * Turns a tree of tool-path planes into NC code and KRL motion lines, one output branch per solid,
 * and can write each solid's result to a zip archive. SolveInstance groups the input branches by
 * solid. For each solid it builds a post-processed model tree once and shares it between the
 * rotation-jump check and the KRL writer. It then splits the planes into cut segments and
 * point-to-point transitions, generates one cut file per segment, and combines them into the NC
 * text. Saving happens only when Save is true and a folder path is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

using cyrolor.ToolDataModels;
using cyrolor.ToolPathGenerator;
using cyrolor.Types;
using cyrolor.Utilities;

namespace cyrolor.Components.Generate {
    public class NCGeneratorComponent : GH_Component {
        /// <summary>
        /// Limit in degrees for the change in A, B or C between two consecutive models before a
        /// warning is raised. The comparison is strict, so a change of exactly 45.0 passes.
        /// </summary>
        private const double SuddenChangeThreshold = 45.0;
        public NCGeneratorComponent() : base("Generate KUKA.CNC Code", "KCNC", "Generate KUKA CNC code from plane list", "TalvidorRobot", "04 Generate") {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager) {
            pManager.AddParameter(new cyrolor.Params.Param_ToolPathPlane(), "ToolPathPlanes", "TPP", "ToolPathPlaneModel", GH_ParamAccess.tree);
            pManager.AddTextParameter("FileName", "FN", "File name", GH_ParamAccess.item, "test");
            pManager.AddParameter(new cyrolor.Params.Param_ToolDefinition(), "Tools", "T", "List of Tools\nツール", GH_ParamAccess.list);
            pManager.AddBooleanParameter("FixSingularities", "Fix", "Fix singularities", GH_ParamAccess.item, false);
            pManager.AddTextParameter("FolderPath", "FP", "Folder path to save <FileName>.zip (<FileName>_<i>.zip per solid when there are several)", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Save", "S", "Press button to save the zip", GH_ParamAccess.item, false);

            // Inputs 0 (planes) and 2 (tools) stay required. A missing tool list still only
            // produces a warning in SolveInstance.
            pManager[1].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
            pManager.AddTextParameter("NCCode", "NC", "NC Code per Brep — cut segments interleaved with SPTP transition lines", GH_ParamAccess.tree);
            pManager.AddTextParameter("KRL", "KRL", "KRL per Brep (tree: branch {i} = Brep[i])", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA) {
            // The licence check comes first, so an unlicensed run sets no outputs at all.
            if (!cyrolor.License.LicenseManager.IsLicensed) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, cyrolor.License.LicenseManager.InvalidReason);
                return;
            }
            var displayTools = new List<ToolDefinition>();
            // An empty or missing tool list does not stop the solve; the empty list is passed on
            // to cut-file generation.
            if (!DA.GetDataList("Tools", displayTools) || displayTools == null || displayTools.Count == 0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools provided");
            }

            GH_Structure<GH_ToolPathPlane> planeModelTree;
            string fileName = string.Empty;
            string folderPath = string.Empty;
            bool save = false;
            bool fixSingularities = false;

            // Without a readable plane tree the component returns before any output is set.
            if (!DA.GetDataTree(0, out planeModelTree)) {
                return;
            }

            // If an optional input yields nothing, the local default stays in place. An empty
            // folderPath later disables saving.
            DA.GetData(1, ref fileName);
            DA.GetData(3, ref fixSingularities);
            DA.GetData(4, ref folderPath);
            DA.GetData(5, ref save);

            var planeModelBranches = new Dictionary<int, GH_Structure<GH_ToolPathPlane>>();
            foreach (var path in planeModelTree.Paths) {
                // A path with two or more indices is grouped by its first index, so {2;0} and
                // {2;1} both go to solid 2. A single-index path such as {5} is treated as solid 0.
                int brepIndex = path.Indices.Length > 1 ? path.Indices[0] : 0;
                if (!planeModelBranches.ContainsKey(brepIndex)) {
                    planeModelBranches[brepIndex] = new GH_Structure<GH_ToolPathPlane>();
                }
                foreach (var item in planeModelTree.get_Branch(path)) {
                    // Items keep their original full path, so each solid's sub-tree still holds
                    // its per-segment branches in input order.
                    planeModelBranches[brepIndex].Append(item, path);
                }
            }

            var ncOut = new DataTree<string>();
            var krlTree = new DataTree<string>();
            // Solids are processed in ascending index order, and output branch {i} holds solid i.
            foreach (var pair in planeModelBranches.OrderBy(k => k.Key)) {
                int brepIdx = pair.Key;
                var solidPlanes = pair.Value;
                var path = new GH_Path(brepIdx);

                // The model tree is built from the whole solid, including its point-to-point
                // planes. It is reused by both the rotation check and the KRL writer.
                var modelTree = NCCodeUtility.BuildAndPostProcessModelTree(solidPlanes, fixSingularities);
                CheckSuddenRotationChanges(modelTree, this);

                var (cutSubTrees, ptpSegments) = NCCodeUtility.SplitByPtp(solidPlanes);
                // If the split finds no segments, an empty segment is added so at least one cut
                // file (cut1.nc) is still produced.
                if (ptpSegments.Count == 0)
                    ptpSegments.Add(new PtpSegment());

                var cutContents = new List<string>();
                var cutFileNames = new List<string>();
                for (int s = 0; s < ptpSegments.Count; s++) {
                    // Each segment s gets machine id cut{s+1} and file name cut{s+1}.nc. These
                    // names are shared by the NC text, the cell program and the zip entries.
                    string machineId = $"cut{s + 1}";
                    cutFileNames.Add($"cut{s + 1}.nc");
                    cutContents.Add(NCCodeUtility.GenerateCutFileContent(ptpSegments[s], displayTools, machineId, fixSingularities, 15000.0));
                }

                ncOut.Add(NCCodeUtility.BuildCombinedNCCode(cutSubTrees, ptpSegments, cutContents), path);

                List<string> krlString = WriteKRLStringFromToolPathPlaneModel(solidPlanes, fixSingularities, modelTree);
                krlTree.AddRange(krlString, path);

                // Saving runs once per solid; with several solids each archive takes the solid's
                // index, so none overwrites another.
                if (save && !string.IsNullOrEmpty(folderPath)) {
                    var segmentsForZip = new List<(string fileName, string content)>();
                    for (int s = 0; s < cutFileNames.Count; s++) {
                        segmentsForZip.Add((cutFileNames[s], cutContents[s]));
                    }

                    try {
                        string cellSrc = NCCodeUtility.GenerateTestSrc(cutSubTrees, cutFileNames, ptpSegments);
                        string cellDat = NCCodeUtility.GetTestDatContent();
                        // With more than one solid the archive name carries the solid index, for
                        // example test_3.zip. A single solid gives test.zip.
                        string zipName = planeModelBranches.Count > 1 ? $"{fileName}_{brepIdx}.zip" : $"{fileName}.zip";
                        NCCodeUtility.SaveAsSrcZip(folderPath, zipName, cellSrc, cellDat, segmentsForZip, "test.src", "test.dat");
                    } catch (System.Exception saveEx) {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, saveEx.Message);
                    }
                }
            }

            DA.SetDataTree(0, ncOut);
            DA.SetDataTree(1, krlTree);
        }

        /// <summary>
        /// Walks the plane branches in the same order as modelTree, so models[j] must match the
        /// j-th plane that is neither null nor a tool change. j advances only for those planes,
        /// which keeps the two lists aligned.
        /// </summary>
        private static List<string> WriteKRLStringFromToolPathPlaneModel(GH_Structure<GH_ToolPathPlane> planeModelTree, bool fixSingularities, List<List<GCodeModel>> modelTree) {
            var krlStrings = new List<string>();
            int branchIndex = 0;
            foreach (var path in planeModelTree.Paths) {
                var branch = planeModelTree.get_Branch(path);
                var models = modelTree[branchIndex++];
                int j = 0;
                foreach (var gh in branch) {
                    if (gh?.Value == null || gh.Value.ToolPathType == ToolPathType.ToolChange) continue;
                    var p = gh.Value.ToolPathPlane;
                    var m = models[j++];
                    // The position comes from the raw plane origin. A, B and C come from the
                    // post-processed model, so any singularity fix is reflected in the
                    // orientation. "{{" is a literal brace, and the closing brace is appended
                    // separately.
                    krlStrings.Add(string.Format(CultureInfo.InvariantCulture, "LIN {{X {0:F4}, Y {1:F4}, Z {2:F4}, A {3:F4}, B {4:F4}, C {5:F4}",
                        p.OriginX, p.OriginY, p.OriginZ, m.A, m.B, m.C) + "}");
                }
            }
            return krlStrings;
        }

        /// <summary>
        /// Compares each model only with the previous one in the same branch, axis by axis, using
        /// absolute differences. For example, A going from 10 to 60 gives ΔA=50 and a warning;
        /// reported step i is the index of the later model.
        /// </summary>
        private static void CheckSuddenRotationChanges(List<List<GCodeModel>> modelTree, GH_Component component) {
            int branchIndex = 0;
            foreach (var branch in modelTree) {
                for (int i = 1; i < branch.Count; i++) {
                    var prev = branch[i - 1];
                    var curr = branch[i];
                    double dA = System.Math.Abs(curr.A - prev.A);
                    double dB = System.Math.Abs(curr.B - prev.B);
                    double dC = System.Math.Abs(curr.C - prev.C);
                    if (dA > SuddenChangeThreshold || dB > SuddenChangeThreshold || dC > SuddenChangeThreshold) {
                        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Sudden rotation change at branch {branchIndex}, step {i}: " +
                            $"ΔA={dA:F1}° ΔB={dB:F1}° ΔC={dC:F1}°");
                    }
                }
                branchIndex++;
            }
        }


        /// <summary>
        /// Wraps one G1 line per plane between a "%", "G90 G54" header and an "M30", "%" footer.
        /// Angles are computed directly from each plane rather than from a post-processed model.
        /// </summary>
        private static StringBuilder WriteGCodeStrings(GH_Structure<GH_Plane> planeTree) {
            var result = new StringBuilder();
            result.AppendLine("%");
            result.AppendLine("G90 G54");

            foreach (var path in planeTree.Paths) {
                var branch = planeTree.get_Branch(path);
                foreach (var gh in branch) {
                    Plane plane = gh.Value;
                    NCCodeUtility.PlaneToKukaABC(plane, out var a, out var b, out var c);
                    result.AppendLine(FormattableString.Invariant($"G1 X{plane.OriginX:F4} Y{plane.OriginY:F4} Z{plane.OriginZ:F4} A{a:F4} B{b:F4} C{c:F4}"));
                }
            }

            result.AppendLine("M30");
            result.AppendLine("%");
            return result;
        }

        private static List<string> WriteKRLString(GH_Structure<GH_Plane> planeTree) {
            var krlStrings = new List<string>();

            foreach (var path in planeTree.Paths) {
                var branch = planeTree.get_Branch(path);
                foreach (var gh in branch) {
                    Plane plane = gh.Value;
                    NCCodeUtility.PlaneToKukaABC(plane, out var a, out var b, out var c);
                    // Same LIN format as the model-based writer, but the angles come straight from
                    // each plane and E1–E4 are written as fixed zeros.
                    string str = string.Format(CultureInfo.InvariantCulture, "LIN {{X {0:F4}, Y {1:F4}, Z {2:F4}, A {3:F4}, B {4:F4}, C {5:F4}, E1 0, E2 0, E3 0, E4 0}}", plane.OriginX, plane.OriginY, plane.OriginZ, a, b, c);
                    krlStrings.Add(str);
                }
            }

            return krlStrings;
        }


        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon {
            get {
                // Returns null when the embedded icon resource cannot be found.
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.GenerateKukaCNC.png");
                if (stream == null) {
                    return null;
                }
                return new Bitmap(stream);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d7a7cdbd-a54e-403f-9727-deb9bf839f9f");
    }
}
