/*
 * Names the directions a cut may run: up, down, or both.
 */
namespace cyrolor.DataModels
{
    public enum CuttingDirection
    {
        Up,
        Down,
        Both    // Both directions
    }
}
