namespace cyrolor.DataModels
{
    /// <summary>
    /// The default value is FullRetract, because it is declared first.
    /// </summary>
    public enum RetractMode
    {
        FullRetract,    // Tool retracts fully between cuts
        PartialRetract  // Tool retracts partially
    }
}
