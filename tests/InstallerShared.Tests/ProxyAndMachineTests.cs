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
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;
using UtilsProxy = Galbemex.Services.OPGateway.Utils.HttpProxyHelper;

namespace InstallerShared.Tests
{
    internal class UtilTestLog : ILibLogger
    {
        public readonly List<string> Lines = new List<string>();
        public void Log(string message) { Lines.Add(message); }
        public void Log(LogLevel level, string message) { Lines.Add(level + " " + message); }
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

        public static void WriteConfig(string path, params string[] keyValues)
        {
            var adds = string.Concat(Enumerable.Range(0, keyValues.Length / 2).Select(i => $"<add key=\"{keyValues[2 * i]}\" value=\"{keyValues[2 * i + 1]}\" />"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, $"<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>{adds}</appSettings></configuration>");
        }
    }

    public class ProxyAndMachineTests
    {
        private readonly UtilTestLog m_log = new UtilTestLog();

        public ProxyAndMachineTests()
        {
            GlobalDataStore.Instance.Log = m_log;
        }

        // An install folder whose service config holds the proxy, the password encrypted with the
        // public key of the key pair in OpenSSH\bin\id_rsa1.
        private static string MakeInstallDirWithProxy(string password)
        {
            var dir = UtilTestFiles.NewDir();
            var generator = new RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
            var pair = generator.GenerateKeyPair();
            Directory.CreateDirectory(Path.Combine(dir, "OpenSSH", "bin"));
            using (var writer = File.CreateText(Path.Combine(dir, "OpenSSH", "bin", "id_rsa1")))
            {
                new PemWriter(writer).WriteObject(pair);
            }
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(DotNetUtilities.ToRSA((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)pair.Public).ToXmlString(false));
            var encrypted = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), false));
            UtilTestFiles.WriteConfig(Path.Combine(dir, UtilTestFiles.ServiceConfig), "PROXYISUSED", "True", "PROXYIP", "127.0.0.1",
                "PROXYPORT", "3128", "PROXYUSER", "proxyuser", "PROXYPASSWORDENCRYPTED", encrypted);
            return dir;
        }

        [Fact]
        public void ProxySettingsJob()
        {
            var dir = MakeInstallDirWithProxy("s3cret pass");
            var issuesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galbemex", "Galbemex Installer");
            var issuesFile = Path.Combine(issuesDir, "opgConfigFilePath.txt");
            var madeIssuesDir = !Directory.Exists(issuesDir);
            Directory.CreateDirectory(issuesDir);
            try
            {
                var properties = new DiagProperties();
                properties.SetProperty("PROXYISUSED", "False");
                properties.SetProperty("PROXYIP", "127.0.0.1");
                HttpProxyHelper.Properties = properties;
                var fromProperties = HttpProxyHelper.ReadProxyValues(true);
                Assert.False(fromProperties.UseProxy);
                Assert.Equal("127.0.0.1", fromProperties.Ip);

                properties = new DiagProperties();
                properties.SetProperty("INSTALLDIR", dir);
                HttpProxyHelper.Properties = properties;
                var fromFolder = HttpProxyHelper.ReadProxyValues(true);
                Assert.True(fromFolder.UseProxy);
                Assert.Equal("3128", properties.GetProperty("PROXYPORT"));
                Assert.Equal("s3cret pass", properties.GetProperty("PROXYPASSWORD"));

                var lines = File.ReadAllLines(issuesFile);
                Assert.Equal(new[] { "True", "127.0.0.1", "3128", "proxyuser" }, lines.Take(4));
                Assert.DoesNotContain("s3cret", lines[4]);
                var forIssues = IssuesHelper.GetConnectionSettings();
                Assert.Equal("s3cret pass", forIssues.Password);

                var otherConfig = Path.Combine(UtilTestFiles.NewDir(), UtilTestFiles.ServiceConfig);
                UtilTestFiles.WriteConfig(otherConfig, "PROXYISUSED", "False", "PROXYIP", "", "PROXYPORT", "", "PROXYUSER", "kept", "PROXYPASSWORDENCRYPTED", "");
                HttpProxyHelper.SaveConnectionSettingsToConfigFile(new ConnectionSettings { UseProxy = true, Ip = "127.0.0.2", Port = "8080", PasswordEncrypted = fromFolder.PasswordEncrypted }, otherConfig);
                var saved = ConfigUtil.MapConfigFile(otherConfig).AppSettings.Settings;
                Assert.Equal(new[] { "True", "127.0.0.2", "8080", "kept", fromFolder.PasswordEncrypted },
                    new[] { "PROXYISUSED", "PROXYIP", "PROXYPORT", "PROXYUSER", "PROXYPASSWORDENCRYPTED" }.Select(k => saved[k].Value));
                Directory.Delete(Path.GetDirectoryName(otherConfig), true);

                HttpProxyHelper.SetHttpProxyData(fromFolder);
                var proxy = (WebProxy)WebRequest.DefaultWebProxy;
                Assert.Equal(new Uri("http://127.0.0.1:3128/"), proxy.Address);
                Assert.Equal("s3cret pass", ((NetworkCredential)proxy.Credentials).Password);
                HttpProxyHelper.SetHttpProxyData(new ConnectionSettings { UseProxy = true, Ip = "127.0.0.1" });
                Assert.Null(WebRequest.DefaultWebProxy);
            }
            finally
            {
                File.Delete(issuesFile);
                if (madeIssuesDir)
                {
                    Directory.Delete(issuesDir);
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AFolderWithoutProxyKeysOrConfigGivesNoProxy()
        {
            var dir = UtilTestFiles.NewDir();
            Assert.Null(UtilsProxy.ReadProxyValues(dir));
            UtilTestFiles.WriteConfig(Path.Combine(dir, UtilTestFiles.ServiceConfig), "OPGID", "x");
            Assert.Null(UtilsProxy.ReadProxyValues(dir));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MachineChecks()
        {
            GlobalDataStore.Instance.AddInstallationInfo();
            Assert.Equal(" VCG version 8.6", m_log.Lines[0]);
            Assert.Matches(@"^ Installed by admin or elevated (True|False)$", m_log.Lines[1]);
            Assert.Matches(@"^ System .+ x(64|86)$", m_log.Lines[2]);

            // Not Windows: the gateway service is Windows only, so neither check passes here.
            Assert.False(GlobalDataStore.Instance.CheckSupportedVersion(true));
            Assert.False(GlobalDataStore.Instance.CheckSupportedVersion(false));
            Assert.Contains(m_log.Lines, l => l.StartsWith(".net framework installed: "));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            GlobalDataStore.Instance.CheckConnection("127.0.0.1", port, "117", "Could not connect to Tunnel Manager.", null);
            Assert.Contains($" Connection to  127.0.0.1:{port} is OK", m_log.Lines);
            listener.Stop();
            var e = Assert.Throws<IPPException>(() => GlobalDataStore.Instance.CheckConnection("127.0.0.1", port, "117", "Could not connect to Tunnel Manager.", null));
            Assert.Equal("117", e.ErrorCode);
        }

        [Fact]
        public void ConnectionThroughProxyOpensOnlyTheTunnelTheProxyAccepts()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var requests = new List<string>();
            var serving = Task.Run(() =>
            {
                for (var i = 0; i < 2; i++)
                {
                    using (var client = proxy.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        var request = reader.ReadLine();
                        string line;
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        {
                            request += "|" + line;
                        }
                        requests.Add(request);
                        var answer = Encoding.ASCII.GetBytes(request.StartsWith("CONNECT allowed.example:443 ") ? "HTTP/1.1 200 Connection established\r\n\r\n" : "HTTP/1.1 403 Forbidden\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            });
            var settings = new ConnectionSettings { UseProxy = true, Ip = "127.0.0.1", Port = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString(), User = "u", Password = "p" };

            GlobalDataStore.Instance.CheckConnection("allowed.example", 443, "132", "No update server.", settings);
            var e = Assert.Throws<IPPException>(() => GlobalDataStore.Instance.CheckConnection("other.example", 443, "133", "No static server.", settings));
            serving.Wait(5000);
            proxy.Stop();

            Assert.Equal("133", e.ErrorCode);
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")), requests[0]);
            Assert.StartsWith("CONNECT other.example:443 HTTP/1.1|Host: other.example:443", requests[1]);
        }

        [Fact]
        public void EndpointFallsBackToTheAppSettingWhenNoClientEndpointHasTheName()
        {
            var document = new XmlDocument();
            document.LoadXml("<configuration><appSettings><add key=\"TunnelManagerEndpoint\" value=\"http://127.0.0.1:38080/tm\" /></appSettings>"
                + "<system.serviceModel><client><endpoint name=\"EjbcaWrapperPort\" address=\"http://127.0.0.1:38081/w\" /></client></system.serviceModel></configuration>");

            Assert.Equal("http://127.0.0.1:38081/w", GlobalDataStore.Instance.ExtractEndpoint(document, "EjbcaWrapperPort", "WrapperEndpoint"));
            Assert.Equal("http://127.0.0.1:38080/tm", GlobalDataStore.Instance.ExtractEndpoint(document, "TunnelManagerPort", "TunnelManagerEndpoint"));
            Assert.ThrowsAny<Exception>(() => GlobalDataStore.Instance.ExtractEndpoint(document, "Other", "OtherEndpoint"));
        }
    }
}
