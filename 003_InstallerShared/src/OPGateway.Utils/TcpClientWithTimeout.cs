using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class TcpClientWithTimeout
    {
        public TcpClientWithTimeout(string hostname, int port, int timeoutMilliseconds, ILibLogger logger, ConnectionSettings connectionSettings) { throw new NotImplementedException(); }
        public bool Connect() { throw new NotImplementedException(); }
    }
}
