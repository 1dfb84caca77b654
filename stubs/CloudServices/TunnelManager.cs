// Stand-in for Tunnel Manager: per gateway ID a tunnel (tunnels/<opgid>: remote port, instance, service;
// remote ports from RemotePortStart up), the application instances registered behind a gateway
// (apps/<opgid>, one a line), the SSH gateway's host and port from its settings and its host key
// (ssh_host_rsa_key, made on first start).
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Galbemex.Services.CloudLink.Library.Installer;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

namespace CloudServices
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    internal class TunnelManager : ITunnelManagerService
    {
        private readonly string m_tunnelsDir;
        private readonly string m_appsDir;
        private readonly string m_sshHost;
        private readonly int m_sshPort;
        private readonly int m_remotePortStart;
        private readonly string m_hostKey;

        public TunnelManager(string stateDir, string sshHost, int sshPort, int remotePortStart)
        {
            m_tunnelsDir = Directory.CreateDirectory(Path.Combine(stateDir, "tunnels")).FullName;
            m_appsDir = Directory.CreateDirectory(Path.Combine(stateDir, "apps")).FullName;
            m_sshHost = sshHost;
            m_sshPort = sshPort;
            m_remotePortStart = remotePortStart;

            string keyFile = Path.Combine(stateDir, "ssh_host_rsa_key");
            if (!File.Exists(keyFile))
            {
                CertificateManager.WritePem(keyFile, CertificateManager.NewKeyPair().Private);
            }
            RsaPrivateCrtKeyParameters key;
            using (StreamReader reader = File.OpenText(keyFile))
            {
                key = (RsaPrivateCrtKeyParameters)((AsymmetricCipherKeyPair)new PemReader(reader).ReadObject()).Private;
            }
            using (MemoryStream blob = new MemoryStream())
            {
                foreach (byte[] part in new[] { Encoding.ASCII.GetBytes("ssh-rsa"), key.PublicExponent.ToByteArray(), key.Modulus.ToByteArray() })
                {
                    blob.Write(new[] { (byte)(part.Length >> 24), (byte)(part.Length >> 16), (byte)(part.Length >> 8), (byte)part.Length }, 0, 4);
                    blob.Write(part, 0, part.Length);
                }
                m_hostKey = "ssh-rsa " + Convert.ToBase64String(blob.ToArray());
            }
        }

        public TunnelDetails GetTunnelDetails(string opgid, string instName, string serviceName)
        {
            string file = GatewayFile(m_tunnelsDir, opgid);
            if (!File.Exists(file))
            {
                int[] used = Directory.GetFiles(m_tunnelsDir).Select(f => int.Parse(File.ReadAllText(f).Split(' ')[0])).ToArray();
                int port = m_remotePortStart;
                while (used.Contains(port))
                {
                    port++;
                }
                File.WriteAllText(file, port + " " + instName + " " + serviceName);
                Console.WriteLine("Tunnel for " + opgid + ": remote port " + port);
            }
            return new TunnelDetails
            {
                SSHHost = m_sshHost,
                SSHPort = m_sshPort,
                RemoteSSHPort = int.Parse(File.ReadAllText(file).Split(' ')[0]),
                SSHServerPublicKey = m_hostKey
            };
        }

        public void RemoveTunnelData(string opgid, bool keepData)
        {
            Console.WriteLine("Remove tunnel of " + opgid + (keepData ? ", keep its applications" : string.Empty));
            File.Delete(GatewayFile(m_tunnelsDir, opgid));
            if (!keepData)
            {
                File.Delete(GatewayFile(m_appsDir, opgid));
            }
        }

        public string[] GetApplicationInstances(string opgid)
        {
            string file = GatewayFile(m_appsDir, opgid);
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray() : new string[0];
        }

        public void Ping()
        {
            Console.WriteLine("Ping");
        }

        private static string GatewayFile(string dir, string opgid)
        {
            if (string.IsNullOrEmpty(opgid) || opgid.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw Program.Fault("4001", "Invalid gateway ID.");
            }
            return Path.Combine(dir, opgid);
        }
    }
}
