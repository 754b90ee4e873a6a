/*
 * Turns a list of feature inputs into a text report, with one tree branch per input item, so
 * feature extraction results can be inspected inside Grasshopper. SolveInstance checks the
 * license, reads the list, and writes a header line for each item. It then adds the lines built by
 * GetFeatureProperties, which prints the shared IFeatureBase properties followed by a block chosen
 * by the concrete feature class. FormatIntList, FormatBoundingBox and FormatDictionary turn lists,
 * boxes and maps into single strings so that each property fits on one log line. Every solution
 * builds a fresh tree, and nothing is kept between runs.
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
    public class FeatureCheckerComponent : GH_Component
    {
        public FeatureCheckerComponent()
            : base("Check Features", "CheckF",
                "Check each Feature",
                "TalvidorRobot", "99 Debug")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // With list access, SolveInstance sees the whole list in one call, so the branch
            // numbers used below follow positions within that list.
            pManager.AddParameter(new Param_Feature(), "Features", "Fs", "", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Tree access lets each input feature get its own branch of log lines.
            pManager.AddTextParameter("Logs", "L", "Logs during feature extraction", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without a license the component stops with an error message and sets no output at
            // all.
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }
            
            List<IFeatureBase> features = new List<IFeatureBase>();
            // A missing, disconnected or empty input gives a warning and no output. A list that
            // holds only null items still passes this check and is reported item by item.
            if (!DA.GetDataList("Features", features) || features == null || features.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No features provided");
                return;
            }

            // Create a data tree to hold all logs
            DataTree<string> logTree = new DataTree<string>();

            for (int i = 0; i < features.Count; i++)
            {
                var feature = features[i];
                // Branch numbers follow input positions with nulls included, so log branch {i}
                // always describes input item i. For three inputs where the second is null, the
                // branches are {0}, {1} and {2}, and {1} holds only the NULL header.
                GH_Path path = new GH_Path(i);

                if (feature == null)
                {
                    logTree.Add($"=== Feature [{i}]: NULL ===", path);
                    continue;
                }

                logTree.Add($"=== Feature [{i}]: {feature.FeatureType} ===", path);

                // Get common properties logs
                var logs = GetFeatureProperties(feature);
                foreach (var log in logs)
                {
                    logTree.Add(log, path);
                }
            }

            // Output 0 is the only output and is set as a whole tree.
            DA.SetDataTree(0, logTree);
        }

        /// <summary>
        /// Builds the lines for one non-null feature: the four shared properties first, then the
        /// block for its class. Every line starts with two spaces so it reads as indented under the
        /// header line that SolveInstance adds.
        /// </summary>
        private List<string> GetFeatureProperties(IFeatureBase feature)
        {
            var logs = new List<string>();

            // Common IFeatureBase properties
            logs.Add($"  Index: {feature.Index}");
            logs.Add($"  FaceIndices: [{FormatIntList(feature.FaceIndices)}]");
            logs.Add($"  FeatureType: {feature.FeatureType}");
            logs.Add($"  ConnectedGeometryIndices: [{FormatIntList(feature.ConnectedGeometryIndices)}]");

            // Check feature type and get specific properties
            if (feature is FaceContourFeature faceContour)
            {
                logs.Add($"  OuterContourType: {faceContour.OuterContourType}");
                // Faces are reported only as Valid or Null, and face collections only by count,
                // with a null collection counted as 0. No geometry leaves this component.
                logs.Add($"  BaseFace: {(faceContour.BaseFace != null ? "Valid" : "Null")}");
                logs.Add($"  BaseFaceIndex: {faceContour.BaseFaceIndex}");
                logs.Add($"  AllFaces.Count: {faceContour.AllFaces?.Count ?? 0}");
                logs.Add($"  FaceAccessVectors.Count: {faceContour.FaceAccessVectors?.Count ?? 0}");
                logs.Add($"  BoundingBox: {FormatBoundingBox(faceContour.BoundingBox)}");
                logs.Add($"  IsCutableBySaw: {faceContour.IsCutableBySaw}");

            }
            else if (feature is HoleFeature hole)
            {
                logs.Add($"  HoleType: {hole.HoleType}");
                logs.Add($"  HoleShape: {hole.HoleShape}");
                logs.Add($"  BaseFace: {(hole.BaseFace != null ? "Valid" : "Null")}");
                logs.Add($"  BaseFaceIndex: {hole.BaseFaceIndex}");
                logs.Add($"  AllFaces.Count: {hole.AllFaces?.Count ?? 0}");
                logs.Add($"  WallFacesIndices: [{FormatIntList(hole.WallFacesIndices)}]");
                logs.Add($"  BoundingBox: {FormatBoundingBox(hole.BoundingBox)}");
                logs.Add($"  ParentFaceIndices: [{FormatIntList(hole.ParentFaceIndices)}]");
                logs.Add($"  FaceAccessVectors.Count: {hole.FaceAccessVectors?.Count ?? 0}");
                
            }
            else if (feature is PocketFeature pocket)
            {
                logs.Add($"  PocketType: {pocket.PocketType}");
                logs.Add($"  PocketBaseType: {pocket.PocketBaseShape}");
                logs.Add($"  PocketShape: {pocket.PocketShape}");
                logs.Add($"  BaseFaces.Count: {pocket.BaseFaces?.Count ?? 0}");
                logs.Add($"  BaseFacesIndices: [{FormatIntList(pocket.BaseFacesIndices)}]");
                logs.Add($"  OtherFaces.Count: {pocket.OtherFaces?.Count ?? 0}");
                logs.Add($"  OtherFacesIndices: [{FormatIntList(pocket.OtherFacesIndices)}]");
                logs.Add($"  AllFaces.Count: {pocket.AllFaces?.Count ?? 0}");
                logs.Add($"  BoundingBox: {FormatBoundingBox(pocket.BoundingBox)}");
                logs.Add($"  maxDepth: {pocket.maxDepth}");
                logs.Add($"  ParentFaceIndex: {pocket.ParentFaceIndex}");
            }
            else if (feature is SlotFeature slot)
            {
                logs.Add($"  SlotType: {slot.SlotType}");
                logs.Add($"  BaseFace: {(slot.BaseFace != null ? "Valid" : "Null")}");
                logs.Add($"  AllFaces.Count: {slot.AllFaces?.Count ?? 0}");
                logs.Add($"  BoundingBox: {FormatBoundingBox(slot.BoundingBox)}");
            }
            else if (feature is StepFeature step)
            {
                logs.Add($"  StepType: {step.StepType}");
                logs.Add($"  BaseFace: {(step.BaseFace != null ? "Valid" : "Null")}");
                logs.Add($"  BaseFaceIndex: {step.BaseFaceIndex}");
                logs.Add($"  WallFaces.Count: {step.WallFaces?.Count ?? 0}");
                logs.Add($"  WallFacesIndices: [{FormatIntList(step.WallFacesIndices)}]");
                logs.Add($"  AllFaces.Count: {step.AllFaces?.Count ?? 0}");
                logs.Add($"  BaseAndWallFacesPairIndices: {FormatDictionary(step.BaseAndWallFacesPairIndices)}");
                logs.Add($"  BoundingBox: {FormatBoundingBox(step.BoundingBox)}");
            }
            else if(feature is BossFeature boss)
            {
                logs.Add($"  BossType: {boss.BossType}");
                logs.Add($"  BaseFace: {(boss.BaseFace != null ? "Valid" : "Null")}");
                logs.Add($"  BaseFaceIndex: {boss.BaseFaceIndex}");
                logs.Add($"  AllFaces.Count: {boss.AllFaces?.Count ?? 0}");
                logs.Add($"  WallFacesIndices: [{FormatIntList(boss.WallFacesIndices)}]");
                logs.Add($"  BoundingBox: {FormatBoundingBox(boss.BoundingBox)}");
            }
            else
            {
                // The pattern checks above run in order and the first match wins. This branch is
                // reached by any IFeatureBase outside the six matched classes, which then gets
                // only the shared properties.
                logs.Add($"  (Unknown feature type)");
            }
            return logs;
        }

        /// <summary>
        /// Keeps a null list apart from an empty one: null prints as [Null] and empty as [] once
        /// the caller adds brackets. A list of 3, 7 and 12 prints as 3, 7, 12.
        /// </summary>
        private string FormatIntList(List<int> list)
        {
            if (list == null)
                return "Null";
            if (list.Count == 0)
                return "";
            return string.Join(", ", list);
        }

        private string FormatBoundingBox(BoundingBox bb)
        {
            // An invalid box, such as an unset or empty one, gets a label instead of unset
            // coordinates.
            if (!bb.IsValid)
                return "Invalid/Empty";
            // Coordinates are rounded to two decimals in the current culture's number format. A
            // box from (0,0,0) to (10.5,2,3) prints Min(0.00, 0.00, 0.00) Max(10.50, 2.00, 3.00).
            return $"Min({bb.Min.X:F2}, {bb.Min.Y:F2}, {bb.Min.Z:F2}) Max({bb.Max.X:F2}, {bb.Max.Y:F2}, {bb.Max.Z:F2})";
        }

        private string FormatDictionary(Dictionary<int, List<int>> dict)
        {
            // Null and empty both print {}, so the log cannot tell those two cases apart.
            if (dict == null || dict.Count == 0)
                return "{}";

            var pairs = new List<string>();
            foreach (var kvp in dict)
            {
                // Each value goes through FormatIntList, so key 2 mapped to 5 and 6 plus key 4
                // mapped to an empty list prints {2: [5, 6], 4: []}. Pairs follow the dictionary's
                // enumeration order.
                pairs.Add($"{kvp.Key}: [{FormatIntList(kvp.Value)}]");
            }
            return "{" + string.Join(", ", pairs) + "}";
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Reads the embedded icon on every access. A missing resource gives null instead
                // of throwing.
                Stream stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.CheckAllFeatures.png");
                if (stream == null)
                    return null;
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// Grasshopper stores this GUID in saved definitions to identify the component, so changing
        /// it leaves existing files unable to find it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3161bf51-729a-4ced-864f-3c4b40d7a276");
    }
}
