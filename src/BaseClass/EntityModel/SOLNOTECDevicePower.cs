using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Power capability: the reported state and the host's on, off and toggle commands.
    /// </summary>
    [SOLNOTECApi("devicePower")]
    public class SOLNOTECDevicePower
    {
        public SOLNOTECDevicePowerState state = SOLNOTECDevicePowerState.Off;

        public Action onOn;
        public Action onOff;
        public Action onToggle;
    }
}
