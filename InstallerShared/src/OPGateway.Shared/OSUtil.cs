using System;
using System.Security.Principal;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class OSUtil
    {
        // Supported versions: any Windows that .NET Framework 4.8 runs on (6.1, Windows 7 SP1 and
        // Server 2008 R2 SP1) for an upgrade, Windows 8 / Server 2012 (6.2) or later for a fresh
        // install. The gateway service is Windows only: other platforms (Mono on Unix reports
        // PlatformID.Unix with the kernel version) are not supported, so both checks give false there.
        private static readonly Version m_minVersion = new Version(6, 1);
        private static readonly Version m_minVersionFreshInstall = new Version(6, 2);

        /// <summary>
        /// The OS version number, e.g. "10.0.17763.0".
        /// </summary>
        public static string Name
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }

        /// <summary>
        /// On Mono the platform answers for the user's groups (root counts as administrator).
        /// </summary>
        public static bool IsUserAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string OSName()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// "64" or "86", logged after an "x".
        /// </summary>
        public static string OSArchitecture()
        {
            return Environment.Is64BitOperatingSystem ? "64" : "86";
        }

        public static bool CheckSupportedVersionFreshInstall()
        {
            return IsWindowsAtLeast(m_minVersionFreshInstall);
        }

        public static bool CheckSupportedVersion()
        {
            return IsWindowsAtLeast(m_minVersion);
        }

        private static bool IsWindowsAtLeast(Version version)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= version;
        }
    }
}
