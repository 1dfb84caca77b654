/*
 * Tests the installer's shared code for proxy settings, machine checks, connection checks and
 * endpoint lookup. Every log line is captured in a UtilTestLog, which the constructor sets on
 * GlobalDataStore.Instance. UtilTestFiles makes fresh temporary folders and writes appSettings
 * configs from key and value pairs. The proxy test encrypts a password with a generated RSA key,
 * stores the key as PEM under OpenSSH/bin, and expects HttpProxyHelper to return the plain
 * password. The connection tests use loopback listeners, one of which answers proxy CONNECT
 * requests, to see checks pass and fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace InstallerShared.Tests
{
    /// <summary>
    /// Each log call is kept as one string: the level when given, the message, and the exception's
    /// type name. Tests can then match lines by text or by pattern.
    /// </summary>
    internal class UtilTestLog : ILibLogger
    {
        public readonly List<string> Lines = new List<string>();
        public void Log(string message) { Lines.Add(message); }
        public void Log(LogLevel level, string message) { Lines.Add(level + " " + message); }
        /// <summary>
        /// A null exception leaves only a trailing space after the message.
        /// </summary>
        public void Log(string message, Exception exception) { Lines.Add(message + " " + exception?.GetType().Name); }
        public void Log(LogLevel level, string message, Exception exception) { Lines.Add(level + " " + message + " " + exception?.GetType().Name); }
    }

    internal static class UtilTestFiles
    {
        public const string ServiceConfig = "Galbemex.Services.OPGateway.OPGatewayService.exe.Config";

        public static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "i4-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static void WriteConfig(string path, params string[] kv)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // kv alternates keys and values: ("A","1","B","2") gives two add elements. An odd last
            // key is dropped by Length / 2, and values are inserted as written, without escaping.
            File.WriteAllText(path, "<configuration><appSettings>" + string.Concat(Enumerable.Range(0, kv.Length / 2)
                .Select(i => $"<add key=\"{kv[2 * i]}\" value=\"{kv[2 * i + 1]}\" />")) + "</appSettings></configuration>");
        }
    }

    public class ProxyAndMachineTests
    {
        private readonly UtilTestLog m_log = new UtilTestLog();

        public ProxyAndMachineTests()
        {
            GlobalDataStore.Instance.Log = m_log;
        }

        [Fact]
        public void ProxySettingsJob()
        {
            // The gateway's key pair in OpenSSH\bin\id_rsa1; the config holds the password encrypted with its public key.
            var dir = UtilTestFiles.NewDir();
            // The key is 1024 bits, and its pair is written as PEM for the code under test to
            // read. Encrypt with false uses PKCS#1 v1.5 padding.
            var rsa = new RSACryptoServiceProvider(1024);
            Directory.CreateDirectory(Path.Combine(dir, "OpenSSH", "bin"));
            using (var writer = File.CreateText(Path.Combine(dir, "OpenSSH", "bin", "id_rsa1")))
            {
                new PemWriter(writer).WriteObject(DotNetUtilities.GetRsaKeyPair(rsa));
            }
            var encrypted = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("s3cret pass"), false));
            UtilTestFiles.WriteConfig(Path.Combine(dir, UtilTestFiles.ServiceConfig), "PROXYISUSED", "True", "PROXYIP", "127.0.0.1",
                "PROXYPORT", "3128", "PROXYUSER", "proxyuser", "PROXYPASSWORDENCRYPTED", encrypted);
            // opgConfigFilePath.txt, which is read below, appears in this folder, and the finally
            // block deletes it.
            var issuesDir = InstallerHostTestFramework.InstallerDataDir;
            try
            {
                var properties = new DiagProperties();
                // With PROXYIP already among the properties, ReadProxyValues returns that IP even
                // though PROXYISUSED is False.
                properties.SetProperty("PROXYISUSED", "False");
                properties.SetProperty("PROXYIP", "127.0.0.9");
                HttpProxyHelper.Properties = properties;
                Assert.Equal("127.0.0.9", HttpProxyHelper.ReadProxyValues(true).Ip);

                // A fresh property set holding only INSTALLDIR makes ReadProxyValues use the
                // service config in that folder. Afterwards the decrypted password is expected in
                // PROXYPASSWORD.
                properties = new DiagProperties();
                properties.SetProperty("INSTALLDIR", dir);
                HttpProxyHelper.Properties = properties;
                var fromFolder = HttpProxyHelper.ReadProxyValues(true);
                // The other HttpProxyHelper, given the OpenSSH folder, finds no settings and
                // returns null.
                Assert.Null(Galbemex.Services.OPGateway.Utils.HttpProxyHelper.ReadProxyValues(Path.Combine(dir, "OpenSSH")));
                Assert.Equal("3128", properties.GetProperty("PROXYPORT"));
                Assert.Equal("s3cret pass", properties.GetProperty("PROXYPASSWORD"));
                // The first four lines are used flag, IP, port and user. The fifth must not hold
                // the plain password, yet GetConnectionSettings still returns it.
                var issuesLines = File.ReadAllLines(Path.Combine(issuesDir, "opgConfigFilePath.txt"));
                Assert.Equal("True|127.0.0.1|3128|proxyuser", string.Join("|", issuesLines.Take(4)));
                Assert.DoesNotContain("s3cret", issuesLines[4]);
                Assert.Equal("s3cret pass", IssuesHelper.GetConnectionSettings().Password);

                var otherConfig = Path.Combine(dir, "other.config");
                // The saved settings carry no user, and PROXYUSER must stay "kept", while the used
                // flag, IP and port are written over.
                UtilTestFiles.WriteConfig(otherConfig, "PROXYISUSED", "False", "PROXYIP", "", "PROXYPORT", "", "PROXYUSER", "kept", "PROXYPASSWORDENCRYPTED", "");
                HttpProxyHelper.SaveConnectionSettingsToConfigFile(new ConnectionSettings { UseProxy = true, Ip = "127.0.0.2", Port = "8080" }, otherConfig);
                var saved = ConfigUtil.MapConfigFile(otherConfig).AppSettings.Settings;
                Assert.Equal("True 127.0.0.2 8080 kept", string.Join(" ", new[] { "PROXYISUSED", "PROXYIP", "PROXYPORT", "PROXYUSER" }.Select(k => saved[k].Value)));

                HttpProxyHelper.SetHttpProxyData(fromFolder);
                var proxy = (WebProxy)WebRequest.DefaultWebProxy;
                Assert.Equal(new Uri("http://127.0.0.1:3128/"), proxy.Address);
                Assert.Equal("s3cret pass", ((NetworkCredential)proxy.Credentials).Password);
                // Without a port, the default proxy is set to null rather than to a WebProxy.
                HttpProxyHelper.SetHttpProxyData(new ConnectionSettings { UseProxy = true, Ip = "127.0.0.1" });
                Assert.Null(WebRequest.DefaultWebProxy);
            }
            finally
            {
                File.Delete(Path.Combine(issuesDir, "opgConfigFilePath.txt"));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MachineChecks()
        {
            // The log is new for each test instance, so the lines can be read by index: Lines[1]
            // and Lines[2] are the second and third lines logged.
            GlobalDataStore.Instance.AddInstallationInfo();
            Assert.Matches(@"^ Installed by admin or elevated (True|False)$", m_log.Lines[1]);
            Assert.Matches(@"^ System .+ x(64|86)$", m_log.Lines[2]);

            // Not Windows: the gateway service is Windows only, so neither check passes here.
            Assert.False(GlobalDataStore.Instance.CheckSupportedVersion(true));
            Assert.False(GlobalDataStore.Instance.CheckSupportedVersion(false));

            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            GlobalDataStore.Instance.CheckConnection("127.0.0.1", port, "117", "Could not connect to Tunnel Manager.", null);
            // This must match a whole log line, including the two spaces after "to".
            Assert.Contains($" Connection to  127.0.0.1:{port} is OK", m_log.Lines);
            listener.Stop();
            // Once the listener stops, the same check throws an IPPException carrying the code
            // passed in, 117.
            var e = Assert.Throws<IPPException>(() => GlobalDataStore.Instance.CheckConnection("127.0.0.1", port, "117", "Could not connect to Tunnel Manager.", null));
            Assert.Equal("117", e.ErrorCode);
        }

        [Fact]
        public async Task ConnectionThroughProxyNeedsTheProxyToAcceptTheTunnel()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var request = "";
            // Serves two connections in turn. The first has its request lines gathered up to the
            // blank line and gets 200; the second gets 403 without its request being read.
            var serving = Task.Run(() =>
            {
                for (var i = 0; i < 2; i++)
                {
                    using (var client = proxy.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream());
                        // The i == 0 test in the loop condition skips reading on the second
                        // connection.
                        for (var line = reader.ReadLine(); i == 0 && !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        {
                            request += line + "|";
                        }
                        var answer = Encoding.ASCII.GetBytes(i == 0 ? "HTTP/1.1 200 Connection established\r\n\r\n" : "HTTP/1.1 403 Forbidden\r\n\r\n");
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
            });
            var settings = new ConnectionSettings { UseProxy = true, Ip = "127.0.0.1", Port = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString(), User = "u", Password = "p" };

            // The first check gets the 200 reply and passes. The second gets 403 and throws with
            // its own code, 133.
            GlobalDataStore.Instance.CheckConnection("allowed.example", 443, "132", "No update server.", settings);
            var e = Assert.Throws<IPPException>(() => GlobalDataStore.Instance.CheckConnection("other.example", 443, "133", "No static server.", settings));
            // Awaiting the server task first ensures request is complete before it is compared.
            await serving;
            proxy.Stop();

            Assert.Equal("133", e.ErrorCode);
            // Only the first request is recorded: the CONNECT line, a Host header and Basic proxy
            // credentials from the settings' user and password, each followed by the separator.
            Assert.Equal("CONNECT allowed.example:443 HTTP/1.1|Host: allowed.example:443|Proxy-Authorization: Basic dTpw|", request);
        }

        [Fact]
        public void EndpointFallsBackToTheAppSettingWhenNoClientEndpointHasTheName()
        {
            var document = new XmlDocument();
            document.LoadXml("<configuration><appSettings><add key=\"TunnelManagerEndpoint\" value=\"http://127.0.0.1:38080/tm\" /></appSettings>"
                + "<system.serviceModel><client><endpoint name=\"EjbcaWrapperPort\" address=\"http://127.0.0.1:38081/w\" /></client></system.serviceModel></configuration>");

            // A client endpoint with the given name wins. When none has that name, the appSettings
            // value under the second key is returned.
            Assert.Equal("http://127.0.0.1:38081/w", GlobalDataStore.Instance.ExtractEndpoint(document, "EjbcaWrapperPort", "WrapperEndpoint"));
            Assert.Equal("http://127.0.0.1:38080/tm", GlobalDataStore.Instance.ExtractEndpoint(document, "TunnelManagerPort", "TunnelManagerEndpoint"));
        }
    }
}
