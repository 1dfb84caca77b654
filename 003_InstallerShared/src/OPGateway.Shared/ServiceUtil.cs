using System;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class ServiceUtil
    {
        public static int GetFreePort(int startPort) { throw new NotImplementedException(); }
        public static string GetHostName() { throw new NotImplementedException(); }
    }
}
