using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace dalreNor.Plugins.KeepAlive
{
    /// <summary>
    /// Keeps the device from suspending by resetting the system idle timer every 10 seconds
    /// until disposed. An instance dropped without Dispose stops when it is collected.
    /// </summary>
    public class KeepAlive : IDisposable
    {
        [DllImport("coredll.dll")]
        private static extern void SystemIdleTimerReset();

        private Timer timer;

        public KeepAlive()
        {
            timer = new Timer(new TimerCallback(Reset), null, 0, 10000);
        }

        ~KeepAlive()
        {
            Dispose();
        }

        /// <summary>
        /// Static, so the timer does not keep this instance alive.
        /// </summary>
        private static void Reset(object state)
        {
            SystemIdleTimerReset();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
