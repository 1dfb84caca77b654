/*
 * Tests the gateway installer's upgrade steps against service keys under HKLM, a temporary install
 * tree and a services table file that the sc command is expected to read and rewrite. The
 * constructor points the shared GlobalDataStore at a test log and gives one DiagProperties to both
 * the new-install data and UpgradeData, so whatever an upgrade method stores can be read back
 * through m_properties. Each test prepares configs and service keys, calls one upgrade or instance
 * method, then checks properties, files, log lines or the table. Dispose removes the keys, the
 * temporary root and the table.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;
using Microsoft.Win32;
using Xunit;

namespace InstallerShared.Tests
{
    public class UpgradeTests : IDisposable
    {
        /// <summary>
        /// Relative to HKLM; the trailing backslash lets a service name be appended directly.
        /// </summary>
        private const string Services = @"System\CurrentControlSet\Services\";
        private const string Exe = "Galbemex.Services.OPGateway.OPGatewayService.exe";
        private readonly UtilTestLog m_log = new UtilTestLog();
        private readonly string m_root = UtilTestFiles.NewDir();
        private readonly string m_installDir;
        /// <summary>
        /// Passed to both NewInstallData and UpgradeData, so the upgrade writes into the same
        /// object the assertions read.
        /// </summary>
        private readonly DiagProperties m_properties = new DiagProperties();
        private readonly UpgradeData m_upgrade;
        /// <summary>
        /// Each line of the table is a service name, a tab and a state, e.g. "Payroll\tRUNNING".
        /// </summary>
        private readonly string m_scTable = Path.Combine(Environment.GetEnvironmentVariable("OPG_STUB_DIR") ?? "/tmp/opg-stubs", "services.txt");

        public UpgradeTests()
        {
            // GlobalDataStore is a singleton, and xUnit builds a new UpgradeTests for every test,
            // so each test resets the shared log and install data here.
            GlobalDataStore.Instance.Log = m_log;
            GlobalDataStore.Instance.UninstallDataProp = new UninstallData();
            GlobalDataStore.Instance.NewInstallDataProp = new NewInstallData { Properties = m_properties };
            m_installDir = Path.Combine(m_root, "VCGService");
            m_upgrade = new UpgradeData { Properties = m_properties, InstallDir = m_installDir, WixFolder = Path.Combine(m_root, "wix") };
        }

        public void Dispose()
        {
            // Passing false means no exception when the key is missing, so this works for tests
            // that never added Payroll.
            Registry.LocalMachine.DeleteSubKeyTree(Services + "OPGatewayService", false);
            Registry.LocalMachine.DeleteSubKeyTree(Services + "Payroll", false);
            Directory.Delete(m_root, true);
            File.Delete(m_scTable);
        }

        /// <summary>
        /// CreateSubKey also opens an existing key, so calling this twice for one name overwrites
        /// ImagePath and ObjectName.
        /// </summary>
        private static void AddService(string name, string imagePath, string account)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Services + name))
            {
                key.SetValue("ImagePath", imagePath);
                key.SetValue("ObjectName", account);
            }
        }

        [Fact]
        public void OldMsiPropertiesComeFromTheServiceEntryAndTheOldConfig()
        {
            // Arguments after the path are alternating setting names and values.
            UtilTestFiles.WriteConfig(Path.Combine(m_installDir, UtilTestFiles.ServiceConfig), "OPGID", "opg-1", "OPGPort", "55600",
                "remote_port", "40022", "server", "opg-1@tunnel.example", "LocalInstall", "1", "LogOPSentData", "true",
                "ToMRQueueNoListeners", "6", "ActiveMQPort", "61616");
            UtilTestFiles.WriteConfig(Path.Combine(m_root, "VCGDiagnosisApp", "Galbemex.Services.OPGateway.OPGDiagnosisApp.exe.config"), "ODApplicationType", "VCG");
            AddService("OPGatewayService", "\"" + Path.Combine(m_installDir, Exe) + "\"", "LocalSystem");
            // With no InstallDir the directory must come from the service's quoted ImagePath;
            // INSTALLDIR is expected to be that folder with a trailing separator.
            m_upgrade.InstallDir = null;

            m_upgrade.GetOldMsiProp();

            Assert.Equal(m_installDir + Path.DirectorySeparatorChar, m_properties.GetProperty("INSTALLDIR"));
            // The expected values trace as follows: remote_port 40022 becomes REMOTEPORT,
            // LocalInstall 1 becomes LOCALOPG, LogOPSentData true becomes 1, and VCG comes from
            // the diagnosis app config. SECUREPERMISSION is expected to be 0 with no matching
            // setting written.
            Assert.Equal("0 opg-1 VCG 40022 1 1 6 61616", string.Join(" ", new[] { "SECUREPERMISSION", "OPGID", "TRACE_APP_TYPE", "REMOTEPORT",
                "LOCALOPG", "LOGSENTOPDATA", "NO_MRQUEUE_LISTENERS", "ACTIVEMQPORT" }.Select(m_properties.GetProperty)));
            // The address joins the lower-cased host name with OPGPort 55600.
            Assert.Equal($"http://{Dns.GetHostName().ToLowerInvariant()}:55600/OPGatewayService/OPGatewayService", m_properties.GetProperty("GATEWAYADDRESS"));
        }

        [Fact]
        public void AnOldPortBelowTheRangeIsReplacedByTheFirstFreePortFrom55555()
        {
            UtilTestFiles.WriteConfig(Path.Combine(m_installDir, UtilTestFiles.ServiceConfig), "OPGPort", "8080");
            // Holding 55555 makes the first candidate busy, so the old port 8080 has to be
            // replaced by a later free port.
            var busy = new TcpListener(IPAddress.Any, 55555);
            busy.Start();
            m_upgrade.GetOPGPort();
            busy.Stop();
            Assert.True(int.Parse(m_properties.GetProperty("OPGPORT")) > 55555);
        }

        [Fact]
        public void UpgradeOpenSshLaysTheNewClientKeepsTheOldKeyAndConfigAndRestoresTheOldClientOnFailure()
        {
            var bin = Path.Combine(m_installDir, "OpenSSH", "bin");
            var newClient = Path.Combine(m_root, "wix", "PreRequisitesInstaller", "OpenSSH");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(Path.Combine(newClient, "bin"));
            foreach (var file in new[] { "id_rsa1", "ssh_known_hosts", "ssh.exe" })
            {
                File.WriteAllText(Path.Combine(bin, file), "old " + file);
            }
            // The old config uses relative key paths; the new client's "Port 22" config must not
            // replace it.
            File.WriteAllText(Path.Combine(bin, "ssh_config"), "Host *\n    Port 40022\n    IdentityFile id_rsa1\n    UserKnownHostsFile ssh_known_hosts\n");
            File.WriteAllText(Path.Combine(newClient, "bin", "ssh.exe"), "new ssh.exe");
            File.WriteAllText(Path.Combine(newClient, "bin", "ssh_config"), "Port 22\n");

            m_upgrade.UpgradeOpenSSH();

            Assert.Equal("new ssh.exe|old id_rsa1", File.ReadAllText(Path.Combine(bin, "ssh.exe")) + "|" + File.ReadAllText(Path.Combine(bin, "id_rsa1")));
            // Host and Port lines are kept as they are. IdentityFile and UserKnownHostsFile lose
            // their indent and become quoted absolute paths under the install directory, joined
            // with a literal backslash.
            Assert.Equal(new[] { "Host *", "    Port 40022", $"IdentityFile \"{Path.Combine(m_installDir, @"OpenSSH\bin\id_rsa1")}\"",
                $"UserKnownHostsFile \"{Path.Combine(m_installDir, @"OpenSSH\bin\ssh_known_hosts")}\"" }, File.ReadAllLines(Path.Combine(bin, "ssh_config")));
            // The exact text, spelling included, is what the upgrade logs.
            Assert.Contains("OpenShh upgrade finished successfully.", m_log.Lines);

            // No new client to lay: the old one comes back from the backup.
            File.WriteAllText(Path.Combine(bin, "ssh.exe"), "old ssh.exe");
            // Without the new client the copy fails with DirectoryNotFoundException. The old
            // ssh.exe must come back, and the OpenSSHBak backup must be gone afterwards.
            Directory.Delete(newClient, true);
            m_upgrade.UpgradeOpenSSH();

            Assert.Equal("old ssh.exe", File.ReadAllText(Path.Combine(bin, "ssh.exe")));
            Assert.False(Directory.Exists(Path.Combine(m_installDir, "OpenSSHBak")));
            Assert.Contains("Error Could not unzip OpenSsh. DirectoryNotFoundException", m_log.Lines);
        }

        [Fact]
        public void ExistingAccountCarriesOverOnlyLocalSystemOrLocalService()
        {
            AddService("OPGatewayService", "x", @"NT AUTHORITY\LocalService");
            Assert.Equal(@"NT AUTHORITY\LocalService", m_upgrade.GetExistingAccount());
            Assert.Equal(@"NT AUTHORITY\LocalService", m_properties.GetProperty("LOGGEDONSERVICEACCOUNT"));

            // The raw account is still returned, but any account other than the two built-in ones
            // maps LOGGEDONSERVICEACCOUNT to NetworkService.
            AddService("OPGatewayService", "x", @".\gatewayuser");
            Assert.Equal(@".\gatewayuser", m_upgrade.GetExistingAccount());
            Assert.Equal(@"NT AUTHORITY\NetworkService", m_properties.GetProperty("LOGGEDONSERVICEACCOUNT"));
        }

        [Fact]
        public void GatewayInstancesComeFromServiceEntriesAndAreStoppedAndDeletedThroughSc()
        {
            var instanceDir = Path.Combine(m_installDir, "OPGInstance_Payroll");
            UtilTestFiles.WriteConfig(Path.Combine(instanceDir, UtilTestFiles.ServiceConfig), "OPGHttpsPort", "55700");
            AddService("OPGatewayService", "\"" + Path.Combine(m_installDir, Exe) + "\"", "LocalSystem");
            // An instance is recognised by an ImagePath to the same exe inside its own
            // OPGInstance_ folder, with a "-service" argument.
            AddService("Payroll", "\"" + Path.Combine(instanceDir, Exe) + "\" -service", "LocalSystem");
            Directory.CreateDirectory(Path.GetDirectoryName(m_scTable));
            File.WriteAllText(m_scTable, "OPGatewayService\tRUNNING\nPayroll\tRUNNING\n");

            var list = new OPGInstancesList();
            // Round-tripping through serialize and deserialize means the assertions check only
            // what survives serialization.
            list.DeserializeOPGInstanceList(new OPGInstancesList(new OPGServiceUtil(m_log).GetOPGInstances()).SerializeOPGInstanceList());
            var instances = list.ListOPGInstances.OrderBy(i => i.InstName).ToList();
            // The main service has a null InstName, which the default string ordering puts first.
            Assert.Equal(new[] { null, "Payroll" }, instances.Select(i => i.InstName));
            Assert.Equal(new[] { "OPGatewayService", "Payroll" }, instances.Select(i => i.ServiceName));
            Assert.Equal("55700", instances[1].GetOPGConfigSettingValue("OPGHttpsPort"));
            // A setting missing from the instance config reads as null.
            Assert.Null(instances[1].GetOPGConfigSettingValue("ActiveMQPort"));

            // Only Payroll's line should change to STOPPED.
            instances[1].StopOPGInstance();
            Assert.Equal("OPGatewayService\tRUNNING\nPayroll\tSTOPPED\n", File.ReadAllText(m_scTable));
            Assert.Equal(0, ProcessUtil.RunProcessCommandWaitForExit("sc", "delete \"Payroll\""));
            // After delete, a query is expected to exit with 1060 % 256, which is 36.
            Assert.Equal(1060 % 256, ProcessUtil.RunProcessCommandWaitForExit("sc", "query \"Payroll\""));
            // Deleting through sc must also remove the service's registry key.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Services + "Payroll"));
        }
    }
}
