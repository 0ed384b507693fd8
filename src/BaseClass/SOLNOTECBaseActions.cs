using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The callbacks, state and settings that a driver shares with the control system.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        #region Events

        /// <summary>
        /// Trace output.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Exceptions, with the place they were caught.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// A link pass begins.
        /// </summary>
        public Action onBegin;

        /// <summary>
        /// A link pass ends.
        /// </summary>
        public Action onEnd;

        /// <summary>
        /// A problem to show the user.
        /// </summary>
        public Action<string> onError;

        /// <summary>
        /// A device no longer accepts its token.
        /// </summary>
        public Action onInvalidToken;

        /// <summary>
        /// A configured address is not valid.
        /// </summary>
        public Action onInvalidIP;

        /// <summary>
        /// A device is reported.
        /// </summary>
        public Action<SOLNOTECBaseDevice> onAdd;

        /// <summary>
        /// A reported device changed.
        /// </summary>
        public Action<SOLNOTECBaseDevice> onUpdate;

        #endregion

        #region Data

        /// <summary>
        /// Whether Link has run.
        /// </summary>
        public bool isLinked { get; protected set; } = false;

        /// <summary>
        /// Whether any device responds.
        /// </summary>
        public bool isOnline { get; protected set; } = false;

        /// <summary>
        /// Seconds between health checks.
        /// </summary>
        public int pollingSeconds { get; set; } = 60;

        #endregion

        #region Methods

        /// <summary>
        /// Stops the driver and releases its devices.
        /// </summary>
        public abstract void Dispose();

        #endregion
    }
}
