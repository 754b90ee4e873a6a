/*
 * Converts trees of extracted features into the GeometrySet consumed by NestISO and also exposes
 * each geometry category as its own tree for preview. Sheet rectangles are required; features and
 * pad positions are optional. Each feature branch is paired with a sheet path by position. Every
 * non-null feature goes to a single GeometrySetBuilder, which accumulates geometry trees and
 * warnings across all branches. After the loop, the builder's trees are packed into the
 * GeometrySet together with the input sheets and pad positions, and the same categories are also
 * sent to outputs 2 to 10.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using cyrolor.Params;
using cyrolor.Types;
using cyrolor.DataModels;

namespace cyrolor.Components.Generate
{
    public class FeatureGeometryCollectorComponent : GH_Component
    {
        public FeatureGeometryCollectorComponent()
            : base("Feature Geometry Collector", "FeatGeoColl",
                "Convert Features into a GeometrySet for NestISO",
                "TalvidorRobot", "04 Generate") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddRectangleParameter("Sheets", "Sh", "Nesting sheet rectangles (tree: branches=sheets)", GH_ParamAccess.tree);
            // Features are matched to Sheets by branch order, not by equal path values, so both
            // trees must list their branches in the same sheet order.
            pManager.AddParameter(new Param_Feature(), "Features", "F", "Extracted features from ExtractBFeatures (tree: one branch per sheet, matching Sheets tree)", GH_ParamAccess.tree);
            pManager.AddPointParameter("PadPositions", "PP", "Suction pad positions per sheet (tree: up to 32 points per branch, rail-major order: R1P1..R1P4, R2P1..R2P4, ..., R8P1..R8P4)", GH_ParamAccess.tree);
            // Features and PadPositions may be unconnected; the solve then yields a GeometrySet
            // holding sheets only.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GeometrySet(), "GeometrySet", "Geo", "Collected geometry set", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Geometry summary", GH_ParamAccess.item);
            pManager.AddCurveParameter("CutLines", "CL", "Cut lines/curves grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddCurveParameter("BottomCutLines", "BCL", "Bottom-face cut lines/curves grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddCurveParameter("RouteCurves", "RC", "Routing curves grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddPointParameter("DrillPoints", "DP", "Drill positions grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddVectorParameter("DrillNormals", "DN", "Drill normals grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Surfaces", "Srf", "Pocket surfaces grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddCircleParameter("TopCircles", "TC", "Top-face circles grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddCircleParameter("BottomCircles", "BC", "Bottom-face circles grouped by sheet path", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Geometry", "G", "All geometries produced per feature, grouped by input feature path (debug/visualization)", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            GH_Structure<GH_Rectangle> sheets;
            GH_Structure<GH_Feature> features;
            GH_Structure<GH_Point> padPositions;

            // A missing or branchless Sheets tree stops the solve with a warning and no outputs.
            if (!DA.GetDataTree(0, out sheets) || sheets.PathCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No sheet rectangles provided");
                return;
            }

            // These optional reads are unchecked; a null features tree is replaced by an empty
            // path list, and a null pads tree by an empty structure below.
            DA.GetDataTree(1, out features);
            DA.GetDataTree(2, out padPositions);

            var builder = new GeometrySetBuilder();

            var sheetPaths = sheets.Paths;
            // With no features the loop does not run, and the builder's trees receive nothing.
            var featPaths = features?.Paths ?? new List<GH_Path>();

            for (int i = 0; i < featPaths.Count; i++)
            {
                var featPath = featPaths[i];
                if (features == null) continue;
                var branch = features.get_Branch(featPath);
                if (branch == null) continue;
                // The i-th feature branch uses the i-th sheet path. For example, feature branches
                // {0;0},{0;1} with sheets {0},{1} send the features of {0;1} to sheet {1}. Feature
                // branches beyond the sheet count fall back to their own path as the sheet path.
                var sheetPath = i < sheetPaths.Count ? sheetPaths[i] : featPath;
                int fi = 0;
                foreach (var featWrap in branch)
                {
                    // fi is advanced for null items too, so each inner path keeps the item's
                    // original index: items [f, null, g] give indices 0 and 2.
                    if (featWrap == null || featWrap.Value == null)
                    {
                        fi++;
                        continue;
                    }
                    // The inner path is the feature path with the item index appended, e.g. branch
                    // {0;1} item 3 gives {0;1;3}. The builder receives it together with the sheet
                    // path for each feature.
                    var innerPath = featPath.AppendElement(fi);
                    builder.Process(featWrap.Value, sheetPath, innerPath);
                    fi++;
                }
            }

            // Warnings are collected by the builder over all features and reported only once
            // processing is complete.
            foreach (var w in builder.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            // Sheets is the input tree itself, so sheet branches keep their original paths, while
            // the other categories carry the sheet paths chosen in the loop.
            var geoSet = new GeometrySet
            {
                Sheets          = sheets,
                CutLines        = builder.CutLines,
                BottomCutLines  = builder.BottomCutLines,
                RouteCurves     = builder.RouteCurves,
                DrillPoints     = builder.DrillPoints,
                DrillNormals    = builder.DrillNormals,
                Surfaces        = builder.Surfaces,
                TopCircles      = builder.TopCircles,
                BottomCircles   = builder.BottomCircles,
                PadPositions    = padPositions ?? new GH_Structure<GH_Point>(),
            };

            DA.SetData(0, new GH_GeometrySet(geoSet));
            DA.SetData(1, geoSet.GetSummary());
            DA.SetDataTree(2, builder.CutLines);
            DA.SetDataTree(3, builder.BottomCutLines);
            DA.SetDataTree(4, builder.RouteCurves);
            DA.SetDataTree(5, builder.DrillPoints);
            DA.SetDataTree(6, builder.DrillNormals);
            DA.SetDataTree(7, builder.Surfaces);
            DA.SetDataTree(8, builder.TopCircles);
            DA.SetDataTree(9, builder.BottomCircles);
            // GeometryOutput is exposed only here and is not part of the GeometrySet.
            DA.SetDataTree(10, builder.GeometryOutput);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.FeatureGeometryCollector.png");
                return stream != null ? new System.Drawing.Bitmap(stream) : null;
            }
        }

        /// <summary>
        /// Saved definitions identify the component by this GUID, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a1b2c3d4-e5f6-7890-abcd-200000000010");
    }
}
