using System.Net;
using System.Net.Sockets;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class ServiceUtil
    {
        /// <summary>
        /// The first port at or above startPort that a listener can bind on all addresses.
        /// </summary>
        public static int GetFreePort(int startPort)
        {
            for (var port = startPort; ; port++)
            {
                var listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listener.Stop();
                }
            }
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }
    }
}
