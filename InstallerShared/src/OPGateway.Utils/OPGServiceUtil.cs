using System;
using System.Collections.Generic;
using System.IO;
using Galbemex.Services.MGOPGCommon.Shared;
using Microsoft.Win32;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// The gateway's services as the registry holds them (HKLM\System\CurrentControlSet\Services).
    /// </summary>
    public class OPGServiceUtil
    {
        private const string ServicesKey = @"System\CurrentControlSet\Services";
        private const string OPGExeName = "Galbemex.Services.OPGateway.OPGatewayService.exe";
        private readonly ILibLogger m_logger;

        public OPGServiceUtil(ILibLogger logger)
        {
            m_logger = logger;
        }

        /// <summary>
        /// The ObjectName of OPGatewayService, e.g. "LocalSystem" or "NT AUTHORITY\NetworkService";
        /// null when the service has none.
        /// </summary>
        public string GetOPGLoggedOnAccount()
        {
            var account = new ModifyRegistry { SubKey = ServicesKey + @"\OPGatewayService" }.Read("ObjectName");
            m_logger?.Log("OPGatewayService logged on account: " + account);
            return account;
        }

        /// <summary>
        /// An instance for each service whose ImagePath runs the gateway exe, from the exe's folder.
        /// </summary>
        public List<OPGInstance> GetOPGInstances()
        {
            var instances = new List<OPGInstance>();
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                foreach (var name in services?.GetSubKeyNames() ?? new string[0])
                {
                    using (var service = services.OpenSubKey(name))
                    {
                        var imagePath = service?.GetValue("ImagePath") as string;
                        if (string.IsNullOrEmpty(imagePath))
                        {
                            continue;
                        }
                        // A quoted path may be followed by arguments; an unquoted one is taken whole.
                        var exePath = imagePath.StartsWith("\"") ? imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1) : imagePath;
                        if (exePath.EndsWith(OPGExeName, StringComparison.OrdinalIgnoreCase))
                        {
                            var instance = new OPGInstance(Path.GetDirectoryName(exePath));
                            m_logger?.Log(string.Format("Found VCG service {0} in {1}", name, instance.InstanceDir));
                            instances.Add(instance);
                        }
                    }
                }
            }
            return instances;
        }
    }
}
