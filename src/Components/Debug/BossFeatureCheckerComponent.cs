/*
 * Grasshopper debug component that takes a list of features, keeps the bosses, and writes each
 * boss's properties as text lines plus its geometry into parallel data trees. Boss number n puts
 * its logs, base face, faces, wall faces, top faces and base curve on the same path {n}, so
 * branches line up across all six outputs. After the loop, a summary branch is added to the logs
 * on the path that follows the last boss. Solving stops with a runtime message, before any output
 * is set, when the license check fails or the input list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using cyrolor.FeatureEngine;
using cyrolor.Params;
using cyrolor.Types;

namespace cyrolor.Components.Debug
{
    public class BossFeatureCheckerComponent : GH_Component
    {
        public BossFeatureCheckerComponent()
            : base("Check Boss Features", "CheckBossF", "Check Boss Feature properties and geometries", "TalvidorRobot", "99 Debug")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // List access hands the whole feature list to a single SolveInstance call, which lets
            // bosses be numbered consecutively across the input.
            pManager.AddParameter(new Param_Feature(), "Boss Features", "BFs", "Features to check for bosses", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Each output is a tree with one branch per boss that was found. The logs tree also
            // has one extra summary branch.
            pManager.AddTextParameter("Logs", "L", "Logs and feature properties", GH_ParamAccess.tree);
            pManager.AddBrepParameter("BaseFace", "BF", "Base face of boss", GH_ParamAccess.tree);
            pManager.AddBrepParameter("WallFaces", "WF", "Wall faces of boss", GH_ParamAccess.tree);
            pManager.AddBrepParameter("AllFaces", "AF", "All faces of boss", GH_ParamAccess.tree);
            pManager.AddBrepParameter("TopFaces", "TF", "Top faces of boss", GH_ParamAccess.tree);
            pManager.AddCurveParameter("BossBaseCurve", "BC", "Inner loop curve where wall faces sit on base", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked before any input is read, so an unlicensed run outputs
            // nothing.
            if (!cyrolor.License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, cyrolor.License.LicenseManager.InvalidReason);
                return;
            }

            List<GH_Feature> features = new List<GH_Feature>();
            // An empty input list raises a warning and returns, leaving all outputs unset.
            if (!DA.GetDataList(0, features) || features == null || features.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }

            DataTree<string> logs = new DataTree<string>();
            DataTree<Brep> baseFaces = new DataTree<Brep>();
            DataTree<Brep> wallFaces = new DataTree<Brep>();
            DataTree<Brep> allFaces = new DataTree<Brep>();
            DataTree<Brep> topFaces = new DataTree<Brep>();
            DataTree<Curve> bossBaseCurves = new DataTree<Curve>();

            // bossIndex counts only the accepted bosses, so it can differ from the input index i.
            // For example, inputs [non-boss, boss, boss] give branches {0} and {1}, logged with
            // feature indices 1 and 2.
            int bossIndex = 0;

            for (int i = 0; i < features.Count; i++)
            {
                var ghFeature = features[i];
                if (ghFeature == null || ghFeature.Value == null)
                    continue;

                IFeatureBase feature = ghFeature.Value;

                // Kept only when both the type tag is Boss and the runtime type is BossFeature.
                if (feature.FeatureType != FeatureType.Boss)
                    continue;

                BossFeature boss = feature as BossFeature;
                if (boss == null)
                    continue;

                GH_Path path = new GH_Path(bossIndex);

                logs.Add($"=== Boss [{bossIndex}] (Feature Index: {i}) ===", path);
                logs.Add($"Index: {boss.Index}", path);
                logs.Add($"BossType: {boss.BossType}", path);
                logs.Add($"BossShape: {boss.BossShape}", path);
                logs.Add($"BaseFaceIndex: {boss.BaseFaceIndex}", path);
                logs.Add($"FaceIndices: [{string.Join(", ", boss.FaceIndices)}]", path);
                logs.Add($"WallFacesIndices: [{string.Join(", ", boss.WallFacesIndices)}]", path);
                logs.Add($"ConnectedGeometryIndices: [{string.Join(", ", boss.ConnectedGeometryIndices)}]", path);
                // A null collection is reported as count 0 rather than failing.
                logs.Add($"AllFaces count: {boss.AllFaces?.Count ?? 0}", path);
                logs.Add($"BaseFace: {(boss.BaseFace != null ? "Present" : "NULL")}", path);
                logs.Add($"TopFacesIndices: [{string.Join(", ", boss.TopFacesIndices)}]", path);
                logs.Add($"TopFaces count: {boss.TopFaces?.Count ?? 0}", path);
                logs.Add($"BossBaseCurve: {(boss.BossBaseCurve != null ? "Present" : "NULL")}", path);
                logs.Add($"BossSiblingFeatures count: {boss.BossSiblingFeatures?.Count ?? 0}", path);

                if (boss.BossSiblingFeatures != null && boss.BossSiblingFeatures.Count > 0)
                {
                    foreach (var sibling in boss.BossSiblingFeatures)
                    {
                        // Each sibling entry is logged by its key, along with the type tag of the
                        // sibling feature.
                        logs.Add($"  Sibling[{sibling.Key}]: {sibling.Value.FeatureType}", path);
                    }
                }

                logs.Add($"BoundingBox: {boss.BoundingBox}", path);

                if (boss.BaseFace != null)
                    baseFaces.Add(boss.BaseFace, path);

                if (boss.AllFaces != null)
                {
                    // Wall faces are chosen by position. AllFaces[k] is treated as the face whose
                    // index is FaceIndices[k], and it goes to WallFaces when that index is in
                    // WallFacesIndices. For example, with FaceIndices [7,8,9] and WallFacesIndices
                    // [8,9], items 1 and 2 are output. The bound check on FaceIndices.Count stops
                    // out-of-range reads when AllFaces is longer.
                    for (int faceIdx = 0; faceIdx < boss.AllFaces.Count; faceIdx++)
                    {
                        var face = boss.AllFaces[faceIdx];
                        // Null faces are left out of both AllFaces and WallFaces, so a branch can
                        // hold fewer items than FaceIndices.
                        if (face != null)
                        {
                            allFaces.Add(face, path);
                            if (faceIdx < boss.FaceIndices.Count && boss.WallFacesIndices.Contains(boss.FaceIndices[faceIdx]))
                                wallFaces.Add(face, path);
                        }
                    }
                }

                if (boss.TopFaces != null)
                {
                    foreach (var face in boss.TopFaces)
                    {
                        if (face != null)
                            topFaces.Add(face, path);
                    }
                }

                if (boss.BossBaseCurve != null)
                    bossBaseCurves.Add(boss.BossBaseCurve, path);

                // The counter advances only after a boss is fully written, so the next accepted
                // boss opens a fresh branch.
                bossIndex++;
            }

            // The summary path equals the number of bosses, so it never lands on a boss branch.
            // With no bosses it is {0}.
            GH_Path summaryPath = new GH_Path(bossIndex);
            logs.Add("=== Summary ===", summaryPath);
            logs.Add($"Total input features: {features.Count}", summaryPath);
            logs.Add($"Total boss features: {bossIndex}", summaryPath);

            // Output indices follow the order in which RegisterOutputParams registered them.
            DA.SetDataTree(0, logs);
            DA.SetDataTree(1, baseFaces);
            DA.SetDataTree(2, wallFaces);
            DA.SetDataTree(3, allFaces);
            DA.SetDataTree(4, topFaces);
            DA.SetDataTree(5, bossBaseCurves);
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // If the embedded icon resource is absent, null is returned instead of throwing.
                Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.CheckBossFeature.png");
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5979d9d4-d330-4a7b-8d6f-0110ea998163");
    }
}
