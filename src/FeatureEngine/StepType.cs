/*
 * Other, not None, is declared first, so default(StepType) is Other.
 */
namespace cyrolor.FeatureEngine
{
    public enum StepType { Other, None }
}
