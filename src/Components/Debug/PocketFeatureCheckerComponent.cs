/*
 * Filters a list of features down to pockets and reports each one as log text plus eight geometry
 * trees. These cover the boundary curves, the axis, the base curve moved to the opening, and the
 * face groups including the parent face. SolveInstance checks the license and reads the list. For
 * each item that is a pocket, it fills branch {pocketIndex} of every tree it has data for. The
 * counter advances only for pockets, so branches have no gaps. A summary branch after the last
 * pocket gives the input and pocket counts. The trees are built fresh per solution and set in
 * registration order at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using cyrolor.FeatureEngine;
using cyrolor.Params;
using cyrolor.Types;
using cyrolor.License;

namespace cyrolor.Components.Debug
{
    public class PocketFeatureCheckerComponent : GH_Component
    {
        public PocketFeatureCheckerComponent()
            : base("Check Pocket Features", "CheckPocketF",
                "Check Pocket Feature",
                "TalvidorRobot", "99 Debug")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access gives one solution the whole list, which the running pocket counter
            // depends on.
            pManager.AddParameter(new Param_Feature(), "Pocket Features", "PFs", "", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Every output shares the log's branch numbering, so branch {k} everywhere refers to
            // the same pocket.
            pManager.AddTextParameter("Logs", "L", "Logs and feature properties", GH_ParamAccess.tree);
            pManager.AddCurveParameter("BaseFaceCurve", "BFC", "Exterior boundary curve of base face", GH_ParamAccess.tree);
            pManager.AddCurveParameter("PocketEdgeLoopCurve", "EC", "Pocket edge loop curve (opening)", GH_ParamAccess.tree);
            pManager.AddVectorParameter("PocketAxis", "PA", "Pocket axis vector (opening to base)", GH_ParamAccess.tree);
            pManager.AddCurveParameter("OffsetedBaseFaceCurve", "OBC", "Base face curve translated to opening level", GH_ParamAccess.tree);
            pManager.AddBrepParameter("BaseFaces", "BF", "Base faces of pocket", GH_ParamAccess.tree);
            pManager.AddBrepParameter("OtherFaces", "OF", "Wall/other faces of pocket", GH_ParamAccess.tree);
            pManager.AddBrepParameter("AllFaces", "AF", "All faces of pocket", GH_ParamAccess.tree);
            pManager.AddBrepParameter("ParentFace", "PF", "Parent face containing the pocket", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }
            
            List<GH_Feature> features = new List<GH_Feature>();
            // A missing or empty list stops with a warning. A list of only nulls or non-pockets
            // passes and yields just the summary.
            if (!DA.GetDataList(0, features) || features == null || features.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }

            DataTree<string> logTree = new DataTree<string>();
            DataTree<Curve> baseFaceCurveTree = new DataTree<Curve>();
            DataTree<Curve> pocketEdgeLoopCurveTree = new DataTree<Curve>();
            DataTree<Vector3d> axisTree = new DataTree<Vector3d>();
            DataTree<Curve> offsetedBaseFaceCurveTree = new DataTree<Curve>();
            DataTree<Brep> baseFacesTree = new DataTree<Brep>();
            DataTree<Brep> otherFacesTree = new DataTree<Brep>();
            DataTree<Brep> allFacesTree = new DataTree<Brep>();
            DataTree<Brep> parentFaceTree = new DataTree<Brep>();

            int pocketIndex = 0;

            for (int i = 0; i < features.Count; i++)
            {
                var ghFeature = features[i];
                // Null wrappers and null values are skipped and do not consume a branch number.
                if (ghFeature == null || ghFeature.Value == null)
                    continue;

                var feature = ghFeature.Value;

                // Both the reported FeatureType and the actual class must be Pocket. A mismatch in
                // either skips the item with no log line.
                if (feature.FeatureType != FeatureType.Pocket)
                    continue;

                var pocket = feature as PocketFeature;
                if (pocket == null)
                    continue;

                // pocketIndex counts only accepted pockets. Inputs [hole, pocket, null, pocket]
                // give branches {0} and {1}, logged with Feature Index 1 and 3.
                GH_Path path = new GH_Path(pocketIndex);

                logTree.Add($"=== Pocket [{pocketIndex}] (Feature Index: {i}) ===", path);
                logTree.Add($"Index: {pocket.Index}", path);
                logTree.Add($"PocketType: {pocket.PocketType}", path);
                logTree.Add($"PocketShape: {pocket.PocketShape}", path);
                logTree.Add($"PocketBaseType: {pocket.PocketBaseShape}", path);
                logTree.Add($"HasIsland: {pocket.HasIsland}", path);
                logTree.Add($"MaxDepth: {pocket.maxDepth}", path);
                logTree.Add($"ParentFaceIndex: {pocket.ParentFaceIndex}", path);
                logTree.Add($"BaseFacesIndices: [{string.Join(", ", pocket.BaseFacesIndices)}]", path);
                logTree.Add($"OtherFacesIndices: [{string.Join(", ", pocket.OtherFacesIndices)}]", path);
                logTree.Add($"FaceIndices: [{string.Join(", ", pocket.FaceIndices)}]", path);
                logTree.Add($"PocketEdgeLoopIndices: [{string.Join(", ", pocket.PocketEdgeLoopIndices)}]", path);
                logTree.Add($"PocketEdgeLoopCurve: {(pocket.PocketEdgeLoopCurve != null ? "Present" : "NULL")}", path);
                logTree.Add($"ConnectedGeometryIndices: [{string.Join(", ", pocket.ConnectedGeometryIndices)}]", path);
                // Printed with the default BoundingBox text rather than rounded coordinates.
                logTree.Add($"BoundingBox: {pocket.BoundingBox}", path);


                // Output BaseFaceInnerLoopIsConcave
                if (pocket.BaseFaceInnerLoopIsConcave != null && pocket.BaseFaceInnerLoopIsConcave.Count > 0)
                {
                    // One line per base face; each entry j is itself a list and is joined into one
                    // bracketed row. An inner list with no entries prints as [].
                    for (int j = 0; j < pocket.BaseFaceInnerLoopIsConcave.Count; j++)
                    {
                        var concaveList = pocket.BaseFaceInnerLoopIsConcave[j];
                        logTree.Add($"  BaseFace[{j}] InnerLoopIsConcave: [{string.Join(", ", concaveList)}]", path);
                    }
                }

                // Output BaseFaceCurve
                if (pocket.BaseFaceCurve != null)
                    baseFaceCurveTree.Add(pocket.BaseFaceCurve, path);

                // Output PocketEdgeLoopCurve
                if (pocket.PocketEdgeLoopCurve != null)
                    pocketEdgeLoopCurveTree.Add(pocket.PocketEdgeLoopCurve, path);

                // Output PocketAxis
                if (pocket.PocketAxis != Vector3d.Unset)
                    axisTree.Add(pocket.PocketAxis, path);

                // Output OffsetedBaseFaceCurve
                if (pocket.OffsetedBaseFaceCurve != null)
                    offsetedBaseFaceCurveTree.Add(pocket.OffsetedBaseFaceCurve, path);

                // Output BaseFaces
                if (pocket.BaseFaces != null)
                {
                    // Null faces are skipped, so a branch here can hold fewer faces than the
                    // logged indices suggest. When a list is null or fully null, the branch is
                    // missing from that tree rather than empty.
                    foreach (var face in pocket.BaseFaces)
                    {
                        if (face != null)
                            baseFacesTree.Add(face, path);
                    }
                }

                // Output OtherFaces
                if (pocket.OtherFaces != null)
                {
                    foreach (var face in pocket.OtherFaces)
                    {
                        if (face != null)
                            otherFacesTree.Add(face, path);
                    }
                }

                // Output AllFaces
                if (pocket.AllFaces != null)
                {
                    foreach (var face in pocket.AllFaces)
                    {
                        if (face != null)
                            allFacesTree.Add(face, path);
                    }
                }

                // Output ParentFace
                if (pocket.ParentFace != null)
                    parentFaceTree.Add(pocket.ParentFace, path);

                // Advanced only after every tree for this pocket has been filled, so all of them
                // share the same branch number.
                pocketIndex++;
            }

            // After the loop pocketIndex equals the pocket count, so the summary takes the next
            // unused branch. Two pockets use {0} and {1}, and the summary goes to {2}.
            var summaryPath = new GH_Path(pocketIndex);
            logTree.Add("=== Summary ===", summaryPath);
            logTree.Add($"Total input features: {features.Count}", summaryPath);
            logTree.Add($"Total pocket features: {pocketIndex}", summaryPath);

            // Indices 0 to 8 must follow the order of registration in RegisterOutputParams, or
            // geometry would land in the wrong outputs.
            DA.SetDataTree(0, logTree);
            DA.SetDataTree(1, baseFaceCurveTree);
            DA.SetDataTree(2, pocketEdgeLoopCurveTree);
            DA.SetDataTree(3, axisTree);
            DA.SetDataTree(4, offsetedBaseFaceCurveTree);
            DA.SetDataTree(5, baseFacesTree);
            DA.SetDataTree(6, otherFacesTree);
            DA.SetDataTree(7, allFacesTree);
            DA.SetDataTree(8, parentFaceTree);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon
        {
            get
            {
                // Re-read on every access; null is returned when the resource is absent.
                Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.CheckPocketFeature.png");
                if (stream == null)
                    return null;
                return new Bitmap(stream);
            }
        }

        /// <summary>
        /// Saved definitions look the component up by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("ca2f9a1c-2fc1-4ce2-8e44-fe0ddb03f58b");
    }
}
