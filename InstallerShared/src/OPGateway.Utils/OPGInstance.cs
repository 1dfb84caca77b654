using System;
using System.Configuration;
using System.IO;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// A gateway instance folder: the main install folder (no instance name, service
    /// OPGatewayService) or its subfolder OPGInstance_&lt;name&gt; (instance and service named
    /// &lt;name&gt;, the name UninstallData deletes with sc).
    /// </summary>
    public class OPGInstance
    {
        private const string MainServiceName = "OPGatewayService";
        private const string InstanceFolderPrefix = "OPGInstance_";
        private const string ConfigFileName = "Galbemex.Services.OPGateway.OPGatewayService.exe.Config";
        private Configuration m_config;

        public OPGInstance(string instanceDir)
        {
            InstanceDir = instanceDir;
            var folderName = instanceDir.TrimEnd('\\', '/');
            folderName = folderName.Substring(folderName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            InstName = folderName.StartsWith(InstanceFolderPrefix, StringComparison.Ordinal) ? folderName.Substring(InstanceFolderPrefix.Length) : null;
        }

        public string InstanceDir { get; private set; }
        public string InstName { get; private set; }

        public string ServiceName
        {
            get { return string.IsNullOrEmpty(InstName) ? MainServiceName : InstName; }
        }

        /// <summary>
        /// An appSettings value of the service config, null for a missing key.
        /// </summary>
        public string GetOPGConfigSettingValue(string key)
        {
            if (m_config == null)
            {
                GetOPGExeConfig();
            }
            return m_config.AppSettings.Settings[key]?.Value;
        }

        public void GetOPGExeConfig()
        {
            m_config = ConfigUtil.MapConfigFile(Path.Combine(InstanceDir, ConfigFileName));
        }

        public void StopOPGInstance()
        {
            ProcessUtil.RunProcessCommandWaitForExit("sc", "stop \"" + ServiceName + "\"");
        }
    }
}
