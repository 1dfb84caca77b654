using System;
using System.Diagnostics;
using System.IO;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// The OpenSSH client that keeps the gateway's tunnel: it ships as the folder
    /// PreRequisitesInstaller\OpenSSH and is laid into installDir\OpenSSH.
    /// </summary>
    public static class SshTunnel
    {
        private const string OpenSshFolder = "OpenSSH";

        public static ILibLogger Logger { get; set; }

        /// <summary>
        /// Kills every ssh process whose program lies in installDir\OpenSSH, left over by the
        /// gateway's tunnels.
        /// </summary>
        public static void KillSshLeftoverForAllProviders(string installDir)
        {
            var openSshDir = Path.GetFullPath(Path.Combine(installDir, OpenSshFolder)) + Path.DirectorySeparatorChar;
            foreach (var process in Process.GetProcessesByName("ssh"))
            {
                try
                {
                    var fileName = process.MainModule.FileName;
                    if (fileName.StartsWith(openSshDir, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                        Logger?.Log(string.Format("Killed ssh process {0} ({1})", process.Id, fileName));
                    }
                }
                catch (Exception e)
                {
                    Logger?.Log(LogLevel.Error, "Could not check or kill ssh process " + process.Id, e);
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        public static void ForOpenSSHTunnel(string preRequisitesDir, string installDir)
        {
            GetOpenSshClient(installDir, preRequisitesDir);
        }

        /// <summary>
        /// Copies preRequisitesDir\OpenSSH over installDir\OpenSSH.
        /// </summary>
        public static void GetOpenSshClient(string installDir, string preRequisitesDir)
        {
            var source = Path.Combine(preRequisitesDir, OpenSshFolder);
            var destination = Path.Combine(installDir, OpenSshFolder);
            FilesUtil.CopyFolder(source, destination);
            Logger?.Log(string.Format("Copied OpenSSH client from {0} to {1}", source, destination));
        }
    }
}
