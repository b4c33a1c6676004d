using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Raises onTimedout every period on a background thread until disposed.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string, Exception> onException;
        public Action onTimedout;
        /// <summary>
        /// Run the thread below normal priority (the default); read at Start.
        /// </summary>
        public bool lowPriority = true;

        private readonly object lck = new object();
        private Thread thread;
        private int period;
        private bool isClosing;

        public void Start(int seconds)
        {
            this.period = seconds * 1000;
            this.thread = new Thread(this.run);
            this.thread.IsBackground = true;
            this.thread.Name = "SOLNOTECPolling";
            if (this.lowPriority) this.thread.Priority = ThreadPriority.BelowNormal;
            this.thread.Start();
        }

        /// <summary>
        /// Stops the thread and waits for a running onTimedout, so none is raised afterwards.
        /// </summary>
        public void Dispose()
        {
            lock (this.lck)
            {
                this.isClosing = true;
                Monitor.PulseAll(this.lck);
            }
            if (this.thread != null && this.thread != Thread.CurrentThread) this.thread.Join();
        }

        private void run()
        {
            while (true)
            {
                lock (this.lck)
                {
                    if (!this.isClosing) Monitor.Wait(this.lck, this.period);
                    if (this.isClosing) return;
                }
                try
                {
                    if (this.onTimedout != null) this.onTimedout();
                }
                catch (Exception e)
                {
                    if (this.onException != null) this.onException("SOLNOTECPolling.onTimedout", e);
                }
            }
        }
    }
}
