using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Utils;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    public class TunnelManagerUtility
    {
        public TunnelManagerUtility(ProxyClientContext proxyClientContext) { throw new NotImplementedException(); }
        public TunnelManagerUtility(ProxyClientContext proxyClientContext, OpgCredentials credentials) { throw new NotImplementedException(); }
        public ILibLogger Logger { get; set; }
        public OpgCredentials Credentials { get; set; }
        public ProxyClientContext ProxyClientContext { get; private set; }
        public bool HasOPApplicationInstancesBehind { get; private set; }
        public TunnelDetails GetTunnelDetails(string instName, string serviceName) { throw new NotImplementedException(); }
        public void RemoveOPGTunnelData(bool keepData) { throw new NotImplementedException(); }
        public void PingTunnelManager() { throw new NotImplementedException(); }
        public string[] GetOPApplicationInstancesBehindOPG() { throw new NotImplementedException(); }
    }
}
