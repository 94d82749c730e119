using System;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The owner of a device list, handed in by the caller.
    /// </summary>
    public interface ICPLLCOwner
    {
    }

    /// <summary>
    /// A list-buttons device with the UI button list it builds for an item and size.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        // debug event
        public Action<string> onConsole;

        // the UI list
        protected SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList _list;

        // owner and device
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice _device;

        public CPLLCSDKDeviceButtonList(
            ICPLLCOwner owner,
            SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device,
            string item,
            int number)
        {
            _owner = owner;
            _device = device;
            _list = newList(item, number);
        }

        // the owner handed in
        protected ICPLLCOwner Owner => _owner;

        // the list-buttons device
        protected SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice Device => _device;

        /// <summary>
        /// Builds the plain button list.
        /// </summary>
        protected virtual SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList(Owner, Device.coverType, 100, item, number);
        }
    }
}
