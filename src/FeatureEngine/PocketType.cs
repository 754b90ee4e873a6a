/*
 * Lists pocket variants, straight, tapered, step, inclined; None is the default.
 */
namespace cyrolor.FeatureEngine
{
    public enum PocketType { None, straight, tapered, step, inclined, other }
}
