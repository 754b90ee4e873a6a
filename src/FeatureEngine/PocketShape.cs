/*
 * Classifies a pocket outline; None is first and so is the default.
 */
namespace cyrolor.FeatureEngine
{
    public enum PocketShape { None, Circular, Rectangular, Polygon, FreeForm, Other }
}
