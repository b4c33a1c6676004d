using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons shown to the host, named from the item ("item 1" .. "item number").
    /// Its state reaches the host through the owner, under the item as entity id.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        private readonly string _item;
        private readonly List<string> _buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            this.owner = owner;
            this._item = item;
            for (int i = 1; i <= number; i++)
                this._buttons.Add(item + " " + i);
        }

        /// <summary>
        /// The state handed to the host.
        /// </summary>
        protected virtual Dictionary<string, object> state()
        {
            return new Dictionary<string, object>() { { "buttons", this._buttons.ToArray() } };
        }

        protected void publish()
        {
            this.owner.publishState(this._item, this.state());
        }
    }
}
