/*
 * Classifies a slot as straight or irregular; None is the default.
 */
namespace cyrolor.FeatureEngine
{
    public enum SlotType { None, Straight, Irregular }
}
