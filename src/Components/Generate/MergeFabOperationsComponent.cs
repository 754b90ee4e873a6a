using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using cyrolor.DataModels;
using cyrolor.License;
using cyrolor.Params;
using cyrolor.Types;

namespace cyrolor.Components.Generate
{
    /// <summary>
    /// Merges multiple FabOperation streams (e.g. drill + out + trim, each from a
    /// separate Generate component) into a single ordered list that downstream
    /// Simulate can wrap into one FabPlan.
    ///
    /// DataTree branching: input <c>Operations</c> is Tree Access, so each incoming
    /// data tree branch is a separate logical stream (e.g. one Generate component =
    /// one branch). When <c>InsertStops = true</c>, a StopOp is inserted
    /// between branches so the operator can verify each step before continuing.
    /// </summary>
    public class MergeFabOperationsComponent : GH_Component
    {
        public MergeFabOperationsComponent()
          : base("Merge Operations", "MergeOps",
                "Merge multiple FabOperation streams into one ordered list. " +
                "Optionally inserts Stop markers between input branches.",
                "TalvidorRobot", "04 Generate")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_FabOperation(),
                "Operations",
                "Ops",
                "FabOperations to merge. Each branch is concatenated in branch order.",
                GH_ParamAccess.tree);
            pManager.AddBooleanParameter("InsertStops", "St",
                "Insert StopOp (M211/M212) between input branches",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_FabOperation(),
                "Operations",
                "Ops",
                "Merged operations list",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Merge summary", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            Grasshopper.Kernel.Data.GH_Structure<GH_FabOperation> tree;
            // An empty tree, or one that never arrived, ends the solve with a warning and sets no
            // outputs.
            if (!DA.GetDataTree(0, out tree) || tree == null || tree.IsEmpty)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No FabOperations provided");
                return;
            }

            bool insertStops = false;
            DA.GetData(1, ref insertStops);

            var merged = new List<GH_FabOperation>();
            int totalOps = 0;
            int totalStops = 0;
            int branchCount = tree.Branches.Count;

            // Find last non-empty branch index so no trailing stop is inserted after it
            int lastNonEmpty = -1;
            // The loop scans backwards so the first hit is the last branch with items. Stops are
            // then only placed between real groups, never at the end.
            for (int i = branchCount - 1; i >= 0; i--)
            {
                // A branch counts only when it holds an operation, as in the loop below, so a last
                // branch of null items gets no stop before it.
                if (tree.Branches[i] != null && tree.Branches[i].Any(goo => goo?.Value != null))
                {
                    lastNonEmpty = i;
                    break;
                }
            }

            int stopIdx = 0;
            for (int b = 0; b < branchCount; b++)
            {
                var branch = tree.Branches[b];
                if (branch == null) continue;

                bool emitted = false;
                foreach (var goo in branch)
                {
                    // Null goo or null values are dropped. A branch with nothing else emits
                    // nothing and gets no stop.
                    if (goo == null || goo.Value == null) continue;
                    // Each operation is cloned, so later changes to the merged list do not touch
                    // the inputs shared with upstream components.
                    merged.Add(new GH_FabOperation((FabOperation)goo.Value.Clone()));
                    totalOps++;
                    emitted = true;
                }

                if (insertStops && emitted && b < lastNonEmpty)
                {
                    var stop = new StopOp
                    {
                        OperationId = $"stop_merge_{stopIdx}"
                    };
                    merged.Add(new GH_FabOperation(stop));
                    stopIdx++;
                    totalStops++;
                }
            }

            DA.SetDataList(0, merged);
            // The branch count includes empty and null branches, not only the ones that produced
            // operations.
            DA.SetData(1, $"Merged {branchCount} branch(es) → {totalOps} op(s) + {totalStops} stop(s)");
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => null;

        public override Guid ComponentGuid =>
            new Guid("62b085e2-17c8-4a6b-95ff-f2e3c6363a9c");
    }
}
