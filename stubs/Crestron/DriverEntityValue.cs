// Stand-in for the Crestron host: a value that a configuration item carries, text or number. Not the host's code.
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public class DriverEntityValue
    {
        public DriverEntityValue(string text) { Text = text; }

        public DriverEntityValue(long number) { Number = number; }

        public string Text { get; }

        public long? Number { get; }

        public override string ToString()
        {
            return Number.HasValue ? Number.Value.ToString(CultureInfo.InvariantCulture) : Text;
        }
    }
}
