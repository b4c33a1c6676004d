using System;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// Channel capability: which optional parts exist, and channel up, down and last.
    /// </summary>
    [SOLNOTECApi("mediaChannel")]
    public class SOLNOTECMediaChannel
    {
        public bool hasCurrent;
        public bool hasName;
        public bool hasSet;

        public Action<SOLNOTECCommandFunction> onUp;
        public Action<SOLNOTECCommandFunction> onDown;
        public Action<SOLNOTECCommandFunction> onLast;
    }
}
