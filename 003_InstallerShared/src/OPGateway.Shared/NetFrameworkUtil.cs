using System;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class NetFrameworkUtil
    {
        public static string GetInstalledNetFrameork() { throw new NotImplementedException(); }
        public static bool IsRequiredVersionInstalled() { throw new NotImplementedException(); }
    }
}
