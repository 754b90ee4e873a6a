/*
 * Lists boss variants, straight, tapered, inclined or other; None is the default.
 */
namespace cyrolor.FeatureEngine
{
    public enum BossType { None, straight, taperedDown, taperedUp, inclined, other }
}
