/*
 * Runs the automatic FeatureEngine on each input Brep and spreads its results over data trees. For
 * every non-null Brep at list index i, a new engine extracts the features, and its logs and
 * features go to branch {i}. The geometry of each feature is also sorted by type into separate
 * trees under {i;k}, where k counts features of that type within that Brep. A null Brep leaves its
 * branch absent, so branch numbers keep matching the input index. The component icon is read from
 * an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using cyrolor.FeatureEngine;

namespace cyrolor.Components.Analyze
{
    public class ExtractBFeaturesComponent : GH_Component
    {
        public ExtractBFeaturesComponent()
            : base("Extract Brep Features", "EbF",
                "Extract features of a given brep",
                "TalvidorRobot", "01 Analyze")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("TargetBrep", "TB", "Target brep(s) to extract features from (list: one branch per brep)\n加工する角材入力", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Logs during feature extraction (tree: branch {i} = Brep[i])", GH_ParamAccess.tree);
            pManager.AddParameter(new Params.Param_Feature(), "ExtractedFeatures", "EF", "Extracted features (tree: branch {i} = all features from Brep[i])", GH_ParamAccess.tree);
            pManager.AddBrepParameter("SurfaceContours", "SC", "Extracted surface contour faces (tree: {brepIndex;featureIndex})", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Holes", "H", "Extracted hole features as breps (tree: {brepIndex;featureIndex})", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Pockets", "P", "Extracted pocket features as breps (tree: {brepIndex;featureIndex})", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Boss", "B", "Extracted boss features as breps (tree: {brepIndex;featureIndex})", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Steps", "St", "Extracted step features as breps (tree: {brepIndex;featureIndex})", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!cyrolor.License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, cyrolor.License.LicenseManager.InvalidReason);
                return;
            }
            
            var breps = new List<Brep>();
            if (!DA.GetDataList(0, breps)) return;
            // An empty input list ends the solve before any tree is built, so all seven outputs
            // stay unset.
            if (breps.Count == 0) return;

            // All trees are filled completely in the loop and handed to DA only afterwards, so the
            // outputs are set together.
            var logTree     = new DataTree<string>();
            var featureTree = new DataTree<IFeatureBase>();
            var contourTree    = new DataTree<Brep>();
            var holeTree    = new DataTree<Brep>();
            var pocketTree  = new DataTree<Brep>();
            var bossTree    = new DataTree<Brep>();
            var stepTree    = new DataTree<Brep>();

            for (int bi = 0; bi < breps.Count; bi++)
            {
                var brep = breps[bi];
                // Skipping a null still advances bi, so later Breps keep their own input index,
                // and the skipped index gets no branch.
                if (brep == null) continue;

                // A new engine is created for each Brep, and its Logs and ExtractedFeatures are
                // read right after ExtractFeatures returns.
                var engine = new FeatureEngine.FeatureEngine(brep, null);
                engine.ExtractFeatures();

                var path = new GH_Path(bi);

                logTree.AddRange(engine.Logs, path);
                featureTree.AddRange(engine.ExtractedFeatures, path);

                // The counters restart for every Brep, so per-type paths count from 0 within each
                // Brep. For example, a Brep at index 2 with two holes and one pocket gives hole
                // paths {2;0} and {2;1} and pocket path {2;0}.
                int contourIdx = 0, holeIdx = 0, pocketIdx = 0, bossIdx = 0, stepIdx = 0;
                foreach (var feat in engine.ExtractedFeatures)
                {
                    // The type tests run in this order and stop at the first match. A feature of
                    // none of these five types still appears in the feature tree, but in no
                    // geometry tree. Contours contribute only their base face, while the other
                    // types contribute all of their faces.
                    if (feat is FaceContourFeature cf)
                    {
                        contourTree.Add(cf.BaseFace, new GH_Path(bi, contourIdx++));
                    }
                    else if (feat is HoleFeature hf)
                    {
                        holeTree.AddRange(hf.AllFaces, new GH_Path(bi, holeIdx++));
                    }
                    else if (feat is PocketFeature pf)
                    {
                        pocketTree.AddRange(pf.AllFaces, new GH_Path(bi, pocketIdx++));
                    }
                    else if (feat is BossFeature bf)
                    {
                        bossTree.AddRange(bf.AllFaces, new GH_Path(bi, bossIdx++));
                    }
                    else if (feat is StepFeature sf)
                    {
                        stepTree.AddRange(sf.AllFaces, new GH_Path(bi, stepIdx++));
                    }
                }
            }

            // Output indices follow the registration order: logs, features, contours, holes,
            // pockets, bosses, steps.
            DA.SetDataTree(0, logTree);
            DA.SetDataTree(1, featureTree);
            DA.SetDataTree(2, contourTree);
            DA.SetDataTree(3, holeTree);
            DA.SetDataTree(4, pocketTree);
            DA.SetDataTree(5, bossTree);
            DA.SetDataTree(6, stepTree);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Each read creates a new Bitmap from the embedded PNG; if the resource name is not found,
        /// null is returned and no icon is supplied.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                var assembly = GetType().Assembly;
                var stream   = assembly.GetManifestResourceStream("cyrolor.Resources.ExtractBrepFeatures.png");
                return stream == null ? null : new Bitmap(stream);
            }
        }

        public override Guid ComponentGuid => new Guid("6b6820de-fec5-4c3e-b5aa-481ab089ef04");
    }
}
