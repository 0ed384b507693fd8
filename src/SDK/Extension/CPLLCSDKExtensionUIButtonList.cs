namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons on an owner's UI.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
    }

    /// <summary>
    /// A button list in which one mode at a time is current.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        /// <summary>
        /// Builds the list for owner's UI; it keeps only its current mode.
        /// </summary>
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
        {
        }

        /// <summary>
        /// The current mode; empty before any is set.
        /// </summary>
        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = mode ?? string.Empty;
        }
    }
}
