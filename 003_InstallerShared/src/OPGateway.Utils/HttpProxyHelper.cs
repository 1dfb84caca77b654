using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public static class HttpProxyHelper
    {
        public static byte[] AditionalEntropy { get { throw new NotImplementedException(); } }
        public static ConnectionSettings ReadProxyValues(string installDir) { throw new NotImplementedException(); }
    }
}
