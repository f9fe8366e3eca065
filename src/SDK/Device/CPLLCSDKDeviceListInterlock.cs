/*
 * Wraps a button-list device so its list is an interlock list, and forwards the current selection
 * and mode changes to that list while logging each step to onConsole.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = CPLLCSDKExtensionUIButtonList.cMaximum) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Building the list as CPLLCSDKExtensionUIListInterlock lets the casts in Current and
        /// setMode succeed for a _list made here.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"DeviceListInterlock::{this.Device.Name}::Item::{item}::Number::{number}");
            return new CPLLCSDKExtensionUIListInterlock(this.Owner,  this.Config.coverType, 100, item, number);
        }
        /// <summary>
        /// Yields an empty string when _list is null, is another list type, or has a null Current.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            // The log line is written even when the cast below fails and the mode is dropped.
            onConsole?.Invoke("DeviceListInterlock::"+ this.Device.Name+ "::SetMode::"+ mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
