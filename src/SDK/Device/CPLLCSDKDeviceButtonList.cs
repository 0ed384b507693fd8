namespace SOLNOTEC.SDK.Device
{
    using System;
    using SOLNOTEC.SDK.Extension;
    public abstract class CPLLCSDKDeviceButtonList
    {
        private readonly ICPLLCOwner owner;
        private readonly BaseClass.SOLNOTECListButtonsDevice device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, BaseClass.SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        /// <summary>
        /// Builds the UI list that this device's buttons are shown in.
        /// </summary>
        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);

        /// <summary>
        /// The device, whose name log lines start with.
        /// </summary>
        protected BaseClass.SOLNOTECBaseDevice awk() => device;

        /// <summary>
        /// The owner that the UI list is built for.
        /// </summary>
        protected ICPLLCOwner dta() => owner;

        /// <summary>
        /// The list buttons device.
        /// </summary>
        protected BaseClass.SOLNOTECListButtonsDevice dtb() => device;
    }
}
