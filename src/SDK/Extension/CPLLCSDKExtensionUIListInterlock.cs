using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list where one mode is selected at a time; each change of mode is handed to the host.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly string _coverType;
        private readonly int _coverSize;
        private volatile string _current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int coverSize, string item, int number) :
            base(owner, item, number)
        {
            this._coverType = coverType;
            this._coverSize = coverSize;
        }

        /// <summary>
        /// The selected mode; empty before any.
        /// </summary>
        public string Current { get { return this._current; } }

        /// <summary>
        /// Selects the mode in place of the previous one; the host hears only of a change.
        /// </summary>
        public void setMode(string mode)
        {
            if (mode == this._current) return;
            this._current = mode;
            this.publish();
        }

        protected override Dictionary<string, object> state()
        {
            Dictionary<string, object> s = base.state();
            s["coverType"] = this._coverType;
            s["coverSize"] = this._coverSize;
            s["current"] = this._current;
            return s;
        }
    }
}
