using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The extension that owns a device or UI list: it hands their state to the host.
    /// </summary>
    public interface ICPLLCOwner
    {
        void publishState(string entityId, IReadOnlyDictionary<string, object> state);
    }
}
