// Stand-in for the Crestron host: configuration errors by item id. Not the host's code.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}
