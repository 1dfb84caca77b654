using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    public class CertificateUtility
    {
        public CertificateUtility(ProxyClientContext proxyClientContext) { throw new NotImplementedException(); }
        public ILibLogger Logger { get; set; }
        public CertificateRequest CertificateReq { get; set; }
        public ODPCustomer[] GetCustomersList() { throw new NotImplementedException(); }
        public void CheckOpgVersion() { throw new NotImplementedException(); }
        public List<string> GetRootCertificates() { throw new NotImplementedException(); }
        public void AddGalbemexRootCertificateInTrustedStore(X509Certificate2 rootCertificate) { throw new NotImplementedException(); }
        public OpgCredentials GetCertificate(long customerId, string opgid, string certPath, string certPass) { throw new NotImplementedException(); }
        public OpgCredentials GetCertificate(long customerId, OpgKeys opgKeys) { throw new NotImplementedException(); }
        public X509Certificate2 GetServerCertificate(OpgCredentials credentials, string pfxPath, string pfxPass) { throw new NotImplementedException(); }
        public OpgKeys GetOPGCertKeyPair(string opgid, string certPath, string certPass) { throw new NotImplementedException(); }
        public void CloseSession() { throw new NotImplementedException(); }
        public void CloseChannel() { throw new NotImplementedException(); }
    }
}
