namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A UI list of number buttons for an item.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(SOLNOTEC.SDK.Device.ICPLLCOwner owner, string coverType, int joinBase, string item, int number)
        {
            Item = item;
            Number = number;
        }

        // item and size of the list
        public string Item { get; }
        public int Number { get; }
    }

    /// <summary>
    /// A button list of which one mode is the current one.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(SOLNOTEC.SDK.Device.ICPLLCOwner owner, string coverType, int joinBase, string item, int number)
            : base(owner, coverType, joinBase, item, number)
        {
        }

        // the current mode, empty before any is set
        public string Current { get; private set; } = string.Empty;

        // makes mode the current one
        public void setMode(string mode)
        {
            Current = mode;
        }
    }
}
