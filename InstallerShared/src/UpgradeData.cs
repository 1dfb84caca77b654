/*
 * Carries an existing gateway installation's settings forward during an upgrade and replaces its
 * OpenSSH files. GetOldMsiProp is the main entry: it resolves InstallDir first, maps the old
 * service config into a cached Configuration, and then runs helpers that each write one or more
 * values into Properties. The order matters, because later helpers read values written by earlier
 * ones, such as GetOPGAddress reading HOSTNAME and OPGPORT. UpgradeOpenSSH needs InstallDir and
 * WixFolder set beforehand; it backs up the OpenSSH folder, installs the new client, copies back
 * key and host files, and rolls back depending on the step that failed. GetExistingAccount chooses
 * the service logon account to carry over.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using InstallerInterfaces;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;

namespace InstallerShared
{
    public class UpgradeData
    {
        /// <summary>
        /// Cached old service config; TryGetOldPropertyFromConfig maps it on demand if it is still
        /// null.
        /// </summary>
        private Configuration m_oldOPGConfiguration;
        public IProperties Properties { get; set; }
        public string WixFolder { get; set; }
        public string InstallDir { get; set; }

        //OpenSSH
        public void UpgradeOpenSSH()
        {
            GlobalDataStore.Instance.Log.Log("Trying to upgrade OpenShh.");

            // These paths rely on InstallDir ending with a separator, which GetOldInstallDir
            // ensures.
            var backupFolderPath = Path.Combine(InstallDir, @"OpenSSHBak\");
            var mainOpenSshFolder = Path.Combine(InstallDir, @"OpenSSH\");
            var installerCopyPath = Path.Combine(WixFolder, @"PreRequisitesInstaller\OpenSSH\");

            // Throws before anything on disk is touched, so an unsupported layout leaves the
            // installation unchanged.
            if (!Directory.Exists(mainOpenSshFolder))
            {
                throw new IPPException("127", "Upgrade from this version is not supported. Please uninstall current Galbemex On Premises Gateway and install the latest version.");
            }
            // Records the last step entered, and the catch below uses it to choose a rollback; the
            // step is set before each action runs, so it names the action that failed.
            UpgradeSteps currentStep = UpgradeSteps.UpgradeStarted;
            Exception ex = null;
            try
            {
                currentStep = UpgradeSteps.PerformingOldVersionBackup;
                FilesUtil.CopyFolder(mainOpenSshFolder, backupFolderPath);
                GlobalDataStore.Instance.Log.Log(string.Format("Copied {0} to {1}", mainOpenSshFolder, backupFolderPath));

                currentStep = UpgradeSteps.RemovingOldVersion;
                Directory.Delete(mainOpenSshFolder, true);
                GlobalDataStore.Instance.Log.Log(string.Format("Deleted {0}", mainOpenSshFolder));

                currentStep = UpgradeSteps.CopyingNewVersionFiles;
                // The file copies that follow write into mainOpenSshFolder\bin, so this step must
                // leave that folder in place.
                SshTunnel.GetOpenSshClient(InstallDir, Path.Combine(WixFolder, @"PreRequisitesInstaller\"));
                GlobalDataStore.Instance.Log.Log(string.Format("Copied {0} to {1}", installerCopyPath, InstallDir));

                currentStep = UpgradeSteps.CopyingConfigurationFilesFromBackup;
                // Overwriting is allowed, so the old key, client config and known hosts replace
                // any copies shipped with the new version.
                File.Copy(Path.Combine(backupFolderPath, @"bin\id_rsa1"), Path.Combine(mainOpenSshFolder, @"bin\id_rsa1"), true);
                File.Copy(Path.Combine(backupFolderPath, @"bin\ssh_config"), Path.Combine(mainOpenSshFolder, @"bin\ssh_config"), true);
                File.Copy(Path.Combine(backupFolderPath, @"bin\ssh_known_hosts"), Path.Combine(mainOpenSshFolder, @"bin\ssh_known_hosts"), true);
                // Rewrites the path lines in the restored ssh_config so they point to absolute
                // paths under InstallDir.
                UpdateSSHConfigWithAbsolutePath(mainOpenSshFolder);

                currentStep = UpgradeSteps.RemovingOldVersionBackup;
                // The backup is removed only after every other step has succeeded; a failure here
                // needs no rollback and is only reported as a warning.
                GlobalDataStore.Instance.UninstallDataProp.DeleteAllFolderIfExists(backupFolderPath);
                currentStep = UpgradeSteps.UpgradeFinished;
            }
            catch (Exception exception)
            {
                ex = exception;
                try
                {
                    // After the old folder's removal has begun, any partial new folder is deleted
                    // and the backup is moved back. A failure while backing up only removes the
                    // partial backup, because the original folder is still intact.
                    if (currentStep == UpgradeSteps.RemovingOldVersion ||
                        currentStep == UpgradeSteps.CopyingNewVersionFiles ||
                        currentStep == UpgradeSteps.CopyingConfigurationFilesFromBackup)
                    {
                        GlobalDataStore.Instance.UninstallDataProp.DeleteAllFolderIfExists(mainOpenSshFolder);
                        Directory.Move(backupFolderPath, mainOpenSshFolder);
                    }
                    else if (currentStep == UpgradeSteps.PerformingOldVersionBackup)
                    {
                        GlobalDataStore.Instance.UninstallDataProp.DeleteAllFolderIfExists(backupFolderPath);
                    }
                }
                catch (Exception restoreException)
                {
                    // A failed restore is logged; neither it nor the upgrade error is rethrown.
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Update OpenSsh failed!", restoreException);
                }
            }
            // The outcome is reported only through the log; apart from the unsupported-version
            // throw, callers see no exception from this method.
            LogOpenSshUpgradeResult(currentStep, ex);
        }

         private void UpdateSSHConfigWithAbsolutePath(string newdest)
        {
            // With InstallDir "C:\OPG\", the IdentityFile line becomes IdentityFile
            // "C:\OPG\OpenSSH\bin\id_rsa1", quoted so that paths with spaces work.
            FilesUtil.ReplaceLineInFile("IdentityFile", Path.Combine(newdest, @"bin\ssh_config"), String.Format("IdentityFile \"{0}\"", Path.Combine(InstallDir, @"OpenSSH\bin\id_rsa1")));
            FilesUtil.ReplaceLineInFile("UserKnownHostsFile", Path.Combine(newdest, @"bin\ssh_config"), String.Format("UserKnownHostsFile \"{0}\"", Path.Combine(InstallDir, @"OpenSSH\bin\ssh_known_hosts")));
            GlobalDataStore.Instance.Log.Log("Replaced lines in new ssh_config");
        }

        /// <summary>
        /// Steps are compared one at a time for equality, so failures during backup, removal or
        /// copying log a general error followed by a step-specific one, while a failed config copy
        /// logs only the specific one.
        /// </summary>
        private static void LogOpenSshUpgradeResult(UpgradeSteps step, Exception exception)
        {
            if (step == UpgradeSteps.UpgradeFinished)
            {
                GlobalDataStore.Instance.Log.Log("OpenShh upgrade finished successfully.");
                return;
            }
            if (step == UpgradeSteps.UpgradeStarted || step == UpgradeSteps.PerformingOldVersionBackup || step == UpgradeSteps.RemovingOldVersion || step == UpgradeSteps.CopyingNewVersionFiles)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not upgrade OpenSsh", exception);
            }
            if (step == UpgradeSteps.PerformingOldVersionBackup)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not create backup of OpenSsh forlder", exception);
            }
            if (step == UpgradeSteps.RemovingOldVersion)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not delete current OpenSsh folder", exception);
            }
            if (step == UpgradeSteps.CopyingNewVersionFiles)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not unzip OpenSsh.", exception);
            }
            if (step == UpgradeSteps.CopyingConfigurationFilesFromBackup)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not copy ssh config files from backup.", exception);
            }
            if (step == UpgradeSteps.RemovingOldVersionBackup)
            {
                GlobalDataStore.Instance.Log.Log("Warning: OpenShh upgraded! But could not delete old version OpenSsh backup folder.");
            }
        }
        //^^OpenSsh

        //getOld properties
        public void GetOldInstallDir()
        {
            try
            {
                GlobalDataStore.Instance.Log.Log("Try get OPG exe from registry");

                // Reads the service's ImagePath from the registry and strips its quotes; e.g.
                // "C:\OPG\svc.exe" in quotes gives the folder C:\OPG. Any failure is logged, and
                // the method then tries the MSI property instead.
                ModifyRegistry opgRegistry = new ModifyRegistry { SubKey = @"System\CurrentControlSet\Services\OPGatewayService" };
                string opgPath = opgRegistry.Read("ImagePath").Trim(new char[] { '\"' });
                InstallDir = Path.GetDirectoryName(opgPath);
                GlobalDataStore.Instance.Log.Log(string.Format("Got OPG folder from registry: {0}", InstallDir));
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not get the OPG folder path from registry", ex);
            }

            // ReSharper disable once ConvertIfStatementToNullCoalescingExpression
            if (string.IsNullOrEmpty(InstallDir))
            {
                // Used only when the registry gave nothing.
                InstallDir = Properties.GetOldProperty("INSTALLDIR");
            }

            if (!string.IsNullOrEmpty(InstallDir))
            {
                // Adds a trailing separator, e.g. "C:\OPG" becomes "C:\OPG\", so that later
                // concatenated paths stay correct.
                if (!InstallDir.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
                {
                    InstallDir = InstallDir + Path.DirectorySeparatorChar;
                }
            }
            else
            {
                GlobalDataStore.Instance.Log.Log(string.Format(" Could not get {0} property!", "INSTALLDIR"));
                // Fails the upgrade with code 115 when neither source gives a folder.
                throw new IPPException("115", "Could not get/set old MSI properties.");
            }

            // Written back so that later steps, such as the ActiveMQ lookup, can read INSTALLDIR
            // from Properties.
            Properties.SetProperty("INSTALLDIR", InstallDir);
        }

        public void GetOldMsiProp()
        {
            // Must run first, because every path below is built from InstallDir.
            GetOldInstallDir();

            // SECUREPERMISSION is "1" when the folder does not inherit permissions, and "0" when
            // it does.
            Properties.SetProperty("SECUREPERMISSION", FilesUtil.HasInheritedPermission(InstallDir) ? "0" : "1");
            // Mapped once here and reused by every TryGetOldPropertyFromConfig call below.
            m_oldOPGConfiguration = ConfigUtil.MapConfigFile(Path.Combine(InstallDir, @"Galbemex.Services.OPGateway.OPGatewayService.exe.Config"));

            // OPGID is mandatory, so a missing value aborts the upgrade with code 115.
            TryGetOldPropertyFromConfig("OPGID", "OPGID", true);
            // The diagnosis path is set up before the trace settings are read from the diagnosis
            // app's folder.
            GlobalDataStore.Instance.NewInstallDataProp.InstallDir = InstallDir;
            GlobalDataStore.Instance.NewInstallDataProp.SetOPGDiagnosisPath();
            GetOldTraceAppSettings();
            // Port and host name must be set before GetOPGAddress combines them.
            GetOPGPort();
            GetMachineHostName();
            GetOPGRemoteDetails();
            GetOldBoolValue("LOCALOPG", "LocalInstall", "0");
            GetOldBoolValue("LOGSENTOPDATA", "LogOPSentData", "1");
            GetOldBoolValue("LOGRECEIVEDOPDATA", "LogOPReceivedData", "1");
            GetOPGAddress();
            GetNoMRQueueListeners();
            TryGetOldPropertyFromConfig("ACTIVEMQPORT", "ActiveMQPort", false);
            // If the config has no ActiveMQ port, it is read from the installed broker's
            // activemq.xml under INSTALLDIR; if the service is not installed, "0" marks that there
            // is no port.
            if (string.IsNullOrEmpty(Properties.GetProperty("ACTIVEMQPORT")))
            {
                var activeMQ = new ActiveMQUtilService(GlobalDataStore.Instance.Log);
                if (activeMQ.IsActiveMQServiceInstalled())
                {
                    string installedFilePath = Path.Combine(Path.Combine(Properties.GetProperty("INSTALLDIR"), "activemq_5.10.0"), @"conf\activemq.xml");
                    Properties.SetProperty("ACTIVEMQPORT", activeMQ.GetActiveMQPort(installedFilePath).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Properties.SetProperty("ACTIVEMQPORT", "0");
                }
            }
        }

        private void GetNoMRQueueListeners()
        {
            //Default value is 4
            var noMRQueueListeners = 4.ToString(CultureInfo.InvariantCulture);
            try
            {
                // A missing key makes Settings return null, and reading Value then throws; the
                // catch keeps the default "4".
                noMRQueueListeners = m_oldOPGConfiguration.AppSettings.Settings["ToMRQueueNoListeners"].Value;
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(string.Format("Could not get {0} from config, set default value", "NO_MRQUEUE_LISTENERS"), ex);
            }
            GlobalDataStore.Instance.Log.Log(string.Format(" {1}: {0}", noMRQueueListeners, "ToMRQueueNoListeners"));
            Properties.SetProperty("NO_MRQUEUE_LISTENERS", noMRQueueListeners);
        }

        private void GetOldTraceAppSettings()
        {
            try
            {
                Configuration opgDiagnosisAppConfig = ConfigUtil.MapConfigFile(Path.Combine(Properties.GetProperty("OPGDIAGNOSISAPPDIR"), @"Galbemex.Services.OPGateway.OPGDiagnosisApp.exe.config"));
                SetOldTraceProperty(opgDiagnosisAppConfig, "ODApplicationType", "TRACE_APP_TYPE");
                SetOldTraceProperty(opgDiagnosisAppConfig, "ODOrganizationNumber", "TRACE_ORG_NO");
                SetOldTraceProperty(opgDiagnosisAppConfig, "ODCountryCode", "TRACE_CO_CODE");
                SetOldTraceProperty(opgDiagnosisAppConfig, "ODServiceType", "TRACE_SERVICE_TYPE");
                SetOldTraceProperty(opgDiagnosisAppConfig, "ODServiceName", "TRACE_SERVICE_NAME");
                SetOldTraceProperty(opgDiagnosisAppConfig, "ODServiceRelease", "TRACE_SERVICE_RELEASE");
                SetOldTraceProperty(opgDiagnosisAppConfig, "OPGInstanceName", "TRACE_OPG_INSTANCE");
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log("Could not get OPG Diag. settings", ex);
            }
        }

        /// <summary>
        /// Each setting has its own try, so one missing trace setting does not stop the others from
        /// being copied.
        /// </summary>
        private void SetOldTraceProperty(Configuration config, string configPropName, string propName)
        {
            try
            {
                string value = config.AppSettings.Settings[configPropName].Value;
                GlobalDataStore.Instance.Log.Log(string.Format(" {1}: {0}", value, configPropName));
                Properties.SetProperty(propName, value);
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(string.Format("Could not get OPG Diag. {0} setting", propName), ex);
            }
        }

        /// <summary>
        /// throwEx separates mandatory values from optional ones. A failed optional read leaves the
        /// property as it was, while a failed mandatory read is logged and then replaced by
        /// IPPException 115.
        /// </summary>
        public void TryGetOldPropertyFromConfig(string propName, string opgConfigPropName, bool throwEx)
        {
            try
            {
                if (m_oldOPGConfiguration == null)
                {
                    m_oldOPGConfiguration = ConfigUtil.MapConfigFile(Path.Combine(InstallDir, @"Galbemex.Services.OPGateway.OPGatewayService.exe.Config"));
                }
                GlobalDataStore.Instance.Log.Log(string.Format(" Try get {0}  from OPG config file", propName));
                // A key missing from appSettings gives null here, so Value throws and control goes
                // to the catch.
                string value = m_oldOPGConfiguration.AppSettings.Settings[opgConfigPropName].Value;

                GlobalDataStore.Instance.Log.Log(string.Format(" {1}: {0}", value, propName));
                Properties.SetProperty(propName, value);
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format(" Could not get {0} property!", propName), ex);
                if (throwEx)
                {
                    throw new IPPException("115", "Could not get/set old MSI properties.");
                }
            }
        }

        /// <summary>
        /// Keeps a stored port only if it parses to 55555 or more; an empty, non-numeric or lower
        /// port is replaced with a free port found from 55555. E.g. "8080" is replaced and "55600"
        /// is kept.
        /// </summary>
        public void GetOPGPort()
        {
            TryGetOldPropertyFromConfig("OPGPORT", "OPGPort", false);
            string portValue = Properties.GetProperty("OPGPORT");
            bool getNewPort = false;

            if (!string.IsNullOrEmpty(portValue))
            {
                int port = 0;
                try
                {
                    // On a parse failure, port stays 0, which is below the limit and so also
                    // triggers a new port.
                    port = Convert.ToInt32(portValue);
                }
                catch (Exception)
                {
                    GlobalDataStore.Instance.Log.Log(string.Format(" Can not get valid {1} from {0}", portValue, "OPGPort"));
                }
                if (port < 55555)
                {
                    getNewPort = true;
                }
            }
            else
            {
                getNewPort = true;
            }
            if (getNewPort)
            {
                GlobalDataStore.Instance.Log.Log(" Getting new port for OPG");
                portValue = ServiceUtil.GetFreePort(55555).ToString(CultureInfo.InvariantCulture);
                GlobalDataStore.Instance.Log.Log(string.Format(" {1}: {0}", portValue, "OPGPort"));
                Properties.SetProperty("OPGPORT", portValue);
            }
        }

        /// <summary>
        /// The host name is mandatory; failure aborts with code 115.
        /// </summary>
        private void GetMachineHostName()
        {
            try
            {
                string machineName = ServiceUtil.GetHostName();
                Properties.SetProperty("HOSTNAME", machineName);
                GlobalDataStore.Instance.Log.Log(string.Format(" HostName: {0}", Properties.GetProperty("HOSTNAME")));
            }
            catch (Exception exp)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format(" Could not get {0} property!", "HOSTNAME"), exp);
                throw new IPPException("115", "Could not get/set old MSI properties.");
            }
        }

        /// <summary>
        /// Normalizes the value to "1" or "0"; anything else, such as "true", or an empty value is
        /// replaced by defaultVal.
        /// </summary>
        private void GetOldBoolValue(string propName, string configProp, string defaultVal)
        {
            TryGetOldPropertyFromConfig(propName, configProp, false);
            string value = Properties.GetProperty(propName);

            if (string.IsNullOrEmpty(value))
            {
                Properties.SetProperty(propName, defaultVal);
            }
            else
            {
                if (value != "1" && value != "0")
                {
                    Properties.SetProperty(propName, defaultVal);
                }
            }
            GlobalDataStore.Instance.Log.Log(string.Format(" {1}: {0}", Properties.GetProperty(propName), configProp));
        }

        private void GetOPGAddress()
        {
            //GatewayAddress
            Uri uri = new Uri(string.Format("http://{0}:{1}/OPGatewayService{2}/OPGatewayService", Properties.GetProperty("HOSTNAME"), Properties.GetProperty("OPGPORT"), null));
            Properties.SetProperty("GATEWAYADDRESS", uri.ToString());
            GlobalDataStore.Instance.Log.Log(string.Format(" GatewayAddress: {0}", Properties.GetProperty("GATEWAYADDRESS")));
        }

        private void GetOPGRemoteDetails()
        {
            // Both remote values are mandatory, so either one missing aborts with code 115 before
            // the host name check.
            TryGetOldPropertyFromConfig("REMOTEPORT", "remote_port", true);
            TryGetOldPropertyFromConfig("REMOTEHOST", "server", true);
            // A remote host starting with "galbemex" marks an unsupported source version. The
            // check is case-sensitive.
            if (Properties.GetProperty("REMOTEHOST").StartsWith("galbemex"))
            {
                throw new IPPException("127", "Upgrade from this version is not supported. Please uninstall current Galbemex On Premises Gateway and install the latest version.");
            }
        }
        //^^getOld properties
        
        //Service logon account
        public string GetExistingAccount()
        {
            // NetworkService is the default; only LocalSystem or LocalService replace it. Any
            // other account is still returned but not stored, and an empty string is returned if
            // the lookup fails.
            Properties.SetProperty("LOGGEDONSERVICEACCOUNT", @"NT AUTHORITY\NetworkService");
            string existingAccount = string.Empty;
            try
            {
                OPGServiceUtil opgServiceUtil = new OPGServiceUtil(GlobalDataStore.Instance.Log);

                existingAccount = opgServiceUtil.GetOPGLoggedOnAccount();
                if (!string.IsNullOrEmpty(existingAccount))
                {
                    GlobalDataStore.Instance.Log.Log(string.Format("existing OPG account: {0}", existingAccount));
                    if (existingAccount == "LocalSystem" || existingAccount == @"NT AUTHORITY\LocalService")
                    {
                        Properties.SetProperty("LOGGEDONSERVICEACCOUNT", existingAccount);
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error getting OPG logged on account", ex);
            }
            return existingAccount;
        }
        //^^Service logon account
    }

    /// <summary>
    /// Each value is a single bit, and the code above compares steps by equality, never by
    /// combining them.
    /// </summary>
    [Flags]
    public enum UpgradeSteps
    {
        UpgradeStarted = 0,
        PerformingOldVersionBackup = 1,
        RemovingOldVersion = 2,
        CopyingNewVersionFiles = 4,
        CopyingConfigurationFilesFromBackup = 8,
        RemovingOldVersionBackup = 16,
        UpgradeFinished = 32,
    }
}
