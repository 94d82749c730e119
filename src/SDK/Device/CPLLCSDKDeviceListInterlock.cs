/*
 * Makes a device button list whose underlying list is an interlock list, and exposes that list's
 * current value and mode setting through a type check on the stored list.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(
            ICPLLCOwner owner,
            SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device,
            string item,
            int number = 10) : base(owner, device, item, number)
        {
        }

        protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{Device.Name}: Interlock List: {item} with size {number}");
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(
                Owner,
                Device.coverType,
                100,
                item,
                number);
        }

        /// <summary>
        /// Returns an empty string, not null, when the stored list is missing or is not an
        /// interlock list.
        /// </summary>
        public string Current => (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Logs every request, but the mode reaches the list only when it is an interlock list;
        /// otherwise nothing more happens.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"{Device.Name}: Set Interlock List Mode: {mode}");
            (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
