/*
 * Exercises the installer's ActiveMQ and MSMQ setup code against the service and feature commands
 * found on PATH, with OPG_STUB_DIR pointing into the test's temporary folder. The constructor sets
 * that variable and a default logger; Dispose restores the old value and deletes the folder. The
 * ActiveMQ test builds a zipped broker and a JRE zip that holds only text. It then deploys,
 * queries, refills the port, changes the web password and uninstalls, in that order. The service
 * test reads the state strings and the NOTOK properties before and after services are started and
 * stopped through sc.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Utils;
using InstallerShared;
using Xunit;

namespace InstallerShared.Tests
{
    public class QueueTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "queuetests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved before the constructor changes it, so Dispose can put it back; a null value
        /// removes the variable again.
        /// </summary>
        private readonly string m_oldStubDir = Environment.GetEnvironmentVariable("OPG_STUB_DIR");

        public QueueTests()
        {
            Directory.CreateDirectory(m_dir);
            Environment.SetEnvironmentVariable("OPG_STUB_DIR", Path.Combine(m_dir, "stubs"));
            GlobalDataStore.Instance.Log = new DefaultILibLogger();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OPG_STUB_DIR", m_oldStubDir);
            Directory.Delete(m_dir, true);
        }

        internal static string Sc(string args)
        {
            // Runs sc through PATH and returns its standard output.
            return Run("sc", args);
        }

        internal static string Run(string file, string args)
        {
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full pipe cannot block the child.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 makes the system choose a port; the listener then stops, so the broker config
            // can name that port.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ActiveMQDeploysReportsPortAndStateAndUninstalls()
        {
            var port = FreePort();
            var conf = Directory.CreateDirectory(Path.Combine(m_dir, "amqsrc", "apache-activemq-5.19.7", "conf")).FullName;
            // The openwire connector names the free port, and ACTIVEMQPORT is later expected to
            // hold that port.
            File.WriteAllText(Path.Combine(conf, "activemq.xml"), "<beans><broker><transportConnectors><transportConnector name=\"openwire\" uri=\"tcp://127.0.0.1:" + port + "?maximumConnections=1000\"/></transportConnectors></broker></beans>");
            // Two realm lines: after ChangeAmqWebPassword, only the admin password should have
            // become the OPGID.
            File.WriteAllText(Path.Combine(conf, "jetty-realm.properties"), "# user: password, role\nadmin: admin, admin\nuser: user, user\n");
            var preReq = Directory.CreateDirectory(Path.Combine(m_dir, "wix", "PreRequisitesInstaller")).FullName;
            // CreateFromDirectory stores the contents of amqsrc, so the versioned folder is the
            // zip's top level.
            ZipFile.CreateFromDirectory(Path.Combine(m_dir, "amqsrc"), Path.Combine(preReq, "apache-activemq-5.19.7-bin.zip"));
            // The file takes the name from OpenjreZip64 and holds only text; the test checks just
            // that the expected zip lands in the install folder.
            File.WriteAllText(Path.Combine(preReq, new ActiveMQUtilService().OpenjreZip64), "jre");
            var install = Directory.CreateDirectory(Path.Combine(m_dir, "install")).FullName;
            var nid = new NewInstallData { Properties = new DiagProperties(), WixFolder = Path.Combine(m_dir, "wix"), InstallDir = install };
            nid.Properties.SetProperty("INSTALLDIR", install);
            nid.Properties.SetProperty("OPGID", "opg-42");

            // After deploying, CheckActiveMQ reports Started and sc shows the ActiveMQ service
            // RUNNING.
            nid.ActivateAndDeployActiveMQ();
            nid.DeployJRE();
            Assert.Equal(port.ToString(), nid.Properties.GetProperty("ACTIVEMQPORT"));
            Assert.Equal("Started", nid.CheckActiveMQ());
            Assert.True(File.Exists(Path.Combine(install, "OpenJDK17U-jre_x64_windows_hotspot_17.0.10_7.zip")));
            Assert.Contains("RUNNING", Sc("query ActiveMQ"));

            // Clearing the port makes SetAmqPortIfEmpty fill it again with the same port from the
            // deployed broker.
            nid.Properties.SetProperty("ACTIVEMQPORT", "");
            nid.SetAmqPortIfEmpty(new ActiveMQUtilService(GlobalDataStore.Instance.Log));
            Assert.Equal(port.ToString(), nid.Properties.GetProperty("ACTIVEMQPORT"));

            nid.ChangeAmqWebPassword();
            // The deployed broker folder is activemq_5.10.0, whatever version folder the zip
            // carried.
            var realm = File.ReadAllText(Path.Combine(install, "activemq_5.10.0", "conf", "jetty-realm.properties"));
            Assert.Contains("admin: opg-42, admin\n", realm);
            Assert.Contains("user: user, user\n", realm);
            Assert.Equal("Started", nid.CheckActiveMQ());

            // Uninstalling deletes the folder, makes CheckActiveMQ report NotInstalled and sets
            // ACTIVEMQPORT to 0.
            nid.UninstallActiveMQ();
            Assert.False(Directory.Exists(Path.Combine(install, "activemq_5.10.0")));
            Assert.Equal("NotInstalled", nid.CheckActiveMQ());
            Assert.Equal("0", nid.Properties.GetProperty("ACTIVEMQPORT"));
        }

        [Fact]
        public void ServiceStatesAreActivatedStartedOrFlagged()
        {
            var gds = GlobalDataStore.Instance;
            var ud = new UninstallData { Properties = new DiagProperties() };
            gds.UninstallDataProp = ud;

            // Before anything is installed, MSMQNOTOK becomes 1 and AMQNOTOK 0, while both checks
            // report NotInstalled.
            ud.CheckMSMQAndrTryStart();
            ud.CheckAMQAndrTryStart();
            Assert.Equal(new[] { "1", "0" }, new[] { ud.Properties.GetProperty("MSMQNOTOK"), ud.Properties.GetProperty("AMQNOTOK") });
            Assert.Equal(new[] { "NotInstalled", "NotInstalled" }, new[] { gds.CheckMSMQ(), gds.CheckAMQ() });

            gds.ActivateMSMQ();
            Assert.Equal("Started", gds.CheckMSMQ());
            // ActivateMSMQ is expected to leave the MSMQ-Server feature in features.txt inside the
            // OPG_STUB_DIR folder.
            Assert.Equal("MSMQ-Server\n", File.ReadAllText(Path.Combine(m_dir, "stubs", "features.txt")));
            Sc("stop MSMQ");
            // Stopping MSMQ and creating an ActiveMQ service makes both report Stopped. The
            // try-start calls then start both, with MSMQNOTOK becoming 0 and AMQNOTOK 1.
            Sc("create ActiveMQ binPath= wrapper.exe");
            Assert.Equal(new[] { "Stopped", "Stopped" }, new[] { gds.CheckMSMQ(), gds.CheckAMQ() });
            ud.CheckMSMQAndrTryStart();
            ud.CheckAMQAndrTryStart();
            Assert.Equal(new[] { "0", "1" }, new[] { ud.Properties.GetProperty("MSMQNOTOK"), ud.Properties.GetProperty("AMQNOTOK") });
            Assert.Equal(new[] { "Started", "Started" }, new[] { gds.CheckMSMQ(), gds.CheckAMQ() });

            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH set to the test folder, no command is found there. CheckMSMQ then reports
            // Unknown, and the try-start sets MSMQNOTOK to 0 and leaves UNINSTALLERROR empty.
            Environment.SetEnvironmentVariable("PATH", m_dir);
            try
            {
                Assert.Equal("Unknown", gds.CheckMSMQ());
                ud.CheckMSMQAndrTryStart();
                Assert.Equal(new[] { "0", "" }, new[] { ud.Properties.GetProperty("MSMQNOTOK"), ud.Properties.GetProperty("UNINSTALLERROR") });
            }
            finally
            {
                // PATH is restored in finally, so a failed assertion cannot leave later tests
                // without it.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
