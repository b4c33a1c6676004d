using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device shown to the host as a list of buttons; derived classes choose the list in newList.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        protected readonly ICPLLCOwner owner;
        private readonly SOLNOTECBaseDevice _device;
        public Action<string> onConsole;
        protected SDK.Extension.CPLLCSDKExtensionUIButtonList _list;

        /// <summary>
        /// newList runs here, so an override runs before its own class's constructor body.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item, int number)
        {
            this.owner = owner;
            this._device = device;
            this._list = this.newList(item, number);
        }

        public SOLNOTECBaseDevice device()
        {
            return this._device;
        }

        protected virtual SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new SDK.Extension.CPLLCSDKExtensionUIButtonList(this.owner, item, number);
        }
    }
}
