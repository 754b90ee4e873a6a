/*
 * Lists the pocket clearing strategies: spiral, zigzag and contour-parallel passes.
 */
namespace cyrolor.DataModels
{
    public enum PocketStrategy
    {
        Spiral,
        Zigzag,
        ContourParallel
    }
}
