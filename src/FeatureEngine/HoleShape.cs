/*
 * Classifies a hole outline; None is first and so is the default.
 */
namespace cyrolor.FeatureEngine
{
    public enum HoleShape { None, Circular, Rectangular, Polygon, Freeform, Other }
}
