using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while the file folder/name exists, checked every second, so the folder
    /// need not exist yet.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private string path;
        private bool _isSet;
        private SOLNOTECPolling poll;
        private bool isClosing;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.path = Path.Combine(folder, name);
        }

        public bool isSet { get { return this._isSet; } }

        /// <summary>
        /// Checks at once, so a file that already exists raises onChanged(true) here, then every
        /// second.
        /// </summary>
        public void Start()
        {
            this.check();
            this.poll = new SOLNOTECPolling();
            this.poll.onException = (message, exception) => { this.report(message, exception); };
            this.poll.onTimedout = () => { this.check(); };
            this.poll.Start(1);
        }

        public void Dispose()
        {
            this.isClosing = true;
            if (this.poll != null) this.poll.Dispose();
        }

        // Raises onChanged once per change of the file's existence.
        private void check()
        {
            if (this.isClosing) return;
            bool set = File.Exists(this.path);
            if (set == this._isSet) return;
            this._isSet = set;
            try
            {
                if (this.onChanged != null) this.onChanged(set);
            }
            catch (Exception e)
            {
                this.report("SOLNOTECFileFlag.onChanged", e);
            }
        }

        private void report(string message, Exception exception)
        {
            if (this.onException != null) this.onException(message, exception);
        }
    }
}
