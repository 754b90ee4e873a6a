using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// Feature record for one machinable face of a part. DetermineProperties fills each derived
    /// field only while it still holds its default, so values set earlier by the caller are kept.
    /// </summary>
    public class FaceContourFeature : IFeatureBase, ICloneable
    {
        public int Index { get; set; }
        public List<int> FaceIndices { get; set; } = new List<int>();
        public FeatureType FeatureType { get; set; } = FeatureType.FaceContour;
        public List<int> ConnectedGeometryIndices { get; set; } = new List<int>();
        public FaceContourType OuterContourType { get; set; }
        public bool IsCutableBySaw { get; set; }

        /// <summary>The face as a one-face Brep.</summary>
        public Brep BaseFace { get; set; }

        /// <summary>Face index in the part; unique per part, so child features can point at it.</summary>
        public int BaseFaceIndex { get; set; } = -1;

        public List<Brep> AllFaces { get; set; } = new List<Brep>();
        public Curve FaceExteriorCurve { get; set; }

        /// <summary>The inner loops: holes and islands in the face.</summary>
        public List<Curve> FaceInteriorCurves { get; set; } = new List<Curve>();

        public List<FaceAccessVector> FaceAccessVectors { get; set; } = new List<FaceAccessVector>();
        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;

        public FaceContourFeature() { }

        public FaceContourFeature(FaceContourFeature other)
        {
            Index = other.Index;
            FaceIndices = new List<int>(other.FaceIndices);
            FeatureType = other.FeatureType;
            ConnectedGeometryIndices = new List<int>(other.ConnectedGeometryIndices);
            OuterContourType = other.OuterContourType;
            IsCutableBySaw = other.IsCutableBySaw;
            BaseFace = other.BaseFace?.DuplicateBrep();
            BaseFaceIndex = other.BaseFaceIndex;
            AllFaces = other.AllFaces.Select(b => b?.DuplicateBrep()).ToList();
            FaceExteriorCurve = other.FaceExteriorCurve?.DuplicateCurve();
            FaceInteriorCurves = other.FaceInteriorCurves.Select(c => c?.DuplicateCurve()).ToList();
            FaceAccessVectors = other.FaceAccessVectors
                .Select(v => new FaceAccessVector { AccessVector = v.AccessVector, isBidirectional = v.isBidirectional }).ToList();
            BoundingBox = other.BoundingBox;
        }

        public object Clone() => new FaceContourFeature(this);

        /// <summary>
        /// Reads the face's loops into the exterior and interior curves, then the contour type, the
        /// tool access and the bounding box.
        /// </summary>
        public void DetermineProperties()
        {
            if (BaseFace == null || BaseFace.Faces.Count == 0) return;
            var face = BaseFace.Faces[0];

            if (FaceExteriorCurve == null)
                FaceExteriorCurve = face.OuterLoop?.To3dCurve();
            if (FaceInteriorCurves.Count == 0)
                FaceInteriorCurves = face.Loops.Where(l => l.LoopType == BrepLoopType.Inner).Select(l => l.To3dCurve()).ToList();

            if (OuterContourType == FaceContourType.None)
            {
                bool planar = face.IsPlanar();
                bool withFeatures = FaceInteriorCurves.Count > 0;
                OuterContourType = planar
                    ? (withFeatures ? FaceContourType.PlanarWithFeatures : FaceContourType.Planar)
                    : (withFeatures ? FaceContourType.NonPlanarWithFeatures : FaceContourType.NonPlanar);
            }

            // The tool comes at the face against its outward normal, as for step base faces.
            if (FaceAccessVectors.Count == 0)
            {
                var normal = GeometryCalculations.GetFaceNormal(BaseFace);
                if (normal.IsValid)
                    FaceAccessVectors.Add(new FaceAccessVector { AccessVector = -normal, isBidirectional = false });
            }

            // A saw cuts straight: a planar face whose outline has a straight edge.
            if (!IsCutableBySaw)
                IsCutableBySaw = face.IsPlanar() && FaceExteriorCurve != null && FaceExteriorCurve.DuplicateSegments().Any(s => s.IsLinear());

            if (!BoundingBox.IsValid)
                BoundingBox = BaseFace.GetBoundingBox(true);
        }
    }
}
