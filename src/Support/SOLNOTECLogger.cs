using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands trace messages to a display while it is started.
    /// </summary>
    public class SOLNOTECLogger
    {
        #region Members

        private volatile bool isStarted = false;

        /// <summary>
        /// Shows one message.
        /// </summary>
        public Action<string> displayMessage;

        #endregion

        #region Methods

        public void Start()
        {
            isStarted = true;
        }

        public void Stop()
        {
            isStarted = false;
        }

        /// <summary>
        /// Shows the message while started.
        /// </summary>
        public void Log(string message)
        {
            if (isStarted)
            {
                displayMessage?.Invoke(message);
            }
        }

        #endregion
    }
}
