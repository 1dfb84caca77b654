using System.IO;
using System.Runtime.Serialization;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    /// <summary>
    /// The SSH tunnel Tunnel Manager allocated for a gateway.
    /// </summary>
    [DataContract]
    public class TunnelDetails
    {
        [DataMember]
        public int SSHPort { get; set; }
        [DataMember]
        public string SSHHost { get; set; }
        [DataMember]
        public int RemoteSSHPort { get; set; }
        /// <summary>The SSH server's host key, "ssh-rsa AAAA...".</summary>
        [DataMember]
        public string SSHServerPublicKey { get; set; }

        /// <summary>
        /// Writes the known_hosts line for the SSH server, "[host]:port key".
        /// </summary>
        public void SaveSSHServerPublicKey(string knownHostsPath)
        {
            string host = SSHPort == 22 ? SSHHost : string.Format("[{0}]:{1}", SSHHost, SSHPort);
            File.WriteAllText(knownHostsPath, host + " " + SSHServerPublicKey + "\n");
        }
    }
}
