/*
 * Contract for a cloneable feature record holding its index, type, face indices and connected
 * geometry indices.
 */
using System.Collections.Generic;

namespace cyrolor.FeatureEngine
{
    public interface IFeatureBase : System.ICloneable
    {
        int Index { get; set; }
        List<int> FaceIndices { get; set; }
        FeatureType FeatureType { get; set; }
        List<int> ConnectedGeometryIndices { get; set; }
    }
}
