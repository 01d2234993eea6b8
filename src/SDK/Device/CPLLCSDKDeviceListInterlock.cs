/*
 * Builds the button list as an interlock list, then reads its current entry and forwards mode
 * changes through a cast, so any other list type yields an empty string or no call.
 */
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{key} : newList {item}:{number}");
            return new CPLLCSDKExtensionUIListInterlock(xpanel(), coverType, 100, item, number);
        }

        /// <summary>
        /// Falls back to an empty string when _list is null, is not an interlock list, or has a
        /// null Current.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            // Logs before forwarding, so the message appears even when there is no interlock list
            // to take the mode.
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock:setMode " + key + " to " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
