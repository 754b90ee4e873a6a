/*
 * Wraps one user-supplied Brep as a FaceContourFeature, so that a hand-picked face leaves on the
 * same feature output type that automatic extraction uses. After the license check, the Brep
 * becomes feature 0: it is the base face and the only entry in the face list. DetermineProperties
 * then fills the derived values, and the feature is emitted as a one-item list next to an empty
 * log list.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.FeatureEngine;

namespace cyrolor.Components.Analyze
{
    public class CreateFaceContourFeatureComponent : GH_Component
    {
        public CreateFaceContourFeatureComponent()
            : base("Create Face Contour Feature", "CreateFC",
                "Create Face Contour Feature",
                "TalvidorRobot", "01 Analyze")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Face", "F", "Face Contour Face\n加工する角材入力", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Logs during feature extraction", GH_ParamAccess.list);
            pManager.AddParameter(new Params.Param_Feature(), "Face Contour Feature", "FC", "Face Contour Feature", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked before any input is read; when unlicensed, the reason is
            // shown as an error and both outputs stay unset.
            if (!cyrolor.License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, cyrolor.License.LicenseManager.InvalidReason);
                return;
            }
            
            Brep faceBrep = null;
            // With no face connected, no feature is built and nothing is output.
            if (!DA.GetData(0, ref faceBrep)) return;

            var feature = new FaceContourFeature();
            // The input Brep counts as its own face 0, so the index, face list and base-face index
            // all point at it; these are set before DetermineProperties is called.
            feature.Index = 0;
            feature.FaceIndices = new List<int> { 0 };
            feature.BaseFace = faceBrep;
            feature.BaseFaceIndex = 0;
            feature.AllFaces.Add(faceBrep);

            feature.DetermineProperties();

            // No messages are collected here, so the log output is always an empty list.
            var logs = new List<string>();
            DA.SetDataList(0, logs);
            DA.SetDataList(1, new List<IFeatureBase> { feature });
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new Guid("3d3e621f-dea0-4235-8b80-00ac470b9a9b");
    }
}
