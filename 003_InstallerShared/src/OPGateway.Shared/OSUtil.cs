using System;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class OSUtil
    {
        public static string Name { get { throw new NotImplementedException(); } }
        public static bool IsUserAdministrator() { throw new NotImplementedException(); }
        public static string OSName() { throw new NotImplementedException(); }
        public static string OSArchitecture() { throw new NotImplementedException(); }
        public static bool CheckSupportedVersionFreshInstall() { throw new NotImplementedException(); }
        public static bool CheckSupportedVersion() { throw new NotImplementedException(); }
    }
}
