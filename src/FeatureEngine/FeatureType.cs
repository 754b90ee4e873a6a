/*
 * Lists the feature kinds an IFeatureBase reports; None is the default value.
 */
namespace cyrolor.FeatureEngine
{
    public enum FeatureType
    {
        None,
        FaceContour,
        Hole,
        Pocket,
        Slot,
        Step,
        Boss,
        Other
    }
}
