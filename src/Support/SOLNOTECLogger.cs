using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands logged messages to displayMessage on a background writer thread, in order.
    /// Messages logged while the writer is not running (before Start, after Stop) are dropped.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private readonly object lck = new object();
        private Queue<string> queue = new Queue<string>();
        private Thread writer;
        private bool isRunning;

        public void Start()
        {
            lock (this.lck)
            {
                if (this.isRunning) return;
                this.isRunning = true;
                this.writer = new Thread(this.write);
                this.writer.IsBackground = true;
                this.writer.Name = "SOLNOTECLogger";
                this.writer.Start();
            }
        }

        /// <summary>
        /// Stops taking messages and waits until the queued ones are written.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (this.lck)
            {
                if (!this.isRunning) return;
                this.isRunning = false;
                thread = this.writer;
                this.writer = null;
                Monitor.PulseAll(this.lck);
            }
            if (thread != Thread.CurrentThread) thread.Join();
        }

        public void Log(string message)
        {
            lock (this.lck)
            {
                if (!this.isRunning) return;
                this.queue.Enqueue(message);
                Monitor.Pulse(this.lck);
            }
        }

        private void write()
        {
            while (true)
            {
                string message;
                lock (this.lck)
                {
                    while (this.queue.Count == 0 && this.isRunning) Monitor.Wait(this.lck);
                    if (this.queue.Count == 0) return;
                    message = this.queue.Dequeue();
                }
                Action<string> display = this.displayMessage;
                if (display != null) display(message);
            }
        }
    }
}
