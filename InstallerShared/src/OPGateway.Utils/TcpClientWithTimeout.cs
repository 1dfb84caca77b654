using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// Opens a TCP connection within a timeout, directly or, when the settings use a proxy, as an
    /// HTTP CONNECT tunnel through that proxy.
    /// </summary>
    public class TcpClientWithTimeout
    {
        private readonly string m_hostname;
        private readonly int m_port;
        private readonly int m_timeoutMilliseconds;
        private readonly ILibLogger m_logger;
        private readonly ConnectionSettings m_connectionSettings;

        public TcpClientWithTimeout(string hostname, int port, int timeoutMilliseconds, ILibLogger logger, ConnectionSettings connectionSettings)
        {
            m_hostname = hostname;
            m_port = port;
            m_timeoutMilliseconds = timeoutMilliseconds;
            m_logger = logger;
            m_connectionSettings = connectionSettings;
        }

        /// <summary>
        /// True when the connection (and, through a proxy, its CONNECT) succeeds within the timeout.
        /// </summary>
        public bool Connect()
        {
            var useProxy = m_connectionSettings != null && m_connectionSettings.UseProxy && !string.IsNullOrEmpty(m_connectionSettings.Ip);
            using (var client = new TcpClient())
            {
                try
                {
                    var connecting = useProxy ? ConnectThroughProxy(client) : client.ConnectAsync(m_hostname, m_port);
                    if (connecting.Wait(m_timeoutMilliseconds))
                    {
                        return true;
                    }
                    m_logger?.Log(string.Format("Connection to {0}:{1} timed out after {2} ms", m_hostname, m_port, m_timeoutMilliseconds));
                }
                catch (Exception e)
                {
                    m_logger?.Log(LogLevel.Error, string.Format("Could not connect to {0}:{1}{2}", m_hostname, m_port, useProxy ? " through proxy " + m_connectionSettings.Ip + ":" + m_connectionSettings.Port : string.Empty), e.GetBaseException());
                }
                return false;
            }
        }

        private async Task ConnectThroughProxy(TcpClient client)
        {
            await client.ConnectAsync(m_connectionSettings.Ip, Convert.ToInt32(m_connectionSettings.Port));
            var target = m_hostname + ":" + m_port;
            var request = new StringBuilder().Append("CONNECT ").Append(target).Append(" HTTP/1.1\r\nHost: ").Append(target).Append("\r\n");
            if (!string.IsNullOrEmpty(m_connectionSettings.User))
            {
                var credentials = Encoding.UTF8.GetBytes(m_connectionSettings.User + ":" + m_connectionSettings.Password);
                request.Append("Proxy-Authorization: Basic ").Append(Convert.ToBase64String(credentials)).Append("\r\n");
            }
            var bytes = Encoding.ASCII.GetBytes(request.Append("\r\n").ToString());
            var stream = client.GetStream();
            await stream.WriteAsync(bytes, 0, bytes.Length);
            var statusLine = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync();
            // "HTTP/1.1 200 Connection established": any 2xx status opens the tunnel.
            var parts = (statusLine ?? string.Empty).Split(' ');
            if (parts.Length < 2 || !parts[1].StartsWith("2"))
            {
                throw new IOException("Proxy refused CONNECT " + target + ": " + statusLine);
            }
        }
    }
}
