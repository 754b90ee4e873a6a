/*
 * Chooses whether tool compensation is off or applied left or right.
 */
namespace cyrolor.DataModels
{
    public enum ToolCompensation
    {
        None,   // No compensation
        Left,
        Right
    }
}
