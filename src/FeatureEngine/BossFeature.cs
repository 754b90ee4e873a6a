using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// Feature record for a boss: a raised island standing on a base face, with its walls and top
    /// faces. The feature engine fills it.
    /// </summary>
    public class BossFeature : IFeatureBase, ICloneable
    {
        public int Index { get; set; }
        public List<int> FaceIndices { get; set; } = new List<int>();
        public FeatureType FeatureType { get; set; } = FeatureType.Boss;
        public List<int> ConnectedGeometryIndices { get; set; } = new List<int>();
        public BossType BossType { get; set; }
        public BossShape BossShape { get; set; }

        /// <summary>The floor face the boss stands on.</summary>
        public Brep BaseFace { get; set; }

        public int BaseFaceIndex { get; set; } = -1;
        public List<int> WallFacesIndices { get; set; } = new List<int>();
        public List<Brep> AllFaces { get; set; } = new List<Brep>();
        public List<int> TopFacesIndices { get; set; } = new List<int>();
        public List<Brep> TopFaces { get; set; } = new List<Brep>();

        /// <summary>The inner loop of the base face where the walls stand.</summary>
        public Curve BossBaseCurve { get; set; }

        /// <summary>Other features on the same base face, by index.</summary>
        public Dictionary<int, IFeatureBase> BossSiblingFeatures { get; set; } = new Dictionary<int, IFeatureBase>();

        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;

        /// <summary>Part face indices of the faces the boss stands on.</summary>
        public List<int> ParentFaceIndices { get; set; } = new List<int>();

        public BossFeature() { }

        public BossFeature(BossFeature other)
        {
            Index = other.Index;
            FaceIndices = new List<int>(other.FaceIndices);
            FeatureType = other.FeatureType;
            ConnectedGeometryIndices = new List<int>(other.ConnectedGeometryIndices);
            BossType = other.BossType;
            BossShape = other.BossShape;
            BaseFace = other.BaseFace?.DuplicateBrep();
            BaseFaceIndex = other.BaseFaceIndex;
            WallFacesIndices = new List<int>(other.WallFacesIndices);
            AllFaces = other.AllFaces.Select(b => b?.DuplicateBrep()).ToList();
            TopFacesIndices = new List<int>(other.TopFacesIndices);
            TopFaces = other.TopFaces.Select(b => b?.DuplicateBrep()).ToList();
            BossBaseCurve = other.BossBaseCurve?.DuplicateCurve();
            BossSiblingFeatures = other.BossSiblingFeatures.ToDictionary(kv => kv.Key, kv => (IFeatureBase)kv.Value?.Clone());
            BoundingBox = other.BoundingBox;
            ParentFaceIndices = new List<int>(other.ParentFaceIndices);
        }

        public object Clone() => new BossFeature(this);
    }
}
