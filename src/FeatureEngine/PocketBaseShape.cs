/*
 * Classifies a pocket floor as flat, spherical or other; None is default.
 */
namespace cyrolor.FeatureEngine
{
    public enum PocketBaseShape { None, Flat, Spherical, Other }
}
