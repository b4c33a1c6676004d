using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device as the extension publishes it: identity, availability and its console and exception callbacks.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public int Number { get; set; }
        public bool isAvailable { get; set; }
    }
}
