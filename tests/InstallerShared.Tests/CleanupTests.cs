using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Security.Cryptography.X509Certificates;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;
using InstallerInterfaces;
using InstallerShared;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace InstallerShared.Tests
{
    /// <summary>Uninstall and reinstall cleanup of an install folder and its OPGInstance_Payroll folder.</summary>
    public class CleanupTests : IClassFixture<CloudServicesFixture>, IDisposable
    {
        private const string Services = @"System\CurrentControlSet\Services\";
        private const string Config = "Galbemex.Services.OPGateway.OPGatewayService.exe.Config";
        private const string Exe = "Galbemex.Services.OPGateway.OPGatewayService.exe";
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "cleanup7-" + Guid.NewGuid().ToString("N"));
        private readonly string m_oldStubDir = Environment.GetEnvironmentVariable("OPG_STUB_DIR");
        private readonly string m_install, m_payroll, m_cloud, m_stubs;
        private readonly string m_mainId = "main-" + Guid.NewGuid().ToString("N"), m_payId = "pay-" + Guid.NewGuid().ToString("N");
        private readonly Process m_broker;
        private readonly List<string> m_oldCerts;
        private readonly Dictionary<string, int> m_ports;
        private readonly TestProperties m_props = new TestProperties();

        public CleanupTests(CloudServicesFixture services)
        {
            m_cloud = services.StateDir;
            m_ports = services.Ports;
            m_stubs = Path.Combine(m_dir, "stubs");
            Environment.SetEnvironmentVariable("OPG_STUB_DIR", m_stubs);
            m_install = Path.Combine(m_dir, "OPG");
            m_payroll = Path.Combine(m_install, "OPGInstance_Payroll");
            GlobalDataStore.Instance.Log = new DefaultILibLogger();
            GlobalDataStore.Instance.UninstallDataProp = new UninstallData { Properties = m_props };
            m_oldCerts = StoreCerts(StoreName.My).Concat(StoreCerts(StoreName.Root)).Select(c => c.Thumbprint).ToList();
            var amqPort = QueueTests.FreePort();
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(m_stubs).FullName, "activemq.xml"), "<beans><transportConnector name=\"openwire\" uri=\"tcp://0.0.0.0:" + amqPort + "\"/></beans>");
            m_broker = Process.Start(new ProcessStartInfo("activemq-broker", Path.Combine(m_stubs, "activemq.xml")) { UseShellExecute = false });
            try
            {
                Install(m_install, m_mainId, "OPGatewayService", amqPort, "");
                Install(m_payroll, m_payId, "Payroll", amqPort, "Payroll");
            }
            catch
            {
                Dispose();
                throw;
            }
            QueueTests.Sc("create MSMQ binPath= mqsvc.exe");
            QueueTests.Sc("start MSMQ");
            QueueTests.Sc("create ActiveMQ binPath= wrapper.exe");
            using (var key = Registry.LocalMachine.CreateSubKey(Services + "OPGatewayService"))
            {
                key.SetValue("ObjectName", @"NT AUTHORITY\NetworkService");
            }
        }

        public void Dispose()
        {
            m_broker.Kill();
            Registry.LocalMachine.DeleteSubKeyTree(Services + "OPGatewayService", false);
            Registry.LocalMachine.DeleteSubKeyTree(Services + "Payroll", false);
            new IppReceiveMsmqUtility("opgtomrqueue").DeleteQueue();
            foreach (var name in new[] { StoreName.My, StoreName.Root })
            {
                var store = new X509Store(name, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(new X509Certificate2Collection(StoreCerts(name).Where(c => !m_oldCerts.Contains(c.Thumbprint)).ToArray()));
                store.Close();
            }
            foreach (var file in TunnelFiles())
            {
                File.Delete(file);
            }
            Environment.SetEnvironmentVariable("OPG_STUB_DIR", m_oldStubDir);
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void Uninstall_RemovesTunnelsQueuesCertificatesServicesAndFilesKeepingSavedSettings()
        {
            var ud = GlobalDataStore.Instance.UninstallDataProp;
            m_props.SetProperty("INSTALLDIR", m_install);
            ud.CheckMSMQAndrTryStart();
            ud.CheckAMQAndrTryStart();
            ud.CreateTMProxy(m_install);
            ud.PingTM();
            ud.GetUninstallOPGInstanceList(m_install);
            ud.UninstallOPGInstancesList.Single(i => i.InstName == null).SaveSettings = true;
            ud.SetUninstallOPGInstanceListTunnelUtility();
            foreach (var instance in ud.UninstallOPGInstancesList)
            {
                ud.TryGetOPAppsTM(instance);
                ud.TryRemoveTMData(instance);
            }
            ud.TryStopRemoveOPGInstancesForUninstall();

            Assert.Equal("", m_props.GetProperty("UNINSTALLERROR"));
            Assert.Equal(@"NT AUTHORITY\NetworkService", m_props.GetProperty("LOGGEDONSERVICEACCOUNT"));
            Assert.Equal(new[] { m_install, m_payroll }, m_props.GetProperty("OPG_INSTANCES").Split(';').OrderBy(s => s));
            Assert.True(ud.UninstallOPGInstancesList.All(i => i.RemoveConfigTM));
            Assert.Equal(new[] { false, false, true, false }, Tunnels());
            Assert.Equal(new[] { "opgtomrqueue" }, RabbitQueues());
            Assert.Equal("amq.opgtomrAMQqueue", File.ReadAllText(Path.Combine(m_stubs, "activemq-queues.txt")).Trim());
            Assert.True(InStore(m_mainId) && !InStore(m_payId));
            Assert.Contains("STOPPED", QueueTests.Sc("query OPGatewayService"));
            Assert.Contains("FAILED 1060", QueueTests.Sc("query Payroll"));
            Assert.Equal(new[] { Exe }, Directory.GetFileSystemEntries(m_payroll).Select(Path.GetFileName));
            Assert.Equal(new[] { Exe, Config, Config + ".bak", "OPGInstaller.config", "OPGInstance_Payroll", "OpenSSH" }, Directory.GetFileSystemEntries(m_install).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void Reinstall_RestoresTheKeptConfigAndRemovesTheOldInstances()
        {
            var config = Path.Combine(m_install, Config);
            File.Move(config, config + ".bak");
            File.WriteAllText(config, File.ReadAllText(config + ".bak").Replace(m_mainId, "no-such-gateway"));
            Directory.CreateDirectory(Path.Combine(m_install, "activemq_5.10.0", "conf"));
            m_props.Old["INSTALLDIR"] = m_install;
            m_props.Old["OPG_INSTANCES"] = m_install + ";" + m_payroll;
            var binding = "0.0.0.0:" + new OPGInstance(m_install).GetOPGConfigSettingValue("OPGHttpsPort") + " ";

            GlobalDataStore.Instance.UninstallDataProp.TryRemoveOldDataUninstall();

            Assert.Equal("1", m_props.GetProperty("REINSTALLDATADELETED"));
            Assert.Equal(new[] { false, false, false, false }, Tunnels());
            Assert.Empty(RabbitQueues());
            Assert.Equal("", File.ReadAllText(Path.Combine(m_stubs, "activemq-queues.txt")));
            Assert.False(InStore(m_mainId) || InStore(m_payId) || InStore(System.Net.Dns.GetHostName()));
            Assert.DoesNotContain(binding, File.ReadAllText(Path.Combine(m_stubs, "sslcert.txt")));
            Assert.Contains("RUNNING", QueueTests.Sc("query OPGatewayService"));
            Assert.Contains("FAILED 1060", QueueTests.Sc("query Payroll") + QueueTests.Sc("query ActiveMQ"));
            Assert.Equal(new[] { Exe, "OPGInstance_Payroll" }, Directory.GetFileSystemEntries(m_install, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Distinct().OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void Reinstall_WithTunnelManagerUnreachableKeepsTheTunnelsAndStillRemovesTheRest()
        {
            var installerConfig = Path.Combine(m_install, "OPGInstaller.config");
            File.WriteAllText(installerConfig, File.ReadAllText(installerConfig).Replace(":" + m_ports["TunnelManagerPort"] + "/", ":1/"));
            m_props.Old["INSTALLDIR"] = m_install;

            GlobalDataStore.Instance.UninstallDataProp.TryRemoveOldDataUninstall();

            Assert.Equal("1", m_props.GetProperty("UNINSTALLERROR"));
            Assert.Equal("1", m_props.GetProperty("REINSTALLDATADELETED"));
            Assert.Equal(new[] { true, true, true, true }, Tunnels());
            Assert.False(InStore(m_mainId) || InStore(m_payId));
        }

        /// <summary>An instance configured against the stand-in, with its service, queues and applications.</summary>
        private void Install(string dir, string opgid, string service, int amqPort, string inst)
        {
            CloudServicesFixture.CopyFolder(Path.Combine(CloudServicesFixture.Root, "examples/ConfigureExample/instance"), dir);
            File.WriteAllText(Path.Combine(dir, Config), File.ReadAllText(Path.Combine(dir, Config)).Replace("example-gateway-1", opgid)
                .Replace("</appSettings>", "<add key=\"ActiveMQPort\" value=\"" + amqPort + "\" /></appSettings>"));
            File.WriteAllText(Path.Combine(dir, "OPGInstaller.config"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OPGInstaller.config"))
                .Replace(":38081/", ":" + m_ports["CertificateManagerPort"] + "/").Replace(":38082/", ":" + m_ports["TunnelManagerPort"] + "/").Replace(":38022", ":" + m_ports["SshPort"]));
            var keys = new RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            using (var writer = new StreamWriter(Path.Combine(dir, "OpenSSH", "bin", "id_rsa1")))
            {
                new PemWriter(writer).WriteObject(keys.GenerateKeyPair().Private);
            }
            new ConfigureVcg { Logger = GlobalDataStore.Instance.Log }.Configure(new VCGConfigurationRequest { UserName = "one@example.com", Password = "Secret1", LicenseKey = "LIC-ONE" }, dir);
            File.WriteAllText(Path.Combine(dir, Exe), "");
            using (var key = Registry.LocalMachine.CreateSubKey(Services + service))
            {
                key.SetValue("ImagePath", "\"" + Path.Combine(dir, Exe) + "\"");
            }
            QueueTests.Sc("create " + service + " binPath= x");
            QueueTests.Sc("start " + service);
            File.WriteAllText(Path.Combine(m_cloud, "apps", opgid), "Payroll app\n");
            MessageQueue.Create(@".\private$\opgtomrqueue" + inst).Send("message");
            File.AppendAllText(Path.Combine(m_stubs, "activemq-queues.txt"), "amq.opgtomrAMQqueue" + inst + "\n");
        }

        private bool[] Tunnels()
        {
            return TunnelFiles().Select(File.Exists).ToArray();
        }

        /// <summary>The stand-in's tunnel and application files of both gateways.</summary>
        private IEnumerable<string> TunnelFiles()
        {
            return new[] { "tunnels", "apps" }.SelectMany(d => new[] { m_mainId, m_payId }.Select(id => Path.Combine(m_cloud, d, id)));
        }

        private static string[] RabbitQueues()
        {
            return QueueTests.Run("rabbitmqctl", "-q list_queues name").Split('\n').Where(l => l.StartsWith(@"private$\opgtomrqueue")).Select(l => l.Substring(9).Trim()).ToArray();
        }

        private static X509Certificate2[] StoreCerts(StoreName name)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var certs = store.Certificates.Cast<X509Certificate2>().ToArray();
            store.Close();
            return certs;
        }

        private static bool InStore(string subject)
        {
            return StoreCerts(StoreName.My).Any(c => c.Subject.Contains("CN=" + subject));
        }

        private class TestProperties : IProperties
        {
            private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();
            public readonly Dictionary<string, string> Old = new Dictionary<string, string>();
            public string GetProperty(string name) => m_values.TryGetValue(name, out var v) ? v : "";
            public void SetProperty(string name, string value) => m_values[name] = value;
            public string GetOldProperty(string name) => Old.TryGetValue(name, out var v) ? v : null;
        }
    }
}
