/*
 * Grasshopper debug component that filters a feature list down to face-contour features and
 * reports each one as text lines plus geometry in parallel trees. Contour number n places its
 * logs, exterior curve, base face, faces and interior curves on path {n}, so the five outputs
 * match branch by branch. A summary branch follows the last contour in the logs. A failed license
 * check or an empty input ends solving with a runtime message and no outputs.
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
    public class FaceContourFeatureCheckerComponent : GH_Component
    {
        public FaceContourFeatureCheckerComponent()
            : base("Check FaceContour Features", "CheckContourF", "Check FaceContour Feature", "TalvidorRobot", "99 Debug")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // List access gives SolveInstance the whole list at once, so contours are numbered
            // consecutively over all inputs.
            pManager.AddParameter(new Param_Feature(), "FaceContour Features", "CFs", "", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Logs and feature properties", GH_ParamAccess.tree);
            pManager.AddCurveParameter("FaceExteriorCurve", "EC", "Exterior boundary curve of face", GH_ParamAccess.tree);
            pManager.AddBrepParameter("BaseFace", "BF", "Base face of contour", GH_ParamAccess.tree);
            pManager.AddBrepParameter("AllFaces", "AF", "All faces of contour", GH_ParamAccess.tree);
            pManager.AddCurveParameter("FaceInteriorCurves", "IC", "Interior loop curves of face (holes/islands)", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked before input is read, so nothing is produced when it fails.
            if (!cyrolor.License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, cyrolor.License.LicenseManager.InvalidReason);
                return;
            }

            List<GH_Feature> features = new List<GH_Feature>();
            // An empty input raises a warning and sets no output.
            if (!DA.GetDataList(0, features) || features == null || features.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }

            DataTree<string> logs = new DataTree<string>();
            DataTree<Curve> faceExteriorCurves = new DataTree<Curve>();
            DataTree<Brep> baseFaces = new DataTree<Brep>();
            DataTree<Brep> allFaces = new DataTree<Brep>();
            DataTree<Curve> faceInteriorCurves = new DataTree<Curve>();

            // contourIndex counts only accepted contours, so skipped nulls and other feature types
            // leave no gaps in branch numbers. For example, inputs [contour, other, contour] give
            // paths {0} and {1}, logged with feature indices 0 and 2.
            int contourIndex = 0;

            for (int i = 0; i < features.Count; i++)
            {
                var ghFeature = features[i];
                if (ghFeature == null || ghFeature.Value == null)
                    continue;

                IFeatureBase feature = ghFeature.Value;

                // Kept only when both the type tag is FaceContour and the runtime type is
                // FaceContourFeature.
                if (feature.FeatureType != FeatureType.FaceContour)
                    continue;

                FaceContourFeature contour = feature as FaceContourFeature;
                if (contour == null)
                    continue;

                GH_Path path = new GH_Path(contourIndex);

                logs.Add($"=== FaceContour [{contourIndex}] (Feature Index: {i}) ===", path);
                logs.Add($"Index: {contour.Index}", path);
                logs.Add($"BaseFaceIndex: {contour.BaseFaceIndex}", path);
                logs.Add($"OuterContourType: {contour.OuterContourType}", path);
                logs.Add($"IsCutableBySaw: {contour.IsCutableBySaw}", path);
                logs.Add($"FaceIndices: [{string.Join(", ", contour.FaceIndices)}]", path);
                logs.Add($"ConnectedGeometryIndices: [{string.Join(", ", contour.ConnectedGeometryIndices)}]", path);
                logs.Add($"FaceExteriorCurve: {(contour.FaceExteriorCurve != null ? "Present" : "NULL")}", path);
                // Only the count of interior curves is logged. A null list reads as 0.
                logs.Add($"FaceInteriorCurves: {contour.FaceInteriorCurves?.Count ?? 0}", path);
                logs.Add($"BoundingBox: {contour.BoundingBox}", path);

                if (contour.FaceAccessVectors != null && contour.FaceAccessVectors.Count > 0)
                {
                    // Each access vector is logged with its position in the list and its
                    // bidirectional flag, so entries can be matched to the list by index.
                    for (int avIdx = 0; avIdx < contour.FaceAccessVectors.Count; avIdx++)
                    {
                        var av = contour.FaceAccessVectors[avIdx];
                        logs.Add($"  AccessVector[{avIdx}]: {av.AccessVector} (Bidirectional: {av.isBidirectional})", path);
                    }
                }

                if (contour.BaseFace != null)
                    baseFaces.Add(contour.BaseFace, path);

                if (contour.AllFaces != null)
                {
                    foreach (var face in contour.AllFaces)
                    {
                        // Null faces are dropped, so the AllFaces branch may be shorter than
                        // FaceIndices.
                        if (face != null)
                            allFaces.Add(face, path);
                    }
                }

                if (contour.FaceExteriorCurve != null)
                    faceExteriorCurves.Add(contour.FaceExteriorCurve, path);

                if (contour.FaceInteriorCurves != null)
                {
                    foreach (var interiorCurve in contour.FaceInteriorCurves)
                    {
                        // Null interior curves are skipped, so the curve branch can hold fewer
                        // items than the logged count.
                        if (interiorCurve != null)
                            faceInteriorCurves.Add(interiorCurve, path);
                    }
                }

                // The counter moves on only after a contour is written, so each contour gets its
                // own branch.
                contourIndex++;
            }

            // The summary path equals the number of contours, so it never overlaps a contour
            // branch. It is {0} when none were found.
            GH_Path summaryPath = new GH_Path(contourIndex);
            logs.Add("=== Summary ===", summaryPath);
            logs.Add($"Total input features: {features.Count}", summaryPath);
            logs.Add($"Total contour features: {contourIndex}", summaryPath);

            // Output indices follow the order of registration in RegisterOutputParams.
            DA.SetDataTree(0, logs);
            DA.SetDataTree(1, faceExteriorCurves);
            DA.SetDataTree(2, baseFaces);
            DA.SetDataTree(3, allFaces);
            DA.SetDataTree(4, faceInteriorCurves);
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // A missing embedded icon resource returns null instead of throwing.
                Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.CheckFaceContourFeature.png");
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// Saved definitions find the component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b3e1d4f2-a7c5-4e89-b021-6d9f3a8c5e70");
    }
}
