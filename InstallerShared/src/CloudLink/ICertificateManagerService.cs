using System.ServiceModel;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    /// <summary>
    /// Certificate Manager (WRAPPER_ENDPOINT). Errors come back as faults whose text is IPPException.ToXml().
    /// </summary>
    [ServiceContract]
    public interface ICertificateManagerService
    {
        [OperationContract]
        string StartSession(string email, string password, string licenseKey);

        [OperationContract]
        ODPCustomer[] GetCustomers(string sessionId);

        [OperationContract]
        void EndSession(string sessionId);

        [OperationContract]
        void CheckOpgVersion(string version);

        [OperationContract]
        string[] GetRootCertificates();

        /// <summary>Returns the DER certificate issued to the gateway for the RSA public key (XML).</summary>
        [OperationContract]
        byte[] IssueClientCertificate(string sessionId, long customerId, string opgid, string publicKeyXml);

        /// <summary>Returns the DER server certificate for the host; the caller proves itself with its client certificate.</summary>
        [OperationContract]
        byte[] IssueServerCertificate(byte[] clientCertificate, string hostName, string publicKeyXml);
    }
}
