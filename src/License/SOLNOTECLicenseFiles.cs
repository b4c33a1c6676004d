using System;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Where the debug flag files live, and the driver version shown in console lines.
    /// </summary>
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// Folder watched for debug flag files; settable, by default under the temp folder.
        /// </summary>
        public static string debugFolder = Path.Combine(Path.GetTempPath(), "SOLNOTEC", "debug");

        /// <summary>
        /// Flag file name that turns tracing on for every driver.
        /// </summary>
        public const string debugFlagAny = "any";

        /// <summary>
        /// The assembly's version as text, "" when it has none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            Version version = assembly.GetName().Version;
            return version != null ? version.ToString() : string.Empty;
        }
    }
}
