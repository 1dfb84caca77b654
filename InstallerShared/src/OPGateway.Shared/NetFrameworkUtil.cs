/*
 * Reports which .NET Framework 4.5-or-later release is installed, from the Release DWORD under the
 * NDP v4 Full registry key. GetRelease reads it, yielding 0 when the key or value is missing. The
 * table is then scanned newest first and the first threshold the value reaches names the version,
 * so 0 falls through to the not-detected text.
 */
using System;
using Microsoft.Win32;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class NetFrameworkUtil
    {
        private const string NdpFullKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>
        /// Also the threshold IsRequiredVersionInstalled checks against, so that check and the "4.8
        /// or later" label agree.
        /// </summary>
        private const int Release48 = 528040;

        // The lowest Release value of each version, newest first.
        private static readonly Tuple<int, string>[] s_releases =
        {
            Tuple.Create(Release48, "4.8 or later"),
            Tuple.Create(461808, "4.7.2"),
            Tuple.Create(461308, "4.7.1"),
            Tuple.Create(460798, "4.7"),
            Tuple.Create(394802, "4.6.2"),
            Tuple.Create(394254, "4.6.1"),
            Tuple.Create(393295, "4.6"),
            Tuple.Create(379893, "4.5.2"),
            Tuple.Create(378675, "4.5.1"),
            Tuple.Create(378389, "4.5")
        };

        /// <summary>
        /// The installed .NET Framework as text, e.g. ".NET Framework 4.8 or later" or ".NET Framework 4.7.2".
        /// </summary>
        public static string GetInstalledNetFrameork()
        {
            int release = GetRelease();
            // Order matters: for 461814 the 528040 entry fails and 461808 matches, giving "4.7.2".
            // Sorted oldest first, every value would stop at "4.5".
            foreach (var version in s_releases)
            {
                if (release >= version.Item1)
                {
                    return ".NET Framework " + version.Item2;
                }
            }
            return "No .NET Framework 4.5 or later version detected";
        }

        public static bool IsRequiredVersionInstalled()
        {
            return GetRelease() >= Release48;
        }

        private static int GetRelease()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NdpFullKey))
            {
                // A missing key gives null through the null-conditional call, and the fallback
                // makes it 0.
                return Convert.ToInt32(key?.GetValue("Release") ?? 0);
            }
        }
    }
}
