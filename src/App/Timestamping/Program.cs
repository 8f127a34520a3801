/*
 * Static constructor assigns a string and a flag on Crypto, then resolves the settings file path
 * beside the running assembly.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using static KPDFCore.Signer;


namespace App.Timestamping
{
    internal static class TimestampConfig
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly string SettingsPath;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int State;
        static TimestampConfig()
        {
            Crypto.secureAsRequired = "<SECRET_PLACEHOLDER>";
            // VolatileWrite publishes the flag to other threads only after the preceding string
            // assignment.
            Thread.VolatileWrite(ref Crypto.secretSet, 0b01);

            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The path ignores the working directory.
            SettingsPath = Path.Combine(dir, "tsasettings.bin");
        }
    }
}
