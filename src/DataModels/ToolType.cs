/*
 * Lists the kinds of cutting tool; Drill is first, so it is the default.
 */
namespace cyrolor.DataModels
{
    public enum ToolType
    {
        Drill,
        Endmill,
        Saw,
        Ballnose,
        Router,
        Ari
    }
}
