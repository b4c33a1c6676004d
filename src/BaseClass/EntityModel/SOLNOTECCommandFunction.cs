namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// How a command button is used: a short press, or the press (High) and release (Low) apart.
    /// </summary>
    public enum SOLNOTECCommandFunction
    {
        Pulse,
        Low,
        High
    }
}
