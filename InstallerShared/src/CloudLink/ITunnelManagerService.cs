using System.ServiceModel;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    /// <summary>
    /// Tunnel Manager (TUNNEL_MANAGER_ENDPOINT). A gateway is named by its OPGID.
    /// </summary>
    [ServiceContract]
    public interface ITunnelManagerService
    {
        [OperationContract]
        TunnelDetails GetTunnelDetails(string opgid, string instName, string serviceName);

        [OperationContract]
        void RemoveTunnelData(string opgid, bool keepData);

        [OperationContract]
        string[] GetApplicationInstances(string opgid);

        [OperationContract]
        void Ping();
    }
}
