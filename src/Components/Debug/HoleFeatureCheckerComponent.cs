/*
 * Filters a list of features down to holes and exposes each hole's properties as log text and its
 * geometry as parallel trees, so curves, axis and faces can be previewed. SolveInstance checks the
 * license and reads the list. For every item that is a hole, it writes logs and geometry to branch
 * {holeIndex}, a counter that advances only for holes. A summary branch follows the last hole. All
 * six trees are built locally and set at the end, so nothing carries over between solutions.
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
    public class HoleFeatureCheckerComponent : GH_Component
    {
        public HoleFeatureCheckerComponent()
            : base("Check Hole Features", "CheckHoleF",
                "Check Hole Feature properties and geometries",
                "TalvidorRobot", "99 Debug")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Items arrive wrapped, and SolveInstance unwraps each one through its Value.
            pManager.AddParameter(new Param_Feature(), "Hole Features", "HFs", "Features to check for holes", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs 1 to 5 reuse the log branch numbers, so branch {k} in every output belongs
            // to the same hole.
            pManager.AddTextParameter("Logs", "L", "Logs and feature properties", GH_ParamAccess.tree);
            pManager.AddCurveParameter("HoleStartCurve", "SC", "Curve at the start end of the hole", GH_ParamAccess.tree);
            pManager.AddCurveParameter("HoleEndCurve", "EC", "Curve at the far end of the hole", GH_ParamAccess.tree);
            pManager.AddVectorParameter("HoleAxis", "HA", "Axis vector from start to end of hole", GH_ParamAccess.tree);
            pManager.AddBrepParameter("WallFaces", "WF", "Wall faces of hole (AllFaces)", GH_ParamAccess.tree);
            pManager.AddBrepParameter("BaseFace", "BF", "Base face of hole (if any)", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }
            
            List<GH_Feature> features = new List<GH_Feature>();
            // Reads by index 0 rather than by name. The warning covers only missing or empty
            // input.
            if (!DA.GetDataList(0, features) || features == null || features.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }

            DataTree<string> logTree = new DataTree<string>();
            DataTree<Curve> startCurveTree = new DataTree<Curve>();
            DataTree<Curve> endCurveTree = new DataTree<Curve>();
            DataTree<Vector3d> axisTree = new DataTree<Vector3d>();
            DataTree<Brep> wallFacesTree = new DataTree<Brep>();
            DataTree<Brep> baseFaceTree = new DataTree<Brep>();

            int holeIndex = 0;

            for (int i = 0; i < features.Count; i++)
            {
                var ghFeature = features[i];
                // Null wrappers and null values are skipped silently and do not use up a branch
                // number.
                if (ghFeature == null || ghFeature.Value == null)
                    continue;

                var feature = ghFeature.Value;

                // A feature must both report FeatureType.Hole and actually be a HoleFeature.
                // Failing either test skips it without any log line.
                if (feature.FeatureType != FeatureType.Hole)
                    continue;

                var hole = feature as HoleFeature;
                if (hole == null)
                    continue;

                // Because holeIndex counts only accepted holes, branches have no gaps. Inputs
                // [pocket, hole, hole] give branches {0} and {1}, logged with Feature Index 1 and
                // 2.
                GH_Path path = new GH_Path(holeIndex);

                logTree.Add($"=== Hole [{holeIndex}] (Feature Index: {i}) ===", path);
                logTree.Add($"Index: {hole.Index}", path);
                logTree.Add($"HoleType: {hole.HoleType}", path);
                logTree.Add($"HoleShape: {hole.HoleShape}", path);
                logTree.Add($"BaseFaceIndex: {hole.BaseFaceIndex}", path);
                logTree.Add($"FaceIndices: [{string.Join(", ", hole.FaceIndices)}]", path);
                logTree.Add($"WallFacesIndices: [{string.Join(", ", hole.WallFacesIndices)}]", path);
                logTree.Add($"ParentFaceIndices: [{string.Join(", ", hole.ParentFaceIndices)}]", path);
                logTree.Add($"ConnectedGeometryIndices: [{string.Join(", ", hole.ConnectedGeometryIndices)}]", path);
                logTree.Add($"AllFaces count: {hole.AllFaces?.Count ?? 0}", path);
                logTree.Add($"BaseFace: {(hole.BaseFace != null ? "Present" : "NULL")}", path);
                // Uses the default BoundingBox text, not the rounded format of the general
                // checker.
                logTree.Add($"BoundingBox: {hole.BoundingBox}", path);
                logTree.Add($"HoleStartCurve: {(hole.HoleStartCurve != null ? "Present" : "NULL")}", path);
                logTree.Add($"HoleEndCurve: {(hole.HoleEndCurve != null ? "Present" : "NULL")}", path);
                logTree.Add($"FaceAccessVectors count: {hole.FaceAccessVectors?.Count ?? 0}", path);

                // Each access vector gets its own indented line, numbered within this hole from 0.
                if (hole.FaceAccessVectors != null && hole.FaceAccessVectors.Count > 0)
                {
                    for (int j = 0; j < hole.FaceAccessVectors.Count; j++)
                    {
                        var vec = hole.FaceAccessVectors[j];
                        logTree.Add($"  AccessVector[{j}]: {vec}", path);
                    }
                }

                // Output wall faces
                if (hole.AllFaces != null)
                {
                    foreach (var face in hole.AllFaces)
                    {
                        // Null faces are dropped, so the faces in a WallFaces branch can be fewer
                        // than the logged AllFaces count.
                        if (face != null)
                            wallFacesTree.Add(face, path);
                    }
                }

                // A geometry tree gets a branch only when this hole has that item. A hole without
                // a base face has no branch {k} in BaseFace, while its log branch still exists.
                if (hole.BaseFace != null)
                    baseFaceTree.Add(hole.BaseFace, path);

                if (hole.HoleStartCurve != null)
                    startCurveTree.Add(hole.HoleStartCurve, path);

                if (hole.HoleEndCurve != null)
                    endCurveTree.Add(hole.HoleEndCurve, path);

                // Vector3d.Unset marks an axis that was never set, and such an axis is left out of
                // the output.
                if (hole.HoleAxis != Vector3d.Unset)
                    axisTree.Add(hole.HoleAxis, path);

                holeIndex++;
            }

            // After the loop holeIndex equals the number of holes, so the summary takes the next
            // free branch. Three holes fill {0} to {2} and the summary lands in {3}; with no holes
            // it lands in {0}.
            var summaryPath = new GH_Path(holeIndex);
            logTree.Add("=== Summary ===", summaryPath);
            logTree.Add($"Total input features: {features.Count}", summaryPath);
            logTree.Add($"Total hole features: {holeIndex}", summaryPath);

            // The output indices here must match the order of registration in
            // RegisterOutputParams.
            DA.SetDataTree(0, logTree);
            DA.SetDataTree(1, startCurveTree);
            DA.SetDataTree(2, endCurveTree);
            DA.SetDataTree(3, axisTree);
            DA.SetDataTree(4, wallFacesTree);
            DA.SetDataTree(5, baseFaceTree);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon
        {
            get
            {
                // Loaded on every access; a missing resource gives null.
                Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.CheckHoleFeature.png");
                if (stream == null)
                    return null;
                return new Bitmap(stream);
            }
        }

        /// <summary>
        /// Saved definitions find the component by this GUID, so it has to stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("05063086-c713-4f05-89da-294f608a7b7b");
    }
}
