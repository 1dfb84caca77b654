using System;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    public class TunnelDetails
    {
        public int SSHPort { get; set; }
        public string SSHHost { get; set; }
        public int RemoteSSHPort { get; set; }
        public void SaveSSHServerPublicKey(string knownHostsPath) { throw new NotImplementedException(); }
    }
}
