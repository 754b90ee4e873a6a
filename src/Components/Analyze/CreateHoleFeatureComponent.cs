/*
 * Builds a HoleFeature from hand-picked wall faces plus an optional parent face and an optional
 * bottom face, instead of extracting it from a solid. SolveInstance checks the license, reads the
 * inputs and copies them onto the feature. ComputeHoleBoundaryCurves then finds the open rims of
 * the wall group and stores them as start and end curves before DetermineProperties runs. Each
 * face arrives as a separate Brep with no shared topology, so edges of different faces are matched
 * by comparing their midpoints within the document tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.FeatureEngine;

namespace cyrolor.Components.Analyze
{
    public class CreateHoleFeatureComponent : GH_Component
    {
        public CreateHoleFeatureComponent()
            : base("Create Hole Feature", "CreateHF",
                "Create Hole Feature",
                "TalvidorRobot", "01 Analyze")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("WallFaces", "WF", "Hole Wall Faces", GH_ParamAccess.list);
            pManager.AddBrepParameter("ParentFace", "PF", "Parent/contour face the hole opens onto (optional)", GH_ParamAccess.item);
            pManager.AddBrepParameter("BaseFace", "BF", "Bottom face for blind holes (optional, null = through hole)", GH_ParamAccess.item);
            // When the parent or base input is not connected, GetData returns false and the local
            // stays null, which the rest of the solve reads as "not given".
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Logs during feature extraction", GH_ParamAccess.list);
            pManager.AddParameter(new Params.Param_Feature(), "Hole Feature", "Hole", "Hole Feature", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!cyrolor.License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, cyrolor.License.LicenseManager.InvalidReason);
                return;
            }
            
            List<Brep> wallFaces = new List<Brep>();
            Brep parentFace = null;
            Brep baseFace = null;
            
            // Only the wall list is required; if it collects nothing, the solve stops without
            // output.
            if (!DA.GetDataList(0, wallFaces)) return;
            DA.GetData(1, ref parentFace);
            DA.GetData(2, ref baseFace);

            var feature = new HoleFeature();
            // AllFaces is the same list object read from the input, so it holds only wall faces;
            // the bottom face is kept separately in BaseFace.
            feature.AllFaces = wallFaces;

            if (parentFace != null)
            {
                // Only index 0 is recorded for the parent, not the parent Brep; the parent
                // geometry is used only when the boundary curves are ordered below.
                feature.ParentFaceIndices = new List<int> { 0 };
            }
            if (baseFace != null) 
            {
                 feature.BaseFace = baseFace;
            }

            // Compute boundary curves
            ComputeHoleBoundaryCurves(feature, wallFaces, parentFace, baseFace);

            // Runs after the boundary curves are assigned, so any start and end curves found are
            // already set on the feature.
            feature.DetermineProperties();

            var logs = new List<string>();
            DA.SetDataList(0, logs);
            DA.SetDataList(1, new List<IFeatureBase> { feature });
        }

        /// <summary>
        /// An edge counts as a rim edge when its midpoint is within tolerance of no bottom-face
        /// edge midpoint and of no edge midpoint on another wall. Rim edges are joined: one loop
        /// becomes the start curve only, and two or more give a start and an end, with any loops
        /// past the second ignored. If no edge qualifies or the join returns nothing, both curves
        /// keep their previous values.
        /// </summary>
        private void ComputeHoleBoundaryCurves(HoleFeature hole, List<Brep> wallFaces, Brep parentFace, Brep baseFace)
        {
            // Falls back to 0.001 when no Rhino document is active; the same value is used for
            // midpoint matching and for joining.
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Base circle edge midpoints (from baseFace, used to terminate curve search)
            var baseCirclePts = new List<Point3d>();
            // Without a base face this list stays empty and no edge is skipped as a bottom edge,
            // so a through hole keeps both rims.
            if (baseFace != null)
                foreach (var e in baseFace.Edges)
                    baseCirclePts.Add(e.PointAtNormalizedLength(0.5));

            // Collect all wall edges that are NOT the base circle
            var candidateCurves = new List<Curve>();
            foreach (var wall in wallFaces)
            {
                foreach (var edge in wall.Edges)
                {
                    // Two edges are treated as one when their midpoints are closer than tol. For
                    // example, with a cylinder split into two half walls, the two vertical seams
                    // match each other and drop out, while the four half-arcs survive. Every edge
                    // is checked against every edge of every other wall, so the work grows
                    // quadratically with the total edge count.
                    var midPt = edge.PointAtNormalizedLength(0.5);

                    // Skip edges that near any base face edge (the bottom circle)
                    if (baseCirclePts.Count > 0 && baseCirclePts.Any(p => p.DistanceTo(midPt) < tol))
                        continue;

                    // Curve is a hole boundary only if it is not shared with another wall face
                    bool sharedWithOtherWall = wallFaces
                        .Where(w => w != wall)
                        .Any(w => w.Edges.Any(e => e.PointAtNormalizedLength(0.5).DistanceTo(midPt) < tol));

                    // Each surviving edge is copied out as a standalone curve for joining.
                    if (!sharedWithOtherWall)
                        candidateCurves.Add(edge.DuplicateCurve());
                }
            }

            if (candidateCurves.Count == 0) return;

            // In the half-cylinder example, the two top arcs join into one circle and the two
            // bottom arcs into another, giving two results.
            var joined = Curve.JoinCurves(candidateCurves, tol);
            if (joined == null || joined.Length == 0) return;

            // A single loop, such as a blind hole whose bottom arcs were all skipped, becomes the
            // start curve, and HoleEndCurve is left untouched.
            if (joined.Length == 1)
            {
                hole.HoleStartCurve = joined[0];
                return;
            }

            var c1 = joined[0];
            var c2 = joined[1];

            // If the parent face is known, the curve closer to its center becomes the start curve.
            if (parentFace != null && joined.Length >= 2)
            {
                // The center of the parent's bounding box stands in for its position. A rim lying
                // on the parent, at distance 0, beats the far rim 20 units deeper and becomes the
                // start. On a tie, or with no parent, the join order decides, because the test is
                // strictly less-than.
                var parentCenter = parentFace.GetBoundingBox(false).Center;
                var d0 = joined[0].PointAtNormalizedLength(0.5).DistanceTo(parentCenter);
                var d1 = joined[1].PointAtNormalizedLength(0.5).DistanceTo(parentCenter);
                if (d1 < d0)
                {
                    c1 = joined[1];
                    c2 = joined[0];
                }
            }

            hole.HoleStartCurve = c1;
            hole.HoleEndCurve   = c2;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new Guid("ea016138-bc48-49e8-9325-17ddd4df7d67");
    }
}
