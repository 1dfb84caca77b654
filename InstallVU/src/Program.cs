/*
 * After a fixed 15-second wait, and only when the gateway service is found installed, the program
 * silently uninstalls each product the utility lists for one fixed GUID. It then installs the
 * update client MSI that sits beside the executable into a folder next to the gateway's install
 * folder. Each msiexec run writes a verbose, timestamped log under the common application data
 * folder. Last, unless the reported framework list contains " 4.8", it runs the bundled .NET
 * Framework 4.8 installer quietly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Galbemex.Services.OPGateway.OPIPPPlugin;
using Galbemex.Services.OPGateway.Shared;


namespace InstallVU
{
    static class Program
    {
        static void Main(string[] args)
        {
            //Toggle console window visibility
            try
            {
                Console.Title = "Install Galbemex Update";
                // Hiding the window is best-effort: any exception is only printed and installation
                // still goes ahead.
                ProcessUtil.SetConsoleWindowVisibility(false, "Install Galbemex Update");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }


            Thread.Sleep(new TimeSpan(0,0,15));
            
            if (CheckMachineUtility.IsOPGServiceInstalled())
            {
                // Folder of the running executable, where both bundled installers are looked up.
                string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                
                var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                    "Galbemex\\Galbemex Installer\\Log");
                //remove all verion of galbemex update
                string uninstallCommand;
                string updateClientSetupPath;
                string downloadPath;
                var installedProducts = CheckMachineUtility.GetListProductsInstalled("{A7FD94ED-3418-4B6D-BDDC-9A3D8C71084F}");
                foreach (var installedProduct in installedProducts)
                {
                    // /X removes by product code, /qn shows no UI and /l*v writes a verbose log
                    // named with the current second.
                    uninstallCommand = $"msiexec.exe /X{installedProduct.ProductCode} /qn /l*v \"{Path.Combine(logPath, $"vuuninst{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.log")}\"";
                    Console.WriteLine(ProcessUtil.ExecuteCommand(uninstallCommand));
                }
                string opgInstallPath = CheckMachineUtility.GetOPGFolderPath();
                updateClientSetupPath = Path.Combine(appPath, "GalbemexUpdateClientSetup.msi");
                // GetFullPath collapses the "..", so the client lands in a sibling of the gateway
                // folder; a gateway in C:\Apps\OPG gives C:\Apps\GalbemexUpdate.
                downloadPath = Path.GetFullPath(Path.Combine(opgInstallPath, @"..\GalbemexUpdate"));                

                var installCommand = $"msiexec.exe /i \"{updateClientSetupPath}\" INSTALLLOCATION=\"{downloadPath}\" /qn /l*v \"{Path.Combine(logPath, $"vuinst{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.log")}\"";
                Console.WriteLine(ProcessUtil.ExecuteCommand(installCommand));

                // Plain substring match on the reported versions; a hit returns early and skips
                // the framework installer.
                if (NetFrameworkUtil.GetInstalledNetFrameork().Contains(" 4.8")){
                 return;
                }

                var netFX4_8 = Path.Combine(appPath, "ndp48-x86-x64-allos-enu.exe");
                // /q runs the framework setup without UI and /norestart leaves any needed reboot
                // for later.
                ProcessUtil.ExecuteCommandNoTimeout($"\"{netFX4_8}\" /q /norestart");
            }

        }
    }
}
