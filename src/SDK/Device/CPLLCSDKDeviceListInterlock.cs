/*
 * A button-list device that builds its list as an interlock list, then forwards Current and
 * setMode to that list, logging through onConsole.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.SDK.Extension;
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{this.awk().Name} Name:{item} Number:{number}");
            // The 100 is passed unexplained, ahead of the item name and count.
            return new CPLLCSDKExtensionUIListInterlock(this.dta(), this.dtb().coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string when _list is not an interlock list or its Current is null.
        /// </summary>
        public string Current { get => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }

        /// <summary>
        /// When _list is another list type, the mode is only logged.
        /// </summary>
        public void setMode(string mode)
        {
            this.onConsole?.Invoke($"{this.awk().Name} Device In Mode: {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
