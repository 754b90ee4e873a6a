/*
 * Classifies a boss outline; None is first and so is the default.
 */
namespace cyrolor.FeatureEngine
{
    public enum BossShape { None, Circular, Polygonal, Other }
}
