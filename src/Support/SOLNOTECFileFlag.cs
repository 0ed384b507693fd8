using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Watches whether a flag file exists.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        #region Constants

        public const int cCheckMs = 1000; // milliseconds between checks.

        #endregion

        #region Events

        /// <summary>
        /// The file appeared (true) or went (false).
        /// </summary>
        public Action<bool> onChanged;

        /// <summary>
        /// Exceptions, with the place they were caught.
        /// </summary>
        public Action<string, Exception> onException;

        #endregion

        #region Members

        private readonly string folder, name;
        private readonly object sync = new object();
        private Timer timer;
        private bool wasSet;

        #endregion

        #region Constructors

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Whether the file exists now.
        /// </summary>
        public bool isSet
        {
            get { return SOLNOTECFile.Exists(folder, name); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Begins watching; a file already there is reported at the first check.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                wasSet = false;
                timer?.Dispose();
                timer = new Timer(check, null, cCheckMs, cCheckMs);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void check(object state)
        {
            try
            {
                bool n = isSet;
                lock (sync)
                {
                    if (timer == null || n == wasSet)
                    {
                        return;
                    }
                    wasSet = n;
                }
                onChanged?.Invoke(n);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag.check: " + name, e);
            }
        }

        #endregion
    }
}
