using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// Feature record for a hole: its wall faces, the rim where it opens (start) and its far rim
    /// (end). DetermineProperties fills each derived field only while it still holds its default.
    /// </summary>
    public class HoleFeature : IFeatureBase, ICloneable
    {
        public int Index { get; set; }
        public List<int> FaceIndices { get; set; } = new List<int>();
        public FeatureType FeatureType { get; set; } = FeatureType.Hole;
        public List<int> ConnectedGeometryIndices { get; set; } = new List<int>();
        public HoleType HoleType { get; set; }
        public HoleShape HoleShape { get; set; }

        /// <summary>The wall faces, each a one-face Brep.</summary>
        public List<Brep> AllFaces { get; set; } = new List<Brep>();

        /// <summary>Part face indices of the faces the hole opens onto.</summary>
        public List<int> ParentFaceIndices { get; set; } = new List<int>();

        /// <summary>The bottom of a blind hole; null for a through hole.</summary>
        public Brep BaseFace { get; set; }

        public int BaseFaceIndex { get; set; } = -1;
        public List<int> WallFacesIndices { get; set; } = new List<int>();
        public Curve HoleStartCurve { get; set; }
        public Curve HoleEndCurve { get; set; }

        /// <summary>From the start rim toward the end rim; Unset until known.</summary>
        public Vector3d HoleAxis { get; set; } = Vector3d.Unset;

        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;
        public List<FaceAccessVector> FaceAccessVectors { get; set; } = new List<FaceAccessVector>();

        public HoleFeature() { }

        public HoleFeature(HoleFeature other)
        {
            Index = other.Index;
            FaceIndices = new List<int>(other.FaceIndices);
            FeatureType = other.FeatureType;
            ConnectedGeometryIndices = new List<int>(other.ConnectedGeometryIndices);
            HoleType = other.HoleType;
            HoleShape = other.HoleShape;
            AllFaces = other.AllFaces.Select(b => b?.DuplicateBrep()).ToList();
            ParentFaceIndices = new List<int>(other.ParentFaceIndices);
            BaseFace = other.BaseFace?.DuplicateBrep();
            BaseFaceIndex = other.BaseFaceIndex;
            WallFacesIndices = new List<int>(other.WallFacesIndices);
            HoleStartCurve = other.HoleStartCurve?.DuplicateCurve();
            HoleEndCurve = other.HoleEndCurve?.DuplicateCurve();
            HoleAxis = other.HoleAxis;
            BoundingBox = other.BoundingBox;
            FaceAccessVectors = other.FaceAccessVectors
                .Select(v => new FaceAccessVector { AccessVector = v.AccessVector, isBidirectional = v.isBidirectional }).ToList();
        }

        public object Clone() => new HoleFeature(this);

        /// <summary>
        /// The far rim of a blind hole is its bottom's outline; then shape, axis, type, bounding box
        /// and tool access follow from the rims.
        /// </summary>
        public void DetermineProperties()
        {
            if (HoleEndCurve == null && BaseFace != null && BaseFace.Faces.Count > 0)
                HoleEndCurve = BaseFace.Faces[0].OuterLoop?.To3dCurve();
            if (HoleStartCurve == null) return;

            if (HoleShape == HoleShape.None)
                HoleShape = ShapeOf(HoleStartCurve);

            if (!HoleAxis.IsValid)
            {
                var start = Centroid(HoleStartCurve);
                var axis = HoleEndCurve != null ? Centroid(HoleEndCurve) - start : Vector3d.Unset;
                if (!axis.IsValid || !axis.Unitize())
                {
                    // A single rim: its normal, turned away from the walls into the material.
                    if (HoleStartCurve.TryGetPlane(out Plane rim))
                    {
                        axis = rim.ZAxis;
                        var walls = BoundingBoxOf(AllFaces);
                        if (walls.IsValid && (walls.Center - start) * axis < 0) axis = -axis;
                    }
                }
                if (axis.IsValid) HoleAxis = axis;
            }

            if (HoleType == HoleType.None)
                HoleType = TypeOf();

            if (!BoundingBox.IsValid)
                BoundingBox = BoundingBoxOf(AllFaces);

            if (FaceAccessVectors.Count == 0 && HoleAxis.IsValid)
                FaceAccessVectors.Add(new FaceAccessVector { AccessVector = HoleAxis, isBidirectional = BaseFace == null });
        }

        private static HoleShape ShapeOf(Curve rim)
        {
            if (rim.TryGetCircle(out _, Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001)) return HoleShape.Circular;
            var segments = rim.DuplicateSegments();
            if (segments.All(s => s.IsLinear()))
                return segments.Length == 4 ? HoleShape.Rectangular : segments.Length >= 3 ? HoleShape.Polygon : HoleShape.Other;
            return HoleShape.Freeform;
        }

        /// <summary>Tapered when the rims differ in size, inclined when the axis leaves the rim's normal.</summary>
        private HoleType TypeOf()
        {
            if (HoleEndCurve != null && Math.Abs(HoleStartCurve.GetLength() - HoleEndCurve.GetLength()) > 0.01 * HoleStartCurve.GetLength())
                return HoleType.tapered;
            if (HoleAxis.IsValid && HoleStartCurve.TryGetPlane(out Plane rim) && Math.Abs(rim.ZAxis * HoleAxis) < Math.Cos(Math.PI / 180))
                return HoleType.inclined;
            return HoleType.straight;
        }

        private static Point3d Centroid(Curve curve) =>
            AreaMassProperties.Compute(curve)?.Centroid ?? curve.GetBoundingBox(true).Center;

        private static BoundingBox BoundingBoxOf(IEnumerable<Brep> faces)
        {
            var box = BoundingBox.Empty;
            foreach (var f in faces.Where(f => f != null)) box.Union(f.GetBoundingBox(true));
            return box;
        }
    }
}
