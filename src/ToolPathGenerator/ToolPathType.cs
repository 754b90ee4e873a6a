namespace cyrolor.ToolPathGenerator
{
    /// <summary>
    /// Move is declared first, so default(ToolPathType) is Move; new values go at the end.
    /// </summary>
    public enum ToolPathType
    {
        Move,
        LineCut,
        PTP,
        CircularCut,
        ToolChange,
        None,
        OriginalData
    }
}
