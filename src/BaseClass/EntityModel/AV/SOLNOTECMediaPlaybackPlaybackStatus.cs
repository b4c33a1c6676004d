namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// The transport state a player reports.
    /// </summary>
    public enum SOLNOTECMediaPlaybackPlaybackStatus
    {
        Stop,
        Play,
        Pause,
        ForwardScan,
        ReverseScan
    }
}
