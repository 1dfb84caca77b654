using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galbemex.Services.OPGateway.Utils;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Galbemex.Services.OPGateway.OPIPPPlugin
{
    public static class CheckMachineUtility
    {
        private const string OPGServiceKey = @"System\CurrentControlSet\Services\OPGatewayService";

        public static bool IsOPGServiceInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(OPGServiceKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Read to the end before it is returned: the caller uninstalls while it walks the list, and
        /// msi.dll enumerates by index, so a lazy walk would skip every second product.
        /// </summary>
        public static IEnumerable<ProductInstallation> GetListProductsInstalled(string upgradeCode)
        {
            return ProductInstallation.GetRelatedProducts(upgradeCode).ToList();
        }

        /// <summary>
        /// The folder of the gateway service exe: the service ImagePath without its quotes, read as
        /// UpgradeData.GetOldInstallDir reads it.
        /// </summary>
        public static string GetOPGFolderPath()
        {
            return Path.GetDirectoryName(new ModifyRegistry { SubKey = OPGServiceKey }.Read("ImagePath").Trim('"'));
        }
    }
}
