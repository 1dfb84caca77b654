/*
 * Runs the installer's cloud service calls against the CloudServices program, which
 * CloudServicesFixture starts once per test class on free loopback ports. Each ServiceClientTests
 * instance copies an example instance folder and points OPGInstaller.config at the fixture's
 * ports. It also gives the service config a fresh gateway ID and writes a new RSA private key to
 * OpenSSH/bin/id_rsa1. Tests then sign in, list customers, configure, fetch certificates and
 * tunnels. They check the results in the config, the properties, the fixture's state folder and
 * the LocalMachine certificate stores. Dispose removes the HTTPS binding, the folder, the tunnel
 * file, the installer data files and each certificate in My and Root that verifies against the
 * fixture's CA.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Xml;
using Galbemex.Services.CloudLink.Library.Installer;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace InstallerShared.Tests
{
    /// <summary>Runs a copy of the cloud services stand-in (stubs/CloudServices) on free ports.</summary>
    public sealed class CloudServicesFixture : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test output folder to the first folder holding
        /// Installer.slnx.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The tests read the program's tunnels, sessions and ca.crt from this folder.
        /// </summary>
        public readonly string StateDir = Path.Combine(Environment.GetEnvironmentVariable("OPG_STUB_DIR") ?? "/tmp/opg-stubs", "cloud");
        /// <summary>
        /// Maps each config key name to the free port chosen for it and written into the copied
        /// config.
        /// </summary>
        public readonly Dictionary<string, int> Ports = new Dictionary<string, int>();
        private readonly string m_copy = Path.Combine(Path.GetTempPath(), "cloud6-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_process;

        public CloudServicesFixture()
        {
            // The program runs from a copy, so its port settings can be rewritten without touching
            // the build output.
            CopyFolder(Path.Combine(Root, "stubs/CloudServices/bin/Debug"), m_copy);
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(m_copy, "CloudServices.exe.config"));
            foreach (string key in new[] { "CertificateManagerPort", "TunnelManagerPort", "SshPort" })
            {
                // Each port is picked by binding to port 0 and is released again before the
                // program binds it.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Ports[key] = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                ((XmlElement)config.SelectSingleNode("//add[@key='" + key + "']")).SetAttribute("value", Ports[key].ToString());
            }
            config.Save(Path.Combine(m_copy, "CloudServices.exe.config"));
            m_process = Process.Start(new ProcessStartInfo("mono", Path.Combine(m_copy, "CloudServices.exe")) { UseShellExecute = false });
            // Polls every 250 ms, up to 120 times, or 30 seconds, until all three ports and 443
            // accept connections. The loop then ends whether or not they do.
            for (int i = 0; i < 120 && !(Ports.Values.All(Listening) && Listening(443)); i++)
            {
                System.Threading.Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            // The process is killed and waited for, so it has ended before its folder is deleted.
            m_process.Kill();
            m_process.WaitForExit();
            Directory.Delete(m_copy, true);
        }

        public static void CopyFolder(string source, string dest)
        {
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // source.Length + 1 strips the source folder and its separator, so source must be
                // given without a trailing slash.
                string target = Path.Combine(dest, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                // A refused connection throws SocketException and counts as not listening; any
                // other exception passes through.
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Installer.slnx")))
            {
                // TrimEnd removes the trailing slash of BaseDirectory, so GetDirectoryName steps
                // to the parent rather than returning the same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }

    public class ServiceClientTests : IClassFixture<CloudServicesFixture>, IDisposable
    {
        private const string ServiceConfig = "Galbemex.Services.OPGateway.OPGatewayService.exe.Config";
        private readonly CloudServicesFixture m_services;
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "svc6-" + Guid.NewGuid().ToString("N"));
        private readonly string m_opgid = "test-" + Guid.NewGuid().ToString("N");
        private readonly UtilTestLog m_log = new UtilTestLog();
        /// <summary>
        /// Dispose uses this port when a test never asks for an HTTPS port; the fresh-install test
        /// overwrites it with OPGHTTPSPORT.
        /// </summary>
        private string m_httpsPort = "55556";

        public ServiceClientTests(CloudServicesFixture services)
        {
            m_services = services;
            GlobalDataStore.Instance.Log = m_log;
            CloudServicesFixture.CopyFolder(Path.Combine(CloudServicesFixture.Root, "examples/ConfigureExample/instance"), m_dir);
            // The copied config names ports 38081, 38082 and 38022; each is replaced by the
            // fixture's certificate manager, tunnel manager and SSH port.
            File.WriteAllText(Path.Combine(m_dir, "OPGInstaller.config"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OPGInstaller.config"))
                .Replace(":38081/", ":" + services.Ports["CertificateManagerPort"] + "/").Replace(":38082/", ":" + services.Ports["TunnelManagerPort"] + "/")
                .Replace(":38022", ":" + services.Ports["SshPort"]));
            // A second copy goes under PreRequisitesInstaller, since NewInstall uses m_dir as
            // WixFolder.
            CloudServicesFixture.CopyFolder(Path.Combine(m_dir, "OpenSSH"), Path.Combine(m_dir, "PreRequisitesInstaller/OpenSSH"));
            string config = Path.Combine(m_dir, ServiceConfig);
            // Each test replaces example-gateway-1 with its own gateway ID, so tunnel files and
            // certificates from different tests do not collide.
            File.WriteAllText(config, File.ReadAllText(config).Replace("example-gateway-1", m_opgid));
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            using (StreamWriter writer = new StreamWriter(Path.Combine(m_dir, "OpenSSH/bin/id_rsa1")))
            {
                // Only the private key is written, as PEM.
                new PemWriter(writer).WriteObject(generator.GenerateKeyPair().Private);
            }
        }

        public void Dispose()
        {
            // Runs whether or not the test bound the port; the exit code is ignored.
            ProcessUtil.RunProcessCommandWaitForExit("netsh.exe", "http delete sslcert ipport=0.0.0.0:" + m_httpsPort);
            Directory.Delete(m_dir, true);
            File.Delete(Path.Combine(m_services.StateDir, "tunnels", m_opgid));
            // A certificate in the store counts as issued by this CA when its signature verifies
            // with the CA's public key.
            Org.BouncyCastle.X509.X509Certificate ca = DotNetUtilities.FromX509Certificate(new X509Certificate2(File.ReadAllBytes(Path.Combine(m_services.StateDir, "ca.crt"))));
            foreach (StoreName name in new[] { StoreName.My, StoreName.Root })
            {
                X509Store store = new X509Store(name, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 cert in store.Certificates.Cast<X509Certificate2>().Where(c => IssuedBy(c, ca)).ToList())
                {
                    store.Remove(cert);
                }
                store.Close();
            }
            string installerData = InstallerHostTestFramework.InstallerDataDir;
            // A test may write these installer data files, and File.Delete raises no error when
            // they are absent.
            File.Delete(Path.Combine(installerData, "opgid-"));
            File.Delete(Path.Combine(installerData, "sshport.txt"));
        }

        [Fact]
        public void GetCustomers_ListsThemForARightSignInAnd5006ForAWrongPassword()
        {
            ConfigureVcg configure = new ConfigureVcg { Logger = m_log };

            // Secret2 with LIC-MANY is expected to list customers 2001 to 2003. The same user with
            // a wrong password gets 5006 and an authentication log line.
            List<ODPCustomer> customers = configure.GetCustomers(new VCGGetCustomersRequest { UserName = "many@example.com", Password = "Secret2", LicenseKey = "LIC-MANY" }, m_dir);
            IPPException e = Assert.Throws<IPPException>(() => configure.GetCustomers(new VCGGetCustomersRequest { UserName = "many@example.com", Password = "wrong", LicenseKey = "LIC-MANY" }, m_dir));

            Assert.Equal(new long[] { 2001, 2002, 2003 }, customers.Select(c => c.Id));
            Assert.Equal("5006", e.ErrorCode);
            Assert.Contains(m_log.Lines, l => l.Contains("Could not authenticate"));
        }

        [Fact]
        public void Configure_WritesRemotePortAndServerIntoTheServiceConfig()
        {
            new ConfigureVcg { Logger = m_log }.Configure(new VCGConfigurationRequest { UserName = "one@example.com", Password = "Secret1", LicenseKey = "LIC-ONE" }, m_dir);

            // The first space-separated field of the tunnel file is the remote port that Configure
            // must have written into the config.
            string tunnel = File.ReadAllText(Path.Combine(m_services.StateDir, "tunnels", m_opgid)).Split(' ')[0];
            Assert.Equal(tunnel, Setting("remote_port"));
            Assert.Equal(m_opgid + "@127.0.0.1", Setting("server"));
        }

        [Fact]
        public void Configure_AFailingStepRemovesTheTunnelAndTheCertificate()
        {
            string config = Path.Combine(m_dir, ServiceConfig);
            // Renaming the server key makes Configure fail with 114. The tunnel file and this
            // gateway's certificate must then be gone.
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"server\"", "key=\"server_missing\""));

            IPPException e = Assert.Throws<IPPException>(() => new ConfigureVcg { Logger = m_log }.Configure(
                new VCGConfigurationRequest { UserName = "many@example.com", Password = "Secret2", LicenseKey = "LIC-MANY", ODPCustomerID = 2003 }, m_dir));

            Assert.Equal("114", e.ErrorCode);
            Assert.Contains(m_log.Lines, l => l.Contains("Removed Tunnel data"));
            Assert.False(File.Exists(Path.Combine(m_services.StateDir, "tunnels", m_opgid)));
            Assert.False(StoreHas(m_opgid));
        }

        [Fact]
        public void FreshInstall_SignsInPicksACustomerGetsTheCertificateAndTheTunnel()
        {
            string install = Path.Combine(m_dir, "install/");
            NewInstallData data = NewInstall("many@example.com", "Secret2", "LIC-MANY");
            data.InstallDir = install;
            data.GivenOPGID = m_opgid;

            // CallWrapper comes before SetCustomerId. With several customers, a null ID throws
            // 123, and naming 2002 picks that customer.
            data.CallWrapper();
            Assert.Equal("123", Assert.Throws<IPPException>(() => data.SetCustomerId(null)).ErrorCode);
            data.SetCustomerId("2002");
            data.GetCertificateCreateTunnel();
            // Saved so that Dispose deletes the HTTPS binding on the port this install used.
            m_httpsPort = data.Properties.GetProperty("OPGHTTPSPORT");

            string opgid = data.Properties.GetProperty("OPGID");
            Assert.Equal(m_opgid, opgid);
            Assert.Equal("2002", data.CustomerId);
            Assert.True(StoreHas(opgid));
            Assert.Equal(File.ReadAllText(Path.Combine(m_services.StateDir, "tunnels", opgid)).Split(' ')[0], data.Properties.GetProperty("REMOTEPORT"));
            Assert.Equal(opgid + "@127.0.0.1", data.Properties.GetProperty("REMOTEHOST"));
            Assert.Equal(m_services.Ports["SshPort"].ToString(), data.Properties.GetProperty("SSHPORT"));
            // ssh_known_hosts starts with the bracketed host and SSH port followed by an ssh-rsa
            // key.
            Assert.StartsWith("[127.0.0.1]:" + m_services.Ports["SshPort"] + " ssh-rsa ", File.ReadAllText(Path.Combine(install, "OpenSSH/bin/ssh_known_hosts")));
            Assert.True(File.Exists(Path.Combine(install, "OpenSSH/bin/id_rsa1")));
        }

        [Fact]
        public void NoCredentialsSetup_MakesTheGatewayKeysAndSetsTheProperties()
        {
            NewInstallData data = NewInstall(string.Empty, string.Empty, string.Empty);
            data.InstallDir = Path.Combine(m_dir, "install/");
            data.GivenOPGID = m_opgid;

            // Without credentials, no customer is chosen. The gateway ID is still stored, both in
            // the properties and in the opgid- file, and the SSH and tunnel manager addresses
            // point at the fixture's ports.
            data.NoCredentialsSetup();

            Assert.Equal(m_opgid, data.Properties.GetProperty("OPGID"));
            Assert.True(File.Exists(Path.Combine(data.InstallDir, "OpenSSH/bin/id_rsa1")));
            Assert.Equal(m_opgid, File.ReadAllText(Path.Combine(InstallerHostTestFramework.InstallerDataDir, "opgid-")));
            Assert.Equal("127.0.0.1:" + m_services.Ports["SshPort"], data.Properties.GetProperty("SSH_CLUSTER_ADDRESSES"));
            Assert.Equal("http://127.0.0.1:" + m_services.Ports["TunnelManagerPort"] + "/TunnelManager", data.Properties.GetProperty("TUNNEL_MANAGER_ENDPOINT"));
        }

        [Fact]
        public void ExpiredSession_IsStartedAgainOnceWithOneCustomerPicked()
        {
            NewInstallData data = NewInstall("one@example.com", "Secret1", "LIC-ONE");
            data.CallWrapper();
            // Every session is aged by a day, so the next call meets an expired session; the log
            // then shows that StartSession was called again.
            ExpireSessions();

            data.GetCustomersWrapper();
            // With a single customer, null picks it, 1001. Naming 2001 afterwards throws 122.
            data.SetCustomerId(null);
            data.EndSessionWrapper();

            Assert.Equal("1001", data.CustomerId);
            Assert.Equal("122", Assert.Throws<IPPException>(() => data.SetCustomerId("2001")).ErrorCode);
            Assert.Contains(m_log.Lines, l => l.Contains("Called StartSession"));

            // The certificate asked for again in a new session is still for the given gateway ID.
            data.GetCustomersWrapper();
            ExpireSessions();
            data.GivenOPGID = m_opgid;
            data.InstallDir = Path.Combine(m_dir, "install/");
            data.GetCertificate();

            Assert.Equal(m_opgid, data.Properties.GetProperty("OPGID"));
        }

        private void ExpireSessions()
        {
            foreach (string session in Directory.GetFiles(Path.Combine(m_services.StateDir, "sessions")))
            {
                // Only the write time moves a day back; the file contents stay as they were.
                File.SetLastWriteTimeUtc(session, DateTime.UtcNow.AddDays(-1));
            }
        }

        [Fact]
        public void UnreachableServices_TunnelManagerIs117AndCertificateManagerFaultsPassThrough()
        {
            UninstallData uninstall = new UninstallData { Properties = new DiagProperties() };
            // Port 1 on loopback is expected to have no listener, so calls through these addresses
            // fail to connect.
            uninstall.TunnelManagerProxy = new TunnelManagerUtility(new ProxyClientContext(new Uri("http://127.0.0.1:1/TunnelManager")));
            NewInstallData data = NewInstall("one@example.com", "Secret1", "LIC-ONE");
            data.Properties.SetProperty("WRAPPER_ENDPOINT", "http://127.0.0.1:1/CertificateManager");
            data.CreateWrapperProxy();

            // The tunnel manager's failure comes back as IPPException 117, while the certificate
            // manager's passes out as a CommunicationException.
            Assert.Equal("117", Assert.Throws<IPPException>(() => uninstall.PingTM()).ErrorCode);
            Assert.ThrowsAny<CommunicationException>(() => data.GetCustomersWrapper());
        }

        private NewInstallData NewInstall(string email, string password, string licenceKey)
        {
            NewInstallData data = new NewInstallData
            {
                Properties = new DiagProperties(),
                ReportProgressWorker = new ReportProgressInstall(),
                WixFolder = m_dir,
                OPGInstallerConfig = Path.Combine(m_dir, "OPGInstaller.config"),
                UserEmail = email,
                UserPassword = password,
                LicenseKey = licenceKey
            };
            // Called last, after OPGInstallerConfig and the credentials are set on the object.
            data.SetConnectionSettingsAndInstallUris(false);
            return data;
        }

        private string Setting(string key)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(m_dir, ServiceConfig));
            // If the key is absent, SelectSingleNode returns null and Value throws, so a missing
            // setting fails the test.
            return config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']/@value").Value;
        }

        private static bool IssuedBy(X509Certificate2 certificate, Org.BouncyCastle.X509.X509Certificate ca)
        {
            try
            {
                // Verify throws when the signature does not match the CA key, and that, like any
                // other error, gives false.
                DotNetUtilities.FromX509Certificate(certificate).Verify(ca.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool StoreHas(string opgid)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // FindBySubjectName matches the gateway ID within the subject name; false includes
            // certificates that do not validate.
            bool found = store.Certificates.Find(X509FindType.FindBySubjectName, opgid, false).Count > 0;
            store.Close();
            return found;
        }
    }
}
