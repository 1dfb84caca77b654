/*
 * Runs the installer programs under mono as child processes and checks what they leave behind.
 * Each test builds its files in a fresh temporary folder and writes registry values under
 * LocalMachine. The constructor records the framework Release value and the first missing key on
 * the service and framework paths. Dispose restores Release if its key existed, deletes each key
 * tree the test created, then deletes the folder. Start hands each child OPG_STUB_DIR and, if
 * asked, MONO_REGISTRY_PATH. The tests then read products.txt and ndp48-runs.txt in that folder to
 * see what the child changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Galbemex.Services.OPGateway.Shared;
using Microsoft.Win32;
using Xunit;

namespace InstallerShared.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A products.txt line pairs two codes with a space between them, and the update-client
        /// lines share this first code.
        /// </summary>
        private const string UpdateUpgrade = "{A7FD94ED-3418-4B6D-BDDC-9A3D8C71084F}";
        private const string OldClient1 = "{11111111-1111-1111-1111-111111111111}";
        private const string OldClient2 = "{22222222-2222-2222-2222-222222222222}";
        private const string NewClient = "{33333333-3333-3333-3333-333333333333}";
        /// <summary>
        /// The second code on this line is the one the uninstall test expects after msiexec /X.
        /// </summary>
        private const string Gateway = "{0FED0000-0000-0000-0000-000000000000} {AF8EDD04-1054-4A13-8C71-E7AB919E3CB8}";
        private const string ServiceKey = @"System\CurrentControlSet\Services\OPGatewayService";
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "ProgramTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor, so the keys are probed before anything is
        /// created. A null entry means the whole path already existed, and Dispose then deletes
        /// nothing there.
        /// </summary>
        private readonly string[] m_newKeys = { FirstMissingKey(ServiceKey), FirstMissingKey(NdpKey) };
        private readonly object m_oldRelease;

        public ProgramTests()
        {
            Directory.CreateDirectory(m_dir);
            using (var key = Registry.LocalMachine.OpenSubKey(NdpKey))
            {
                // The value is null when the key or the value is absent. SetRelease(null) in
                // Dispose then removes the value again rather than writing one.
                m_oldRelease = key?.GetValue("Release");
            }
        }

        public void Dispose()
        {
            // A null entry means the NDP key existed before the test, so only its Release value is
            // put back and the key itself stays.
            if (m_newKeys[1] == null)
            {
                SetRelease(m_oldRelease);
            }
            foreach (var key in m_newKeys.Where(k => k != null))
            {
                // With false as the second argument, a key that is already gone raises no error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void InstallVU_Main_ReplacesTheUpdateClientsBesideTheGatewayAndInstallsTheMissingFramework()
        {
            // A space in the program's folder, as in Program Files.
            string app = Directory.CreateDirectory(Path.Combine(m_dir, "Program Files")).FullName;
            foreach (var file in new[] { "InstallVU.exe", "InstallerShared.dll", "Microsoft.Deployment.WindowsInstaller.dll" })
            {
                // Each file must exist in the test output folder, or File.Copy throws and the test
                // fails before any run.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(app, file));
            }
            const string setup = "ndp48-x86-x64-allos-enu.exe";
            // The framework setup is looked up on PATH, split on ':' as on Unix. First throws if
            // no PATH folder holds it.
            File.Copy(Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, setup)).First(File.Exists), Path.Combine(app, setup));
            // This MSI file is plain text: one line with the upgrade code and the new client's
            // product code.
            File.WriteAllText(Path.Combine(app, "GalbemexUpdateClientSetup.msi"), UpdateUpgrade + " " + NewClient + "\n");
            string gateway = Directory.CreateDirectory(Path.Combine(m_dir, "Apps", "OPG")).FullName;
            using (var key = Registry.LocalMachine.CreateSubKey(ServiceKey))
            {
                // The quoted image path puts the service in Apps/OPG. The test expects the update
                // client in Apps/GalbemexUpdate, a sibling of that folder.
                key.SetValue("ImagePath", "\"" + Path.Combine(gateway, "Galbemex.Services.OPGateway.OPGatewayService.exe") + "\"");
                key.Flush();
            }
            // 461808 is read as 4.7.2 by the framework test below, which is below the required
            // version, so the first run is expected to start the setup.
            SetRelease(461808);
            // The third line has the upgrade code in lower case, yet both old client lines must be
            // gone after the run, so the code has to match without regard to case.
            string[] installed = { UpdateUpgrade + " " + OldClient1, Gateway, UpdateUpgrade.ToLowerInvariant() + " " + OldClient2 };
            // Each run gets its own folder with the same product list, so one run's changes cannot
            // show up in the other's files.
            string withService = StubDir("with-service", installed);
            string noService = StubDir("no-service", installed);

            // The second run reads an empty registry of its own, so it sees no gateway service.
            using (var first = Start(Path.Combine(app, "InstallVU.exe"), withService, null, ""))
            using (var second = Start(Path.Combine(app, "InstallVU.exe"), noService, Path.Combine(m_dir, "empty-registry"), ""))
            {
                // Output reads to the end and waits, so the files below are checked only after the
                // first child has exited.
                string output = Output(first);
                Assert.Contains("INSTALLLOCATION=" + Path.Combine(m_dir, "Apps", "GalbemexUpdate"), output);
                // Both old clients are gone, and the new client now follows the gateway line.
                Assert.Equal(new[] { Gateway, UpdateUpgrade + " " + NewClient }, File.ReadAllLines(Path.Combine(withService, "products.txt")));
                Assert.True(Directory.Exists(Path.Combine(m_dir, "Apps", "GalbemexUpdate")));
                // The setup ran exactly once, quietly and without a restart.
                Assert.Equal(new[] { setup + " /q /norestart" }, File.ReadAllLines(Path.Combine(withService, "ndp48-runs.txt")));

                // Without a gateway service, the second run calls no msiexec, leaves products.txt
                // as it was and runs no setup.
                Assert.DoesNotContain("msiexec", Output(second));
                Assert.Equal(installed, File.ReadAllLines(Path.Combine(noService, "products.txt")));
                Assert.False(File.Exists(Path.Combine(noService, "ndp48-runs.txt")));
            }
        }

        [Fact]
        public void FrameworkCountsFrom48OnAndIsMissingWithoutARelease()
        {
            // No Release value means no 4.8 is reported; 461808 is named 4.7.2 and is still too
            // low; 528040 reports 4.8 and passes.
            SetRelease(null);
            Assert.DoesNotContain(" 4.8", NetFrameworkUtil.GetInstalledNetFrameork());
            Assert.False(NetFrameworkUtil.IsRequiredVersionInstalled());

            SetRelease(461808);
            Assert.Equal(".NET Framework 4.7.2", NetFrameworkUtil.GetInstalledNetFrameork());
            Assert.False(NetFrameworkUtil.IsRequiredVersionInstalled());

            SetRelease(528040);
            Assert.Contains(" 4.8", NetFrameworkUtil.GetInstalledNetFrameork());
            Assert.True(NetFrameworkUtil.IsRequiredVersionInstalled());
        }

        [Fact]
        public void Uninstall_Main_RemovesTheGatewayProductWithMsiexec()
        {
            // The gateway line comes first and an update client second; only the gateway line
            // should be gone after the run.
            string stubs = StubDir("uninstall", Gateway, UpdateUpgrade + " " + OldClient1);

            // No MONO_REGISTRY_PATH is given, so this child uses the same registry as the test.
            string output = Output(Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe"), stubs, null, ""));

            Assert.Contains("Executed uninstall Galbemex Cloud Gateway service", output);
            Assert.Equal(new[] { UpdateUpgrade + " " + OldClient1 }, File.ReadAllLines(Path.Combine(stubs, "products.txt")));
        }

        [Fact]
        public void UninstallPassesOnOneArgumentButNotTwo()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe");
            string command = "msiexec /X{AF8EDD04-1054-4A13-8C71-E7AB919E3CB8}";

            // With one argument, the printed command ends in that argument. With two, the command
            // is printed with neither.
            Assert.Contains(command + " /qn" + Environment.NewLine, Output(Start(exe, StubDir("one", Gateway), null, "/qn")));
            Assert.Contains(command + Environment.NewLine, Output(Start(exe, StubDir("two", Gateway), null, "/qn /norestart")));
        }

        [Fact]
        public void CommandsRunFromAQuotedExeAndGiveTheirOutputOrExitCode()
        {
            // The exe path is quoted and its arguments follow. Lines written to both stdout and
            // stderr end up in the returned text.
            string output = ProcessUtil.ExecuteCommand("\"/bin/sh\" -c \"echo out; echo err >&2\"");

            Assert.Contains("out", output);
            Assert.Contains("err", output);
            // The child's exit code is returned, here 3.
            Assert.Equal(3, ProcessUtil.RunProcessCommandWaitForExit("sh", "-c \"exit 3\""));
        }

        private string StubDir(string name, params string[] products)
        {
            // CreateDirectory returns the folder even if it already exists, and WriteAllLines
            // replaces any earlier products.txt.
            string dir = Directory.CreateDirectory(Path.Combine(m_dir, name)).FullName;
            File.WriteAllLines(Path.Combine(dir, "products.txt"), products);
            return dir;
        }

        private static Process Start(string exe, string stubDir, string registryDir, string args)
        {
            // The exe path is quoted because its folder can contain spaces. Output is redirected
            // so that Output can read it.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["OPG_STUB_DIR"] = stubDir;
            if (registryDir != null)
            {
                // Set only when a folder is given; mono then keeps this child's registry there
                // instead of in the shared one.
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryDir;
            }
            return Process.Start(start);
        }

        private static string Output(Process process)
        {
            using (process)
            {
                // Reading all output before WaitForExit keeps a child with a full output pipe from
                // blocking forever.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static void SetRelease(object release)
        {
            // CreateSubKey opens the key or creates it, so Release can be set whether or not the
            // NDP path existed.
            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
            {
                if (release == null)
                {
                    key.DeleteValue("Release", false);
                }
                else
                {
                    // Release is stored as a DWord, a 4-byte integer value.
                    key.SetValue("Release", release, RegistryValueKind.DWord);
                }
            }
        }

        // The first key on the path that is not there yet: the test deletes it with all it holds.
        private static string FirstMissingKey(string path)
        {
            var parts = path.Split('\\');
            // Prefixes grow one part at a time. For the service path it opens System, then
            // System\CurrentControlSet, and so on, returning the first prefix that OpenSubKey
            // cannot open.
            for (int i = 1; i <= parts.Length; i++)
            {
                string sub = string.Join("\\", parts.Take(i));
                using (var key = Registry.LocalMachine.OpenSubKey(sub))
                {
                    if (key == null)
                    {
                        return sub;
                    }
                }
            }
            // Every prefix exists, so Dispose deletes nothing for this path.
            return null;
        }
    }
}
