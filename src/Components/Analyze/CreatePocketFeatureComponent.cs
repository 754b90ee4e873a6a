/*
 * Builds a PocketFeature from a hand-picked bottom face, its wall faces and an optional parent
 * face. SolveInstance checks the license and fills the face lists, with the bottom face first and
 * then the walls in AllFaces. It then computes the opening rim with ComputePocketOpeningCurve,
 * calls DetermineProperties and returns the feature with an empty log list. The rim is found by
 * matching edge midpoints across the separate face Breps within the document tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.FeatureEngine;

namespace cyrolor.Components.Analyze
{
    public class CreatePocketFeatureComponent : GH_Component
    {
        public CreatePocketFeatureComponent()
            : base("Create Pocket Feature", "CreatePoC",
                "Create Pocket Feature",
                "TalvidorRobot", "01 Analyze")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("BaseFace", "BF", "Pocket Base Face", GH_ParamAccess.item);
            pManager.AddBrepParameter("WallFaces", "WF", "Pocket Wall Faces", GH_ParamAccess.list);
            pManager.AddBrepParameter("ParentFace", "PF", "Parent/contour face this pocket sits on (optional)", GH_ParamAccess.item);
            // Only the parent is optional; a missing base face or an empty wall list ends the
            // solve with no output.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Logs during feature extraction", GH_ParamAccess.list);
            pManager.AddParameter(new Params.Param_Feature(), "Pocket Feature", "Pocket", "Pocket Feature", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!cyrolor.License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, cyrolor.License.LicenseManager.InvalidReason);
                return;
            }
            
            Brep baseFace = null;
            List<Brep> wallFaces = new List<Brep>();
            Brep parentFace = null;

            if (!DA.GetData(0, ref baseFace)) return;
            if (!DA.GetDataList(1, wallFaces)) return;
            DA.GetData(2, ref parentFace);

            // Left 'other' as the engine leaves them, so that DetermineProperties derives both.
            var feature = new PocketFeature { PocketType = PocketType.other, PocketBaseShape = PocketBaseShape.Other };
            // BaseFaces holds only the picked bottom, OtherFaces is the wall input list itself,
            // and AllFaces is a new list with the bottom first, followed by the walls.
            feature.BaseFaces = new List<Brep> { baseFace };
            feature.OtherFaces = wallFaces;
            feature.AllFaces = new List<Brep> { baseFace };
            feature.AllFaces.AddRange(wallFaces);
            // Unlike the hole component, this one stores the parent Brep itself on the feature.
            if (parentFace != null)
                feature.ParentFace = parentFace;

            // Compute opening curve: edges of baseFace not shared with any wall (wall top rim)
            feature.PocketEdgeLoopCurve = ComputePocketOpeningCurve(baseFace, wallFaces);

            // Called after PocketEdgeLoopCurve is assigned, which is null when no rim was found.
            feature.DetermineProperties();

            var logs = new List<string>();
            DA.SetDataList(0, logs);
            DA.SetDataList(1, new List<IFeatureBase> { feature });
        }

        /// <summary>
        /// Returns the joined loop of wall edges that touch neither the bottom nor another wall.
        /// For example, a rectangular pocket has four walls with four edges each. Each wall's
        /// bottom edge matches the base, and its two side edges match its neighbours, so only the
        /// top edge survives. The four top edges then join into one closed rectangle. The caller
        /// has already checked that baseFace was read, so its edges can be used directly.
        /// </summary>
        private Curve ComputePocketOpeningCurve(Brep baseFace, List<Brep> wallFaces)
        {
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Collect midpoints of all base face edges to filter them out
            var baseFaceMidPts = baseFace.Edges.Select(e => e.PointAtNormalizedLength(0.5)).ToList();

            // Collect wall edges that belong to exactly one wall (outer rim of the wall group)
            var candidateCurves = new List<Curve>();
            foreach (var wall in wallFaces)
            {
                foreach (var edge in wall.Edges)
                {
                    var midPt = edge.PointAtNormalizedLength(0.5);

                    // Skip base face edges
                    bool isBaseFaceEdge = baseFaceMidPts.Any(p => p.DistanceTo(midPt) < tol);
                    if (isBaseFaceEdge) continue;

                    // Exclude edges shared with another wall (FW-FW junction edges)
                    bool sharedWithOtherWall = wallFaces
                        .Where(w => w != wall)
                        .Any(w => w.Edges.Any(e => e.PointAtNormalizedLength(0.5).DistanceTo(midPt) < tol));

                    if (!sharedWithOtherWall)
                        candidateCurves.Add(edge.DuplicateCurve());
                }
            }

            // Returns null when every wall edge was matched or joining yields nothing, and the
            // caller stores that null as it is.
            if (candidateCurves.Count == 0) return null;

            // If the walls leave more than one loop, only the first one returned by JoinCurves is
            // kept and the rest are dropped.
            var joined = Curve.JoinCurves(candidateCurves, tol);
            if (joined == null || joined.Length == 0) return null;

            // Return the rim loop (should be exactly one for a standard pocket)
            return joined[0];
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new Guid("2b87d659-e73d-4b65-949c-d12298cd653d");
    }
}
