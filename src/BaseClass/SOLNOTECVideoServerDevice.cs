namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A video source device (player, set-top box) with its capabilities.
    /// </summary>
    public class SOLNOTECVideoServerDevice : SOLNOTECBaseDevice
    {
        private readonly SOLNOTECVideoServerCapabilities _capabilities = new SOLNOTECVideoServerCapabilities();

        public SOLNOTECVideoServerCapabilities Capabilities { get { return this._capabilities; } }
    }
}
