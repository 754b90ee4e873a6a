/*
 * Combines an ordered list of GeometrySets into one, tagging every geometry item with the position
 * of its source set as a new last path element. SolveInstance drops null inputs and passes a lone
 * set through as a copy. Otherwise it builds a new set flagged HasGroups, whose sheets and pad
 * positions come from the first input only. Every geometry tree of every input is then copied
 * branch by branch through AppendWithGroupIndex. SheetsMatch only raises a warning when a later
 * set declares a different sheet layout; it never stops the merge.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using cyrolor.DataModels;
using cyrolor.License;
using cyrolor.Params;
using cyrolor.Types;

namespace cyrolor.Components.Generate
{
    /// <summary>
    /// Merges multiple GeometrySets into one, using tree-path group indices so the
    /// downstream NestISO preprocessor can insert M211/M212 stops between
    /// groups (HasGroups=true + InsertStops=true).
    ///
    /// Per-sheet composition: each input GS's geometry under sheet path [i] is
    /// re-rooted to path [i, gIdx_for_that_GS].
    /// </summary>
    public class MergeGeometrySetsComponent : GH_Component
    {
        public MergeGeometrySetsComponent()
          : base("Merge GeometrySets", "MergeGeo",
                "Merge multiple GeometrySets into one with grouped sub-paths so NestISO " +
                "inserts M211/M212 stops between groups",
                "TalvidorRobot", "04 Generate")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_GeometrySet(),
                "GeometrySets",
                "Geos",
                "GeometrySets to merge in order. Each becomes one group.",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("InsertStops", "St",
                "Insert M211/M212 pause-resume between groups in NestISO. False = ordered merge without stops.",
                GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_GeometrySet(),
                "GeometrySet",
                "Geo",
                "Merged GeometrySet with HasGroups=true and nested {sheet; group} geometry paths",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Merge summary", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            var gsList = new List<GeometrySet>();
            if (!DA.GetDataList(0, gsList) || gsList.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No GeometrySets provided");
                return;
            }

            // Starts as true so that an unread input keeps the same default the parameter
            // registers.
            bool insertStops = true;
            DA.GetData(1, ref insertStops);

            // Drop nulls so indices are consistent for path composition
            gsList.RemoveAll(g => g == null);
            // Reached only when every entry was null, because the list held at least one item
            // before the nulls were removed.
            if (gsList.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "All input GeometrySets were null");
                return;
            }

            // Single GS — passthrough (no group decoration needed, stops irrelevant)
            if (gsList.Count == 1)
            {
                // Uses new to build a separate object, so setting InsertStops leaves the input set
                // untouched. HasGroups is not assigned here, so no group index is added to any
                // path.
                var single = new GeometrySet(gsList[0])
                {
                    InsertStops = insertStops
                };
                DA.SetData(0, new GH_GeometrySet(single));
                DA.SetData(1, "Single GS passthrough: " + gsList[0].GetSummary());
                return;
            }

            // Sheets and PadPositions come only from the first set, and later sets' sheets and
            // pads are not carried into the result. Duplicate gives the result its own trees
            // instead of sharing the input's.
            var merged = new GeometrySet
            {
                HasGroups = true,
                InsertStops = insertStops,
                // Reuse the first GS's sheets as the template.
                Sheets = gsList[0].Sheets?.Duplicate() ?? new GH_Structure<Grasshopper.Kernel.Types.GH_Rectangle>(),
                PadPositions = gsList[0].PadPositions?.Duplicate() ?? new GH_Structure<Grasshopper.Kernel.Types.GH_Point>()
            };

            // Sanity: all input GS should declare the same sheet structure.
            for (int i = 1; i < gsList.Count; i++)
            {
                // A later set with no sheet paths is not compared, so an empty sheet tree never
                // triggers the warning.
                if (gsList[i].Sheets != null && gsList[i].Sheets.PathCount > 0
                    && !SheetsMatch(gsList[0].Sheets, gsList[i].Sheets))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"GS[{i}] Sheets differ from GS[0]; using GS[0] Sheets. Verify intent.");
                }
            }

            // gIdx counts positions after the nulls were removed, so group numbers stay
            // contiguous: inputs [A, null, B] give A group 0 and B group 1.
            for (int gIdx = 0; gIdx < gsList.Count; gIdx++)
            {
                var src = gsList[gIdx];
                // For example, a cut line of the second set under path {0} lands under {0;1} in
                // the merged set.
                AppendWithGroupIndex(src.CutLines, merged.CutLines, gIdx);
                AppendWithGroupIndex(src.BottomCutLines, merged.BottomCutLines, gIdx);
                AppendWithGroupIndex(src.RouteCurves, merged.RouteCurves, gIdx);
                AppendWithGroupIndex(src.DrillPoints, merged.DrillPoints, gIdx);
                AppendWithGroupIndex(src.DrillNormals, merged.DrillNormals, gIdx);
                AppendWithGroupIndex(src.Surfaces, merged.Surfaces, gIdx);
                AppendWithGroupIndex(src.TopCircles, merged.TopCircles, gIdx);
                AppendWithGroupIndex(src.BottomCircles, merged.BottomCircles, gIdx);
            }

            // There is one stop per boundary between consecutive groups, so three sets give two.
            // This value only feeds the summary text.
            int totalStops = insertStops ? (gsList.Count - 1) : 0;
            var summary = $"Merged {gsList.Count} GeometrySets → {merged.Sheets.PathCount} sheet(s), "
                        + $"{totalStops} stop(s) per sheet. {merged.GetSummary()}";

            DA.SetData(0, new GH_GeometrySet(merged));
            DA.SetData(1, summary);
        }

        /// <summary>
        /// For each branch in src, append each item into dst with an extended path
        /// [originalIdx..., groupIdx]. Item type T propagates as-is.
        /// </summary>
        private static void AppendWithGroupIndex<T>(GH_Structure<T> src, GH_Structure<T> dst, int gIdx)
            where T : Grasshopper.Kernel.Types.IGH_Goo
        {
            // A missing tree on one input contributes nothing for that geometry kind.
            if (src == null) return;
            foreach (var srcPath in src.Paths)
            {
                // Each group index yields a distinct destination path, so items from different
                // input sets never share a branch.
                var dstPath = srcPath.AppendElement(gIdx);
                var branch = src.get_Branch(srcPath);
                if (branch == null) continue;
                foreach (var item in branch)
                {
                    // The type test also rejects null items, so nulls in a branch are not copied.
                    if (item is T typed)
                    {
                        dst.Append(typed, dstPath);
                    }
                }
            }
        }

        private static bool SheetsMatch(
            GH_Structure<Grasshopper.Kernel.Types.GH_Rectangle> a,
            GH_Structure<Grasshopper.Kernel.Types.GH_Rectangle> b)
        {
            // Only path sets and item counts are compared. Rectangles that differ in size or
            // position still count as a match; a set without sheets matches none that has some.
            if ((a?.PathCount ?? 0) != b.PathCount) return false;
            // Equal path counts plus every path of a existing in b means both path sets are
            // identical.
            foreach (var p in a.Paths)
            {
                if (!b.PathExists(p)) return false;
                var ba = a.get_Branch(p);
                var bb = b.get_Branch(p);
                // A null branch counts as zero items on either side.
                if ((ba?.Count ?? 0) != (bb?.Count ?? 0)) return false;
            }
            return true;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => null;

        public override Guid ComponentGuid =>
            new Guid("a1b2c3d4-e5f6-7890-abcd-200000000020");
    }
}
