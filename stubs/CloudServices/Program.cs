// Stand-in for the Galbemex cloud services the installer talks to: Certificate Manager (WRAPPER_ENDPOINT),
// Tunnel Manager (TUNNEL_MANAGER_ENDPOINT), the SSH gateway that Tunnel Manager hands out (a TCP listener
// that sends an SSH banner) and the two update hosts (a TCP listener on UpdatePort). Address and ports come
// from CloudServices.exe.config; state is kept under ${OPG_STUB_DIR:-/tmp/opg-stubs}/cloud.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using Galbemex.Services.CloudLink.Library.Installer;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;

namespace CloudServices
{
    internal static class Program
    {
        private static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            string stateDir = Path.Combine(Environment.GetEnvironmentVariable("OPG_STUB_DIR") ?? "/tmp/opg-stubs", "cloud");
            Directory.CreateDirectory(stateDir);
            string address = settings["Address"];

            Host(new CertificateManager(stateDir, int.Parse(settings["SessionSeconds"]), settings["SupportedVersions"].Split(';')),
                typeof(ICertificateManagerService), string.Format("http://{0}:{1}/CertificateManager", address, settings["CertificateManagerPort"]));
            Host(new TunnelManager(stateDir, settings["SshHost"], int.Parse(settings["SshPort"]), int.Parse(settings["RemotePortStart"])),
                typeof(ITunnelManagerService), string.Format("http://{0}:{1}/TunnelManager", address, settings["TunnelManagerPort"]));
            Listen(address, int.Parse(settings["SshPort"]), "SSH-2.0-OpenSSH_stand-in\r\n");
            try
            {
                Listen(address, int.Parse(settings["UpdatePort"]), null);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                Console.WriteLine("Port " + settings["UpdatePort"] + " already has a listener for the update hosts");
            }
            Console.WriteLine("Cloud services stand-in ready, state in " + stateDir);
            Thread.Sleep(Timeout.Infinite);
        }

        internal static FaultException Fault(string code, string message)
        {
            Console.WriteLine("  fault " + code + ": " + message);
            return new FaultException(new IPPException(code, message).ToXml());
        }

        private static void Host(object service, Type contract, string url)
        {
            ServiceHost host = new ServiceHost(service, new Uri(url));
            host.AddServiceEndpoint(contract, new BasicHttpBinding(), "");
            ServiceDebugBehavior debug = host.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debug == null)
            {
                host.Description.Behaviors.Add(debug = new ServiceDebugBehavior());
            }
            debug.IncludeExceptionDetailInFaults = true;
            host.Open();
            Console.WriteLine(contract.Name + " at " + url);
        }

        private static void Listen(string address, int port, string banner)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            Console.WriteLine("TCP listener at " + address + ":" + port);
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        if (banner != null)
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(banner);
                            client.GetStream().Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
