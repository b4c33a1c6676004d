/*
 * Specializes a button-list device so that its list is an interlock list built from the device's
 * cover type, then exposes that list's current value and mode setting.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock( ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number=10) :
            base(owner, device, item, number)
        {
            // intentionally empty
        }
        /// <summary>
        /// Logs the device name, item and count, then builds the interlock list with a fixed 100 as
        /// its third argument.
        /// </summary>
        protected override SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(ai.me(724730791),
                device().Name, item,number));
            // Throws InvalidCastException if device() is not a SOLNOTECListButtonsDevice.
            return new SDK.Extension.CPLLCSDKExtensionUIListInterlock(owner, ((SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice)device()).coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string when _list is null, is not an interlock list, or has a null
        /// Current.
        /// </summary>
        public string Current { get => (_list as SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        /// <summary>
        /// Logs the request, then quietly does nothing if _list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(ai.me(724731006) + device().Name + ai.me(724703612) + mode);
            (_list as SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
