using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

namespace Galbemex.Services.OPGateway.OPIPPPlugin
{
    public static class CheckMachineUtility
    {
        public static bool IsOPGServiceInstalled() { throw new NotImplementedException(); }
        public static IEnumerable<ProductInstallation> GetListProductsInstalled(string upgradeCode) { throw new NotImplementedException(); }
        public static string GetOPGFolderPath() { throw new NotImplementedException(); }
    }
}
