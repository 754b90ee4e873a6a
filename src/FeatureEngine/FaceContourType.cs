/*
 * Classifies a face as planar or not, with or without features.
 */
namespace cyrolor.FeatureEngine
{
    public enum FaceContourType { None, Planar, NonPlanar, PlanarWithFeatures, NonPlanarWithFeatures }
}
