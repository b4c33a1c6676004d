#pragma warning disable CS8981 // the name is the one its callers use
using System.Globalization;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Stand-in for a string table that is not part of this source: me(id) hands back the id's decimal text.
    /// </summary>
    internal static class ai
    {
        internal static string me(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
