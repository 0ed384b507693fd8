using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A repeating tick that a driver starts, stops and runs at once on demand.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        #region Events

        /// <summary>
        /// Runs on every tick.
        /// </summary>
        public Action onTimedout;

        /// <summary>
        /// Trace output.
        /// </summary>
        public Action<string> onConsole;

        #endregion

        #region Members

        private readonly object sync = new object();
        private Timer timer;
        private bool isDisposed = false;

        #endregion

        #region Methods

        /// <summary>
        /// (Re)starts the tick: the first comes after seconds, then one every seconds.
        /// </summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling Start {seconds}");
            lock (sync)
            {
                if (isDisposed)
                {
                    return;
                }
                timer?.Dispose();
                timer = new Timer(tick, null, seconds * 1000, seconds * 1000);
            }
        }

        /// <summary>
        /// Stops the tick until the next Start.
        /// </summary>
        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECPolling Stop");
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Runs one tick now, on the caller's thread.
        /// </summary>
        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling PollNow");
            tick(null);
        }

        /// <summary>
        /// Stops the tick for good.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                isDisposed = true;
            }
            Stop();
        }

        private void tick(object state)
        {
            lock (sync)
            {
                if (isDisposed)
                {
                    return;
                }
            }
            onTimedout?.Invoke();
        }

        #endregion
    }
}
