/*
 * Holds a slot feature: its type, base face, all faces with their indices, bounding box and
 * connected geometry indices. The copy constructor and Clone duplicate the face Breps so the copy
 * can be edited without changing the source.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace cyrolor.FeatureEngine
{
    public class SlotFeature : IFeatureBase, ICloneable
    {

        public int Index { get; set; }

        public List<int> FaceIndices { get; set; } = new List<int>();

        public FeatureType FeatureType { get; set; } = FeatureType.Slot;

        public SlotType SlotType { get; set; }

        public Brep BaseFace { get; set; }

        public List<Brep> AllFaces { get; set; } = new List<Brep>();

        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;

        public List<int> ConnectedGeometryIndices { get; set; } = new List<int>();

        public SlotFeature() { }

        public SlotFeature(SlotFeature other)
        {
            Index = other.Index;
            FaceIndices = new List<int>(other.FaceIndices);
            FeatureType = other.FeatureType;
            SlotType = other.SlotType;

            // BaseFace and AllFaces are duplicated separately, so a face held in both becomes two
            // distinct objects in the copy.
            BaseFace = other.BaseFace?.DuplicateBrep();

            AllFaces = new List<Brep>();
            foreach (var brep in other.AllFaces)
            {
                AllFaces.Add(brep.DuplicateBrep());
            }

            BoundingBox = other.BoundingBox;
            ConnectedGeometryIndices = new List<int>(other.ConnectedGeometryIndices);
        }

        public object Clone()
        {
            return new SlotFeature(this);
        }

    }
}
