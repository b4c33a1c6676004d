namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// The power state a device reports.
    /// </summary>
    public enum SOLNOTECDevicePowerState
    {
        Off,
        Online
    }
}
