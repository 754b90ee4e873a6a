/*
 * Gives each operation an explicit integer, so reordering members keeps the values.
 */
namespace cyrolor.DataModels
{
    public enum OperationType
    {
        Drill = 0,
        Saw = 1,
        Route = 2,
        Surface = 3,
        FiveAxis = 4,
        Stop = 5
    }
}
