/*
 * Lists the move kinds: rapid, linear, clockwise and counterclockwise arcs, drilling.
 */
namespace cyrolor.Parsers
{
    public enum MoveType
    {
        Rapid,
        Linear,
        ArcCW,
        ArcCCW,
        Drill
    }
}
