/*
 * Lists hole variants, straight, tapered, stepped, inclined; None is the default.
 */
namespace cyrolor.FeatureEngine
{
    public enum HoleType { None, straight, tapered, stepped, inclined, other }
}
