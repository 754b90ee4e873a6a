namespace cyrolor.ToolPathGenerator
{
    /// <summary>
    /// None is declared last, so default(ToolPathType) is Move.
    /// </summary>
    public enum ToolPathType
    {
        Move,
        LineCut,
        PTP,
        CircularCut,
        ToolChange,
        None
    }
}
