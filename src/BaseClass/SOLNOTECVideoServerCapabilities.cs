using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The capabilities of a video server device, each named as its class's SOLNOTECApi name.
    /// The device replaces the three button capabilities with its own; none is ever null.
    /// </summary>
    public class SOLNOTECVideoServerCapabilities
    {
        public readonly SOLNOTECDevicePower devicePower = new SOLNOTECDevicePower();
        public readonly SOLNOTECMediaDevice mediaDevice = new SOLNOTECMediaDevice();
        public readonly SOLNOTECMediaPlayback mediaPlayback = new SOLNOTECMediaPlayback();

        public SOLNOTECMenuButton menuButton = new SOLNOTECMenuButton();
        public SOLNOTECMediaMenuButton mediaMenuButton = new SOLNOTECMediaMenuButton();
        public SOLNOTECMediaChannel mediaChannel = new SOLNOTECMediaChannel();
    }
}
