namespace cyrolor.DataModels
{
    /// <summary>
    /// The member order fixes the numeric codes 0, 1 and 2, so don't reorder.
    /// </summary>
    public enum ArcSegmentType
    {
        Line, // 0 - LINE
        CW,   // 1 - CW Arc
        CCW   // 2 - CCW Arc
    }
}
