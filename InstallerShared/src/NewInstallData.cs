/*
 * Carries the inputs and intermediate state of a gateway installation and runs its steps: mapping
 * the installer config, talking to the certificate and tunnel services, writing SSH files and
 * certificates, picking ports, and publishing results through Properties. A caller sets the public
 * inputs, sets up connection settings and endpoints, then runs CallWrapper (config, root
 * certificates, customer list), SetCustomerId, and GetCertificateCreateTunnel. NoCredentialsSetup
 * is a separate path that starts from a given key pair instead of a customer account. The private
 * fields are filled by earlier steps and read by later ones, several without null checks, so call
 * order matters. Failures in required steps surface as IPPException with numeric codes, while
 * optional steps only log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using InstallerInterfaces;
using Galbemex.Services.CloudLink.Library.Installer;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.MGOPGCommon.Shared.Utilities;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;

namespace InstallerShared
{
    /// <summary>
    /// Class for all data needed for instalation.
    /// </summary>
    public class NewInstallData
    {
        /// <summary>
        /// Captured once in the constructor and handed to the certificate and tunnel utilities, the
        /// ActiveMQ service and SshTunnel; other log calls go through GlobalDataStore.Instance.Log
        /// directly.
        /// </summary>
        private readonly ILibLogger m_logger;

        #region private attributes used in install

        /// <summary>
        /// Filled by GetInstallerConfig and read for the Docs, RootCert, SSHAddresses and
        /// DownloadLinkOPG app settings; those readers do not check it for null.
        /// </summary>
        private System.Configuration.Configuration m_config;

        /// <summary>
        /// Set by GetCertificateWrapper or, for an existing instance, by
        /// WriteOPGInstanceCertificate; it supplies the OPGID, SSH key, client and server
        /// certificates and the public key used to encrypt the proxy password.
        /// </summary>
        private OpgCredentials m_opgCredentials;

        /// <summary>
        /// Filled by GetCustomersWrapper or its 4002 retry; SetCustomerId validates the requested
        /// id against it.
        /// </summary>
        private ODPCustomer[] m_customers;

        /// <summary>
        /// Built by CreateWrapperProxy and reused for the version check, root certificates,
        /// customer list, certificates and session close.
        /// </summary>
        private CertificateUtility m_certificateUtility;
        /// <summary>
        /// Built by CreateTMUtility; GetTMData and the error cleanup in
        /// RemoveTunnelAndCertificatesIfError both use it.
        /// </summary>
        private TunnelManagerUtility m_tunnelManagerUtility;

        #endregion private attributes used in install

        /// <summary>
        /// Most string inputs start as empty strings, but GivenHostName, OPGInstallerConfig,
        /// WixFolder and InstallDir stay null until a caller sets them.
        /// </summary>
        public NewInstallData()
        {
            CustomerId = string.Empty;
            UserEmail = string.Empty;
            UserPassword = string.Empty;
            LicenseKey = string.Empty;
            GivenOPGID = string.Empty;
            GivenCertPath = string.Empty;
            GivenCertPass = string.Empty;
            GivenServerCertPath = string.Empty;
            GivenServerCertPass = string.Empty;
            // GlobalDataStore.Instance.Log must already be assigned when this object is created;
            // the value read here is kept for the object's lifetime.
            m_logger = GlobalDataStore.Instance.Log;
        }

        public string CustomerId { get; set; }
        public string UserEmail { get; set; }
        public string UserPassword { get; set; }
        public string LicenseKey { get; set; }
        public string GivenOPGID { get; set; }
        public string GivenCertPath { get; set; }
        public string GivenCertPass { get; set; }
        public string GivenHostName { get; set; }
        public string GivenServerCertPath { get; set; }
        public string GivenServerCertPass { get; set; }
        /// <summary>
        /// Path of the installer config file; GetInstallerConfig maps it, SetServiceAddress reloads
        /// it as XML, and CopyOPGInstallerConfig copies it into InstallDir.
        /// </summary>
        public string OPGInstallerConfig { get; set; }
        /// <summary>
        /// Receives the integer progress steps reported by the install methods;
        /// BuildCertificateUtility replaces it with a new ReportProgressInstall.
        /// </summary>
        public IReportProgress ReportProgressWorker { get; set; }
        /// <summary>
        /// Installer property store; nearly every result (ports, endpoints, OPGID, host names,
        /// cleanup flags) is written here under upper-case names and read back by later steps.
        /// </summary>
        public IProperties Properties { get; set; }
        /// <summary>
        /// Folder holding the installer payload; docs, the root certificate and the
        /// PreRequisitesInstaller subfolder are resolved relative to it.
        /// </summary>
        public string WixFolder { get; set; }
        /// <summary>
        /// Set by SetInstallDir, which guarantees a trailing directory separator; the relative
        /// "..\\" paths in SetOPGDiagnosisPath rely on the folder form.
        /// </summary>
        public string InstallDir { get; set; }
        /// <summary>
        /// Proxy settings read by SetConnectionSettings; passed to every connection check and to
        /// HttpProxyHelper before the certificate proxy is built.
        /// </summary>
        public ConnectionSettings ConnectionSettings { get; set; }

        /// <summary>
        /// Maps the installer config, adds the root certificates and gets the customers list
        /// </summary>
        public void CallWrapper()
        {
            // WRAPPER_ENDPOINT must already be in Properties, because AddRootCertif builds the
            // certificate proxy from it, and GetCustomersWrapper then reuses that proxy.
            GetInstallerConfig();

            AddRootCertif();

            GetCustomersWrapper();
        }

        /// <summary>
        /// Check if the path exists and is on a fixed disk
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public bool CheckPath(string fullPath)
        {
            // Null and relative paths are rejected before DriveInfo is built; for example
            // "C:\\Data" yields root "C:\\" and passes only if that drive is ready, its root
            // exists and it is a fixed disk.
            if (fullPath == null ||
                !Path.IsPathRooted(fullPath))
            {
                return false;
            }
            DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(fullPath));
            return driveInfo.IsReady && driveInfo.RootDirectory.Exists && driveInfo.DriveType == DriveType.Fixed;
        }

        /// <summary>
        /// Copy OPGInstaller.config to InstallDir
        /// </summary>
        public void CopyOPGInstallerConfig()
        {
            try
            {
                // The copy overwrites an existing file; access denial is turned into code 125,
                // while any other exception reaches the caller unchanged.
                string destOpgInstallerConfig = Path.Combine(InstallDir, "OPGInstaller.config");
                File.Copy(OPGInstallerConfig, destOpgInstallerConfig, true);
                GlobalDataStore.Instance.Log.Log("Copied " + destOpgInstallerConfig);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IPPException("125", "Galbemex Cloud Gateway can not be installed into the selected folder. Please correct the path and try again.", e.ToString());
            }
        }

        /// <summary>
        /// Copy OPG docs from Docs property in config to InstallDir
        /// </summary>
        public void CopyOPGDocs()
        {
            try
            {
                // A missing Docs key makes the settings indexer return null, so .Value throws;
                // that lands in the catch below and only gets logged.
                string docs = m_config.AppSettings.Settings["Docs"].Value;
                if (string.IsNullOrEmpty(docs))
                {
                    return;
                }
                // Entries may be separated by ';' or ',', and empty entries are dropped, so
                // "a.pdf;;b.pdf" gives two files.
                char[] chars = new char[] { ';', ',' };
                string[] docFiles = docs.Split(chars, StringSplitOptions.RemoveEmptyEntries);
                foreach (string docFile in docFiles)
                {
                    string source = Path.Combine(WixFolder, docFile);
                    // Only the file name is kept for the destination, so an entry
                    // "Docs\\guide.pdf" is copied to InstallDir\\guide.pdf.
                    FileInfo fi = new FileInfo(source);
                    string archived = Path.Combine(InstallDir, fi.Name);
                    CopyFileToVcgDir(source, archived);
                }
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error at copying docs", e);
            }
        }

        public void CopyAMQZip()
        {
            // Copied with the retrying helper, so a missing archive is logged after the retries
            // and the method still returns normally.
            string source = Path.Combine(WixFolder, "PreRequisitesInstaller\\apache-activemq-5.19.7-bin.zip");
            string dest = Path.Combine(InstallDir, "apache-activemq-5.19.7-bin.zip");
            CopyFileToVcgDir(source, dest);
        }

        /// <summary>
        /// Copy the file if not exists or the version is another
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="file"></param>
        private void CopyIfOtherVersion(string dest, string file)
        {
            // When the destination is missing the file is copied unconditionally; otherwise the
            // FileVersion strings decide.
            if (File.Exists(dest))
            {
                string destVersion = FileVersionInfo.GetVersionInfo(dest).FileVersion;
                string sourceVersion = FileVersionInfo.GetVersionInfo(file).FileVersion;
                // Equal versions skip the copy; files without a version resource both report a
                // null FileVersion and so also count as equal.
                if (sourceVersion == destVersion)
                {
                    return;
                }
            }

            CopyFileToVcgDir(file, dest);
        }

        /// <summary>
        /// Copy the file to the destination file.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="dest"></param>
        public void CopyFileToVcgDir(string file, string dest)
        {
            // Tries up to 10 times, sleeping 2 seconds after each failure (including the last), so
            // a persistent failure costs about 20 seconds and then returns without throwing.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    FilesUtil.CopyFile(file, dest, true);
                    GlobalDataStore.Instance.Log.Log("Copied " + file + " in " + dest);
                }
                catch (Exception e)
                {
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not copy " + file, e);
                    Thread.Sleep(2000);
                    continue;
                }

                // Reached only after a successful copy, which ends the retry loop.
                break;
            }
        }

        /// <summary>
        /// Copy the msi of the update client app to opg diagnoses folder
        /// </summary>
        public void CopyVUMsi()
        {
            string source = Path.Combine(WixFolder,
                "PreRequisitesInstaller\\InstallVU\\GalbemexUpdateClientSetup.msi");
            // The target folder comes from OPGDIAGNOSISAPPDIR, which SetOPGDiagnosisPath sets, so
            // this must run after SetOtherProp or SetOPGDiagnosisPath.
            string dest = Path.Combine(Properties.GetProperty("OPGDIAGNOSISAPPDIR"),
                "GalbemexUpdateClientSetup.msi");
            CopyFileToVcgDir(source, dest);
        }

        /// <summary>
        /// Create install dir if not exists and add permission for NetworkService, LocalService, LocalSystem, Administrators and current user
        /// </summary>
        public void CreateInstallDirWithPermissions()
        {
            // CreateDirectory also creates missing parent folders; a failure here is not caught,
            // unlike the permission failures below.
            if (!Directory.Exists(InstallDir))
            {
                Directory.CreateDirectory(InstallDir);
            }

            try
            {
                // Only the value "1" for SECUREPERMISSION passes false as the inherit argument;
                // any other value, including empty or missing, passes true.
                bool inherit = Properties.GetProperty("SECUREPERMISSION") != "1";
                SecurityIdentifier localServiceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                // All grants share one try block, so the first failing grant skips every grant
                // after it before the error is logged.
                FilesUtil.AddDirSecurity(InstallDir, localServiceSid, FileSystemRights.FullControl,
                    AccessControlType.Allow, inherit);

                SecurityIdentifier networkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                FilesUtil.AddDirSecurity(InstallDir, networkServiceSid, FileSystemRights.FullControl,
                    AccessControlType.Allow, inherit);

                SecurityIdentifier localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                FilesUtil.AddDirSecurity(InstallDir, localSystemSid, FileSystemRights.FullControl,
                    AccessControlType.Allow, inherit);

                SecurityIdentifier administratorsSid =
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                FilesUtil.AddDirSecurity(InstallDir, administratorsSid, FileSystemRights.FullControl,
                    AccessControlType.Allow, inherit);

                // The account running the installer also gets full control, in addition to the
                // well-known service and admin accounts.
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                if (currentUser != null)
                {
                    FilesUtil.AddDirSecurity(InstallDir, currentUser.User, FileSystemRights.FullControl,
                        AccessControlType.Allow, inherit);
                }
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not add the rights to directory " + InstallDir,
                    e);
            }
        }

        public void GetCertificateCreateTunnel()
        {
            // GetCertificate fills m_opgCredentials, which the key, OPGID and store steps below
            // read; CreateTMUtility must precede GetAndSetTMData, and the OpenSSH files are laid
            // down before id_rsa1 is written into OpenSSH\\bin.
            GetCertificate();
            CreateTMUtility();
            OpenSSHTunnel();
            WriteSSHPrivateKey();
            SaveOPGID(null);
            AddOPGCertWinStore();
            // OPGPORT is chosen before the HTTPS port because SetFreeHttpsPort starts from OPGPORT
            // + 1, and the HTTPS port must exist before the server certificate is bound to it.
            SetFreeOPGPort();
            SetFreeHttpsPort();
            ReportProgressWorker.ReportProgress(6);
            GetServerCertificateWrapper();
            // This sets ODGHOST and SSHPORT, which the sshport.txt write below reads.
            GetAndSetTMData();
            try
            {
                // Writes "host:port" from the tunnel data, e.g. host h and port 2201 give
                // "h:2201"; access denial maps to code 125, any other error to 121.
                FilesUtil.WriteStreamFile(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Galbemex\Galbemex Installer\sshport.txt"),
                    Properties.GetProperty("ODGHOST") + ":" + Properties.GetProperty("SSHPORT"));
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IPPException("125", "Galbemex Cloud Gateway can not be installed into the selected folder. Please correct the path and try again.", e.ToString());
            }
            catch (Exception e)
            {
                throw new IPPException("121", "Error writing ssh_config file.", e.ToString());
            }

            ReportProgressWorker.ReportProgress(7);
            SaveOPGProxySetting();
            CopyOPGInstallerConfig();
            // SetOtherProp comes after the port step because the gateway address it builds uses
            // OPGPORT.
            SetOtherProp();
            GlobalDataStore.Instance.AddLSAServiceLogonRight(WellKnownSidType.NetworkServiceSid);
            GlobalDataStore.Instance.AddLSAServiceLogonRight(WellKnownSidType.LocalSystemSid);
            // Runs after WriteSSHPrivateKey so the Everyone grant is removed from the key file
            // just written.
            RemoveEveryonePermForSSHKey();
            // Needs m_config from GetInstallerConfig for the SSH addresses and download link
            // settings.
            SetOPGDiagConfigSettings();
        }

        private void SaveOPGProxySetting()
        {
            // The public key of the credential's certificate is exported as XML without private
            // parameters (ToXmlString(false)) and used as the encryption key.
            X509Certificate2 certificate = new X509Certificate2(m_opgCredentials.Base64PublicCertificate);
            SetEncryptedProxyPass(certificate.PublicKey.Key.ToXmlString(false));
        }

        private void SetEncryptedProxyPass(string publicKey)
        {
            // The PROXYPASSWORD property is encrypted with the given public key and published as
            // PROXYPASSWORDENCRYPTED; NoCredVCGOnly reaches this with the key pair's public key
            // instead of a certificate.
            string encryptedPass = EncryptUtility.EncryptText(publicKey, Properties.GetProperty("PROXYPASSWORD"));
            Properties.SetProperty("PROXYPASSWORDENCRYPTED", encryptedPass);
        }

        /// <summary>
        /// Makes a request to tunel manager and sets TM data
        /// </summary>
        /// <param name="extraParam"></param>
        public void GetAndSetTMData(string extraParam = null)
        {
            // Requires CreateTMUtility and m_opgCredentials; extraParam is passed through as the
            // instance selector, null meaning the main instance.
            TunnelDetails tunnelResp = GetTMData(extraParam);
            SetTMData(tunnelResp);
        }

        public ODPCustomer[] GetCustomers()
        {
            // Clone returns a new array that shares the same customer objects; m_customers is not
            // checked for null, so GetCustomersWrapper must have run.
            return (ODPCustomer[])m_customers.Clone();
        }

        /// <summary>
        /// Mapps the OPGInstaller.config file to an Exe config
        /// </summary>
        public void GetInstallerConfig()
        {
            try
            {
                // Any failure to map the file is reported as code 101; success is logged only
                // after mapping.
                m_config = ConfigUtil.MapConfigFile(OPGInstallerConfig);
            }
            catch (Exception e)
            {
                throw new IPPException("101", "Error finding the installer configuration file. Make sure is placed in same folder as CloudGatewayService.msi.", e.ToString());
            }
            GlobalDataStore.Instance.Log.Log(" Mapped config file");
        }

        public string GetRootCertPath()
        {
            // A rooted RootCert value replaces WixFolder entirely in Path.Combine; a relative one
            // such as "certs\\root.cer" becomes WixFolder\\certs\\root.cer.
            return Path.Combine(WixFolder, m_config.AppSettings.Settings["RootCert"].Value);
        }

        /// <summary>
        /// Call after CheckOpgVersion, AddRootCert and CreateInstallDirWithPermissions
        /// </summary>
        /// <param name="extraParam">Used for setting Instance name. If null, no Instance.</param>
        /// <returns></returns>
        public TunnelDetails GetTMData(string extraParam)
        {
            // The cleanup flag is set before the request, so a failure during or after it still
            // lets RemoveTunnelAndCertificatesIfError try to remove the tunnel.
            Properties.SetProperty("CanRemoveTunnel", "1");
            // Credentials are assigned on every call, so the tunnel request always uses the
            // credentials current at that moment.
            m_tunnelManagerUtility.Credentials = m_opgCredentials;
            TunnelDetails tunnelDetailsResponse = m_tunnelManagerUtility.GetTunnelDetails(extraParam, "OPGatewayService");

            GlobalDataStore.Instance.Log.Log(" Got TM data");
            return tunnelDetailsResponse;
        }

        public void CreateTMUtility()
        {
            // The endpoint comes from TUNNEL_MANAGER_ENDPOINT with a 10-minute send timeout; a
            // missing or malformed value makes the Uri constructor throw here.
            ProxyClientContext tmpc = new ProxyClientContext(new Uri(Properties.GetProperty("TUNNEL_MANAGER_ENDPOINT")))
            { SendTimeout = new TimeSpan(0, 10, 0) };
            m_tunnelManagerUtility = new TunnelManagerUtility(tmpc)
            {
                Logger = m_logger
            };
        }

        public void RemoveEveryonePermForSSHKey()
        {
            try
            {
                // Removes the Everyone full-control allow entry from the SSH key; failure is only
                // logged, so the install continues.
                FilesUtil.RemoveFileSecurity(Path.Combine(InstallDir, "OpenSSH\\bin\\id_rsa1"), new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow);
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, " Couldn't remove Everyone permission to ssh id_rsa1 key!", e);
            }
        }

        public void SetInstallDir()
        {
            // Normalises INSTALLDIR to end in CloudGateway\\VCGService\\: empty uses Program
            // Files; "D:\\Apps" becomes "D:\\Apps\\CloudGateway\\VCGService\\";
            // "D:\\Apps\\CloudGateway" gets only VCGService appended.
            string installDir = Properties.GetProperty("INSTALLDIR");
            if (string.IsNullOrEmpty(installDir))
            {
                Properties.SetProperty("INSTALLDIR", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"Galbemex\CloudGateway\VCGService"));
            }
            else if (!installDir.EndsWith("\\CloudGateway\\VCGService") && !installDir.EndsWith("\\CloudGateway\\VCGService\\"))
            {
                // EndsWith here is case-sensitive, so "D:\\cloudgateway" does not match and gets
                // CloudGateway\\VCGService appended.
                if (installDir.EndsWith("\\CloudGateway") || installDir.EndsWith("\\CloudGateway\\"))
                {
                    Properties.SetProperty("INSTALLDIR", Path.Combine(installDir, "VCGService"));
                }
                else
                {
                    Properties.SetProperty("INSTALLDIR", Path.Combine(installDir, "CloudGateway\\VCGService"));
                }
            }

            string installDirTrim = Properties.GetProperty("INSTALLDIR");

            // A trailing separator is added when missing, so InstallDir always ends in one.
            if (!installDirTrim.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
            {
                Properties.SetProperty("INSTALLDIR", installDirTrim + Path.DirectorySeparatorChar);
            }

            InstallDir = Properties.GetProperty("INSTALLDIR");
        }

        public void SetOPGDiagConfigSettings()
        {
            // Endpoints are filled from the config only when empty, keeping values already set by
            // SetConnectionSettingsAndInstallUris.
            if (string.IsNullOrEmpty(Properties.GetProperty("WRAPPER_ENDPOINT")))
            {
                SetServiceAddress("WRAPPER_ENDPOINT", "EjbcaWrapperPort", "WrapperEndpoint");
            }
            if (string.IsNullOrEmpty(Properties.GetProperty("TUNNEL_MANAGER_ENDPOINT")))
            {
                SetServiceAddress("TUNNEL_MANAGER_ENDPOINT", "TunnelManagerPort", "TunnelManagerEndpoint");
            }
            // A missing SSHAddresses or DownloadLinkOPG key throws here, since this method has no
            // catch.
            Properties.SetProperty("SSH_CLUSTER_ADDRESSES", m_config.AppSettings.Settings["SSHAddresses"].Value);
            Properties.SetProperty("DOWNLOAD_OPG_LINK", m_config.AppSettings.Settings["DownloadLinkOPG"].Value);
        }

        /// <summary>
        /// Set MSI properties for SSH.
        /// </summary>
        /// <param name="tunnelResp"></param>
        public void SetTMData(TunnelDetails tunnelResp)
        {
            // Publishes the tunnel data: REMOTEHOST is "<OPGID>@<ssh host>", and ODGHOST and
            // SSHPORT are read later for sshport.txt.
            GlobalDataStore.Instance.Log.Log(string.Format(" Port received: {0}", tunnelResp.SSHPort));
            GlobalDataStore.Instance.Log.Log(" ODG host received: " + tunnelResp.SSHHost);
            Properties.SetProperty("REMOTEPORT", tunnelResp.RemoteSSHPort.ToString());
            Properties.SetProperty("REMOTEHOST", m_opgCredentials.OPGCertKeyPair.OPGID + "@" + tunnelResp.SSHHost);
            Properties.SetProperty("ODGHOST", tunnelResp.SSHHost);
            Properties.SetProperty("SSHPORT", tunnelResp.SSHPort.ToString(CultureInfo.InvariantCulture));

            // Rewriting ssh_config needs the OpenSSH files from OpenSSHTunnel; access denial maps
            // to 125 and other errors to 121.
            try
            {
                ChangeSSHConfigFile(tunnelResp.SSHPort);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IPPException("125", "Galbemex Cloud Gateway can not be installed into the selected folder. Please correct the path and try again.", e.ToString());
            }
            catch (Exception e)
            {
                throw new IPPException("121", "Error writing ssh_config file.", e.ToString());
            }

            GlobalDataStore.Instance.Log.Log(string.Format(" Changed ssh_config file with port:{0}", tunnelResp.SSHPort));

            try
            {
                // The SSH server's public key goes to ssh_known_hosts, the file ssh_config points
                // to; errors map to 125 or 112.
                tunnelResp.SaveSSHServerPublicKey(Path.Combine(InstallDir, "OpenSSH\\bin\\ssh_known_hosts"));
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IPPException("125", "Galbemex Cloud Gateway can not be installed into the selected folder. Please correct the path and try again.", e.ToString());
            }
            catch (Exception e)
            {
                throw new IPPException("112", "Error writing ssh server key.", e.ToString());
            }

            GlobalDataStore.Instance.Log.Log(" Created known_hosts data");
        }

        public void ChangeSSHConfigFile(int port)
        {
            // The Port, IdentityFile and UserKnownHostsFile lines are rewritten, e.g. port 2201
            // gives "Port 2201"; the file paths are quoted so an InstallDir with spaces stays one
            // argument.
            FilesUtil.ReplaceLineInFile("Port", Path.Combine(InstallDir, "OpenSSH\\bin\\ssh_config"), string.Format("Port {0}", port));
            FilesUtil.ReplaceLineInFile("IdentityFile", Path.Combine(InstallDir, "OpenSSH\\bin\\ssh_config"), "IdentityFile \"" + Path.Combine(InstallDir, "OpenSSH\\bin\\id_rsa1") + "\"");
            FilesUtil.ReplaceLineInFile("UserKnownHostsFile", Path.Combine(InstallDir, "OpenSSH\\bin\\ssh_config"), "UserKnownHostsFile \"" + Path.Combine(InstallDir, "OpenSSH\\bin\\ssh_known_hosts") + "\"");
        }

        public void ActivateAndDeployActiveMQ()
        {
            try
            {
                GlobalDataStore.Instance.Log.Log("Activating and deploying ActiveMQ");
                // ACTIVEMQPORT is reset to 0 first, so if activation throws the property holds 0
                // rather than an earlier value.
                Properties.SetProperty("ACTIVEMQPORT", "0");

                ActiveMQUtilService amqUtil = new ActiveMQUtilService(m_logger);

                string preReqDir = Path.Combine(WixFolder, "PreRequisitesInstaller");

                int amqPort = amqUtil.ActivateActiveMQ(preReqDir, InstallDir);
                Properties.SetProperty("ACTIVEMQPORT", amqPort.ToString());
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "ActiveMQ activation and deployment error: ", e);
            }
            // Runs outside the try, even after a failed activation, so its state is always logged
            // and its own exceptions reach the caller.
            CheckActiveMQ();
        }

        public void DeployJRE()
        {
            try
            {
                GlobalDataStore.Instance.Log.Log("Copying JREZip");
                ActiveMQUtilService amqUtil = new ActiveMQUtilService(m_logger);
                string preReqDir = Path.Combine(WixFolder, "PreRequisitesInstaller");
                // CopyJREZip takes the install folder first, the reverse of the ActivateActiveMQ
                // argument order; errors are only logged.
                amqUtil.CopyJREZip(InstallDir, preReqDir);
            } catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "JREZip copying error:", e);
            }
        }

        public string CheckActiveMQ()
        {
            ActiveMQUtilService amqUtil = new ActiveMQUtilService(m_logger);
            // Each call builds a new service object; the state string is logged and returned
            // unchanged.
            string res = amqUtil.CheckActiveMQ();
            GlobalDataStore.Instance.Log.Log("ActiveMQ state: " + res);
            return res;
        }

        public void UninstallActiveMQ()
        {
            try
            {
                ActiveMQUtilService amqUtil = new ActiveMQUtilService(m_logger);
                GlobalDataStore.Instance.Log.Log("Uninstalling ActiveMQ");

                // The port property is cleared before uninstalling, so it reads 0 even if the
                // uninstall throws.
                Properties.SetProperty("ACTIVEMQPORT", "0");

                amqUtil.UninstallActiveMQ(InstallDir);
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "ActiveMQ uninstall error:", e);
            }
        }

        public void AddRootCertif()
        {
            // The proxy must exist before the version check and root download, which both use it;
            // progress step 2 follows.
            CreateWrapperProxy();

            CheckOpgVersion();

            GetRootCertificates();
            ReportProgressWorker.ReportProgress(2);
        }

        public void GetRootCertificates()
        {
            List<string> base64RootCert = m_certificateUtility.GetRootCertificates();
            foreach (string base64 in base64RootCert)
            {
                // Decoding happens outside the try, so a malformed entry aborts the loop and
                // propagates, while a failure adding one certificate is logged and the loop moves
                // on.
                X509Certificate2 cert = new X509Certificate2(StringByteArrayConverter.Base64StringToByteArray(base64));
                try
                {
                    m_certificateUtility.AddGalbemexRootCertificateInTrustedStore(cert);
                }
                catch (Exception e)
                {
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error at adding root certificate", e);
                }
            }
        }

        public void CheckOpgVersion()
        {
            GlobalDataStore.Instance.Log.Log(" Calling checkOpgVersion with 8.6");
            m_certificateUtility.CheckOpgVersion();
        }

        public void CreateWrapperProxy()
        {
            ProxyClientContext wcpc = new ProxyClientContext(new Uri(Properties.GetProperty("WRAPPER_ENDPOINT")))
            { SendTimeout = new TimeSpan(0, 10, 0) };
            // Global proxy data is taken from ConnectionSettings, which SetConnectionSettings
            // should already have filled, before the proxy is created.
            HttpProxyHelper.SetHttpProxyData(ConnectionSettings);
            m_certificateUtility = new CertificateUtility(wcpc)
            {
                Logger = m_logger
            };
        }

        public void SetConnectionSettingsAndInstallUris(bool writeProxyForIssues)
        {
            // Connection settings come first; both endpoints are then overwritten from the config,
            // unlike SetOPGDiagConfigSettings, which only fills empty ones.
            SetConnectionSettings(writeProxyForIssues);

            SetServiceAddress("WRAPPER_ENDPOINT", "EjbcaWrapperPort", "WrapperEndpoint");
            SetServiceAddress("TUNNEL_MANAGER_ENDPOINT", "TunnelManagerPort", "TunnelManagerEndpoint");
        }

        public void CheckConnectionInstallWrapperTM()
        {
            // Both URIs are parsed from Properties, so SetServiceAddress must have run; a
            // malformed value throws here.
            Uri wUri = new Uri(Properties.GetProperty("WRAPPER_ENDPOINT"));
            Uri tmUri = new Uri(Properties.GetProperty("TUNNEL_MANAGER_ENDPOINT"));

            CheckOldUrisConnection(wUri, tmUri);
        }

        public void CheckConnectionInstallVU()
        {
            // Each host is checked on port 443, failing with code 132 or 133.
            GlobalDataStore.Instance.CheckConnection("update-server.example", 443, "132",
                                                                      "Could not connect to Galbemex Update.", ConnectionSettings);
            GlobalDataStore.Instance.CheckConnection("static-server.example", 443, "133",
                                                                      "Could not connect to Galbemex Update Static.", ConnectionSettings);
        }

        private void CheckOldUrisConnection(Uri wrapperUri, Uri tmUri)
        {
            CheckTMConnectionSetUri(wrapperUri, "116",
                                                    "Could not connect to Certificate Manager.",
                                                    wrapperUri.Scheme == "https" ? 443 : 38080);
            CheckTMConnectionSetUri(tmUri, "117",
                                                    "Could not connect to Tunnel Manager.",
                                                    tmUri.Scheme == "https" ? 443 : 38080);
        }

        public void CheckTMConnectionSetUri(Uri serviceUri, string excode, string exmsg, int defPort)
        {
            // The full service check runs first; only an IPPException falls back to a plain
            // host-and-port check, whose own failure reaches the caller with the same code and
            // message.
            try
            {
                GlobalDataStore.Instance.CheckConnectionInstall(serviceUri, excode, exmsg, ConnectionSettings);
            }
            catch (IPPException)
            {
                GlobalDataStore.Instance.CheckConnection(serviceUri.Host, defPort, excode, exmsg, ConnectionSettings);
            }
        }

        /// <summary>
        /// Check Proxy from props and save them in the ConnectionSettings prop
        /// </summary>
        public void SetConnectionSettings(bool writeProxyForIssues)
        {
            // The helper reads the proxy values from this object's Properties, so it is pointed at
            // them before ReadProxyValues.
            HttpProxyHelper.Properties = Properties;
            ConnectionSettings = HttpProxyHelper.ReadProxyValues(writeProxyForIssues);
        }

        /// <summary>
        /// Set prop with the service endpoint read from the installer config
        /// </summary>
        /// <param name="propToSet"></param>
        /// <param name="servUriName"></param>
        /// <param name="servUriSetting"></param>
        public void SetServiceAddress(string propToSet, string servUriName, string servUriSetting)
        {
            // The config is reloaded as XML on each call, independent of m_config, so this works
            // before GetInstallerConfig.
            XmlDocument xd = ConfigUtil.LoadConfigDocumentAsXML(OPGInstallerConfig);
            string tmEndpoint = GlobalDataStore.Instance.ExtractEndpoint(xd, servUriName, servUriSetting);
            Properties.SetProperty(propToSet, tmEndpoint);
        }

        public void EndSessionWrapper()
        {
            // Closing the session goes through MakeWebCall so WCF errors get install codes; the
            // lambda returns 0 only to fit Func<T>.
            MakeWebCall(() =>
            {
                m_certificateUtility.CloseSession();
                return 0;
            });
            GlobalDataStore.Instance.Log.Log(" End Session");
            ReportProgressWorker.ReportProgress(4);
        }
        /// <summary>
        /// Call after CheckOpgVersion and AddRootCert
        /// </summary>
        private void GetCertificateWrapper()
        {
            // Convert.ToInt64 returns 0 for a null CustomerId, while an empty or non-numeric one
            // throws and becomes code 122.
            long custID = 0;
            try
            {
                GlobalDataStore.Instance.Log.Log(" customerId: " + CustomerId);
                custID = Convert.ToInt64(CustomerId);
            }
            catch (Exception)
            {
                throw new IPPException("122", "CUSTOMERID has an invalid value.");
            }
            ReportProgressWorker.ReportProgress(2);
            try
            {
                m_opgCredentials = m_certificateUtility.GetCertificate(custID, GivenOPGID, GivenCertPath, GivenCertPass);
            }
            catch (IPPException e)
            {
                // Error code 4002 gets one retry through RecreateGetCertificateSession; other
                // IPPExceptions are rethrown as they are.
                if (e.GetInitialCode().Equals("4002"))
                {
                    m_opgCredentials = RecreateGetCertificateSession(custID);
                }
                else
                {
                    throw;
                }
            }
            // Only after credentials exist are the logger attached and OPGID published; progress
            // step 3 follows.
            m_opgCredentials.Logger = GlobalDataStore.Instance.Log;
            GlobalDataStore.Instance.Log.Log(" Got certificate");
            Properties.SetProperty("OPGID", m_opgCredentials.OPGCertKeyPair.OPGID);
            ReportProgressWorker.ReportProgress(3);
        }

        /// <summary>
        /// Unlike the parameterless overload, this one reports no step 2 and requests the
        /// certificate for the given key pair.
        /// </summary>
        private void GetCertificateWrapper(Galbemex.Services.OPGateway.Utils.OpgKeys keys)
        {
            long custID = 0;
            try
            {
                GlobalDataStore.Instance.Log.Log(" customerId: " + CustomerId);
                custID = Convert.ToInt64(CustomerId);
            }
            catch (Exception)
            {
                throw new IPPException("122", "CUSTOMERID has an invalid value.");
            }
            try
            {
                m_opgCredentials = m_certificateUtility.GetCertificate(custID, keys);
            }
            catch (IPPException e)
            {
                if (e.GetInitialCode().Equals("4002"))
                {
                    // The retry keeps the instance's own keys and OPGID.
                    m_opgCredentials = MakeWebCall(() => m_certificateUtility.GetCertificate(custID, keys));
                }
                else
                {
                    throw;
                }
            }
            m_opgCredentials.Logger = GlobalDataStore.Instance.Log;
            GlobalDataStore.Instance.Log.Log(" Got certificate");
            Properties.SetProperty("OPGID", m_opgCredentials.OPGCertKeyPair.OPGID);
            ReportProgressWorker.ReportProgress(3);
        }

        public void GetServerCertificateWrapper()
        {
            // With no credentials from this run, the credentials of the existing instance in
            // InstallDir are loaded; that helper returns null on failure.
            if (m_opgCredentials == null)
            {
                OPGInstance vcg = new OPGInstance(InstallDir);
                m_opgCredentials = WriteOPGInstanceCertificate(vcg);
            }

            // VCGNOCRED is 1 when no credentials could be found; then there is no host name or
            // server certificate to get.
            Properties.SetProperty("VCGNOCRED", m_opgCredentials != null ? "0" : "1");
            if (m_opgCredentials == null)
            {
                // The null-conditional call covers runs where no certificate proxy was built.
                m_certificateUtility?.CloseChannel();
                return;
            }

            Properties.SetProperty("HOSTNAME", m_opgCredentials.OPGCertKeyPair.OPGHostName);
            GlobalDataStore.Instance.Log.Log(" Got host name: " + m_opgCredentials.OPGCertKeyPair.OPGHostName);
            try
            {
                // The server certificate is first looked up in the LocalMachine My store.
                m_opgCredentials.GetServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, true);

                // If binding fails, the stored certificate is deleted, looked up again and bound
                // once more; the second result is not checked, and any exception is only logged.
                if (!TryBindCertificate())
                {
                    ServerCertificateManager.DeleteServerPfxCertificateInStore(StoreName.My, StoreLocation.LocalMachine, m_opgCredentials.ServerPfxCertificate);
                    m_opgCredentials.GetServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, true);
                    TryBindCertificate();
                }
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Get VCG server certificate error:", e);
            }

            // The channel is closed on this path and on the early return above.
            m_certificateUtility?.CloseChannel();
        }

        private bool TryBindCertificate()
        {
            // A new server certificate is requested and stored only when the store lookup left
            // none; otherwise the existing one is reused.
            if (m_opgCredentials.ServerPfxCertificate == null)
            {
                m_opgCredentials.ServerPfxCertificate = m_certificateUtility.GetServerCertificate(m_opgCredentials, GivenServerCertPath, GivenServerCertPass);
                GlobalDataStore.Instance.Log.Log(string.Format(" server cert has private key {0}", m_opgCredentials.ServerPfxCertificate.HasPrivateKey));
                GlobalDataStore.Instance.Log.Log(" Got VCG server certificate");
                m_opgCredentials.AddServerPfxCertificateInStore(StoreName.My, StoreLocation.LocalMachine);
                GlobalDataStore.Instance.Log.Log(" Added server certificate to windows store");
            }

            FindPrivateKey privateKey = new FindPrivateKey
            {
                Logger = GlobalDataStore.Instance.Log
            };
            // Private key permissions are set before binding, by thumbprint of whichever
            // certificate is now held.
            privateKey.SetOPGServerPrvKeyPermissions(m_opgCredentials.ServerPfxCertificate.Thumbprint);

            // OPGHTTPSPORT must already be set by SetFreeHttpsPort; an empty value makes
            // Convert.ToInt32 throw, which the caller logs.
            bool res = m_opgCredentials.BindServerCertWithHTTPSPort(Convert.ToInt32(Properties.GetProperty("OPGHTTPSPORT")));
            GlobalDataStore.Instance.Log.Log(string.Format(" Binded server cert: {0}", res));
            return res;
        }

        /// <summary>
        /// Entry point
        /// </summary>
        public void GetCertificate()
        {
            // The folder and its permissions come first so later file writes succeed; then the
            // certificate, session close and progress step 5.
            CreateInstallDirWithPermissions();
            GetCertificateWrapper();
            EndSessionWrapper();
            ReportProgressWorker.ReportProgress(5);
        }

        public void GetCertificate(Galbemex.Services.OPGateway.Utils.OpgKeys keys)
        {
            // This path neither creates the install folder nor reports progress.
            GetCertificateWrapper(keys);
            EndSessionWrapper();
        }

        /// <summary>
        /// Entry point
        /// </summary>
        public void NoCredentialsSetup()
        {
            // Runs the key-pair install, then the service logon rights and the diagnosis settings,
            // which need m_config.
            NoCredVCGOnly();
            GlobalDataStore.Instance.AddLSAServiceLogonRight(WellKnownSidType.NetworkServiceSid);
            GlobalDataStore.Instance.AddLSAServiceLogonRight(WellKnownSidType.LocalSystemSid);
            SetOPGDiagConfigSettings();
        }

        public void NoCredVCGOnly()
        {
            // The chain runs in full: config, connection settings, endpoint and update-server
            // checks, root certificates, then the folder.
            GetInstallerConfig();
            SetConnectionSettingsAndInstallUris(true);
            CheckConnectionInstallWrapperTM();
            CheckConnectionInstallVU();

            AddRootCertif();

            CreateInstallDirWithPermissions();

            // The key pair comes from the given OPGID and certificate file and password instead of
            // a customer account, and its OPGID is published.
            OpgKeys opgKeys = m_certificateUtility.GetOPGCertKeyPair(GivenOPGID, GivenCertPath, GivenCertPass);
            Properties.SetProperty("OPGID", opgKeys.OPGID);
            OpenSSHTunnel();
            WriteSSHPrivateKey(opgKeys);

            // An empty instance name gives the same "opgid-" file as the null passed in
            // GetCertificateCreateTunnel.
            SaveOPGID(string.Empty, opgKeys.OPGID);

            SetFreeOPGPort();
            SetFreeHttpsPort();
            // The proxy password is encrypted with the key pair's public key; this path makes no
            // tunnel manager request.
            SetEncryptedProxyPass(opgKeys.OPGDotNetKeyPair.PublicKey);
            CopyOPGInstallerConfig();
            SetOtherProp();
        }

        /// <summary>
        /// Entry point
        /// </summary>
        public void GetCustomersWrapper()
        {
            // Step 3 is reported before the request and step 4 after a first-try success; the 4002
            // retry reports no step 4.
            ReportProgressWorker.ReportProgress(3);

            try
            {
                // The request carries the user's email, password and license key and is stored on
                // the proxy for later calls.
                CertificateRequest certReq = new CertificateRequest(UserEmail, UserPassword)
                {
                    LicenseKey = LicenseKey
                };

                m_certificateUtility.CertificateReq = certReq;
                m_customers = m_certificateUtility.GetCustomersList();
                ReportProgressWorker.ReportProgress(4);
            }
            catch (IPPException e)
            {
                // Code 4002 triggers one more attempt through RecreateGetCustomersSession; other
                // IPPExceptions propagate.
                if (e.GetInitialCode().Equals("4002"))
                {
                    RecreateGetCustomersSession();
                }
                else
                {
                    throw;
                }
            }
        }

        public void OpenSSHTunnel()
        {
            try
            {
                // Leftover SSH processes are stopped before the OpenSSH files are copied from
                // PreRequisitesInstaller into InstallDir; access denial maps to 125, other errors
                // to 111.
                SshTunnel.Logger = m_logger;
                SshTunnel.KillSshLeftoverForAllProviders(InstallDir);
                SshTunnel.ForOpenSSHTunnel(Path.Combine(WixFolder, "PreRequisitesInstaller\\"), InstallDir);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IPPException("125", "Galbemex Cloud Gateway can not be installed into the selected folder. Please correct the path and try again.", e.ToString());
            }
            catch (Exception e)
            {
                throw new IPPException("111", "Error copying/creating files for OpenSSH connection.", e.ToString());
            }

            GlobalDataStore.Instance.Log.Log(" Created and copied ssh files");
        }

        public void SaveOPGID(string instanceName = null)
        {
            // Requires m_opgCredentials; a null instance name keeps the file name "opgid-".
            SaveOPGID(instanceName, m_opgCredentials.OPGCertKeyPair.OPGID);
        }

        public void SaveOPGID(string instanceName, string opgid)
        {
            // The file name is "opgid-" plus the instance name, e.g. instance "B2" gives opgid-B2,
            // and it holds just the OPGID.
            FilesUtil.WriteStreamFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Galbemex\\Galbemex Installer\\opgid-" + instanceName,
                opgid);
        }

        /// <summary>
        /// Write the SSH private key id_rsa1
        /// </summary>
        public void WriteSSHPrivateKey()
        {
            // Requires m_opgCredentials from GetCertificate.
            WriteSSHPrivateKey(m_opgCredentials.OPGCertKeyPair);
        }

        public void WriteSSHPrivateKey(Galbemex.Services.OPGateway.Utils.OpgKeys keys)
        {
            try
            {
                // The key is written as OpenSSH\\bin\\id_rsa1, the IdentityFile set in ssh_config;
                // errors map to 125 or 111.
                keys.SaveSSHPrivateKey(Path.Combine(InstallDir, "OpenSSH\\bin\\id_rsa1"));
                GlobalDataStore.Instance.Log.Log(" Wrote id_rsa1");
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IPPException("125", "Galbemex Cloud Gateway can not be installed into the selected folder. Please correct the path and try again.", e.ToString());
            }
            catch (Exception e)
            {
                throw new IPPException("111", "Error copying/creating files for OpenSSH connection.", e.ToString());
            }
        }

        public void AddOPGCertWinStore(string instanceName = null)
        {
            // A LocalMachine certificate whose subject matches the OPGID is deleted first, so an
            // earlier install's certificate is replaced.
            if (CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgCredentials.OPGCertKeyPair.OPGID, false))
            {
                CertificatesClass.DeleteCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName,
                    m_opgCredentials.OPGCertKeyPair.OPGID);
            }

            AddPfxToWinStore(m_opgCredentials, instanceName);
            // CanRemoveCertificate is set only after a successful add, enabling certificate
            // cleanup on error.
            Properties.SetProperty("CanRemoveCertificate", "1");
        }

        public void AddPfxToWinStore(OpgCredentials credentials, string instanceName)
        {
            try
            {
                // After adding the pfx, client private key permissions are set for the instance;
                // any failure becomes code 111.
                credentials.AddPfxCertificateInStore(StoreName.My, StoreLocation.LocalMachine);
                FindPrivateKey privateKey = new FindPrivateKey
                {
                    Logger = GlobalDataStore.Instance.Log
                };
                privateKey.SetOPGClientPrvKeyPermissions(credentials.OPGCertKeyPair.OPGID, instanceName);
            }
            catch (Exception e)
            {
                throw new IPPException("111", "Error copying/creating files for OpenSSH connection.", e.ToString());
            }
            GlobalDataStore.Instance.Log.Log(" Added client certificate to windows store");
        }

        private OpgCredentials RecreateGetCertificateSession(long custID)
        {
            // One more certificate request under MakeWebCall, so WCF errors map to codes; a second
            // 4002 is not retried.
            return MakeWebCall(() =>
            {
                return m_certificateUtility.GetCertificate(custID, GivenOPGID, GivenCertPath, GivenCertPass);
            });
        }


        private void RecreateGetCustomersSession()
        {
            // The customer list is fetched once more under MakeWebCall; the 0 return only fits
            // Func<T>.
            MakeWebCall(() =>
            {
                GlobalDataStore.Instance.Log.Log(" Called StartSession");
                m_customers = m_certificateUtility.GetCustomersList();
                GlobalDataStore.Instance.Log.Log(" Got customers list");
                return 0;
            });
        }

        public void SetOtherProp()
        {
            // Needs OPGPORT for the gateway address and InstallDir for the diagnosis folder; the
            // rest are fixed values.
            SetOPGAddress();

            SetOPGDiagnosisPath();

            Properties.SetProperty("LOGGEDONSERVICEACCOUNT", "LocalSystem");
            Properties.SetProperty("NO_MRQUEUE_LISTENERS", 4.ToString(CultureInfo.InvariantCulture));
            Properties.SetProperty("OPG_DEBUG_LEVEL", "Info");
            Properties.SetProperty("OPG_LOG_VERSION", "8.6");
            Properties.SetProperty("SSH_EXTRA_COMMAND", " -N ");
            Properties.SetProperty("SSH_EXE_FILE", "sshnet");

            GlobalDataStore.Instance.Log.Log(" Set MSI properties");
        }

        public void ChangeAmqWebPassword()
        {
            try
            {
                // Does nothing unless the ActiveMQ service is installed.
                ActiveMQUtilService amqUtil = new ActiveMQUtilService(GlobalDataStore.Instance.Log);
                if (!amqUtil.IsActiveMQServiceInstalled())
                {
                    return;
                }
                string confFile = Path.Combine(Path.GetFullPath(Path.Combine(InstallDir, "activemq_5.10.0")), @"conf\jetty-realm.properties");
                // New web console credentials are set from OPGID, then the service is stopped and
                // restarted after a 5-second pause; every error is only logged.
                amqUtil.SetNewCredentials(confFile, null, Properties.GetProperty("OPGID"));
                amqUtil.StopActiveMQService();
                Thread.Sleep(new TimeSpan(0, 0, 5));
                amqUtil.StartActiveMQService();
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "ChangeAmqWebPassword ", e);
            }
        }

        public void SetOPGDiagnosisPath()
        {
            // The diagnosis folder is a sibling of InstallDir, e.g.
            // "C:\\X\\CloudGateway\\VCGService\\" gives "C:\\X\\CloudGateway\\VCGDiagnosisApp".
            string path = Path.GetFullPath(Path.Combine(InstallDir, @"..\VCGDiagnosisApp"));
            // This case-sensitive check switches to OPGDiagnosisApp for installs under an
            // OPGatewayService folder.
            if (InstallDir.Contains("OPGatewayService"))
            {
                path = Path.GetFullPath(Path.Combine(InstallDir, @"..\OPGDiagnosisApp"));
            }
            Properties.SetProperty("OPGDIAGNOSISAPPDIR", path);
            GlobalDataStore.Instance.Log.Log(" Got TraceAppPath: " + path);
        }

        /// <summary>
        /// Sets CustomerId from the customers list and checks the provided CustomerId against it
        /// </summary>
        /// <param name="customerid"></param>
        public void SetCustomerId(string customerid)
        {
            // An empty or missing list throws code 106; one customer overrides CustomerId, several
            // require a matching id.
            if (m_customers != null && m_customers.Length != 0)
            {
                if (m_customers.Length == 1)
                {
                    // With one customer its id is used; a non-empty argument must equal it, e.g.
                    // list [17] with "" gives "17" and with "42" throws 122.
                    CustomerId = m_customers[0].Id.ToString(CultureInfo.InvariantCulture);

                    GlobalDataStore.Instance.Log.Log(" Got 1 customer: " + CustomerId);
                    if (!string.IsNullOrEmpty(customerid) && customerid != CustomerId)
                    {
                        throw new IPPException("122", "CUSTOMERID has an invalid value.");
                    }
                    GlobalDataStore.Instance.Log.Log(" One customer found properties set");
                    return;
                }
                if (m_customers.Length > 1)
                {
                    GlobalDataStore.Instance.Log.Log(string.Format(" Got {0} customers", m_customers.Length));
                    GlobalDataStore.Instance.Log.Log(" Multiple customers found");
                    // With several customers the argument must be non-empty (else 123) and in the
                    // list (else 122); e.g. [17, 42] with "42" sets "42".
                    CheckIfCustInList(customerid);
                    CustomerId = customerid;
                    return;
                }
            }
            else
            {
                throw new IPPException("106", "No customers.");
            }
        }

        private void CheckIfCustInList(string customerid)
        {
            if (string.IsNullOrEmpty(customerid))
            {
                throw new IPPException("123", "CUSTOMERID is null or empty.");
            }
            List<ODPCustomer> custlist = new List<ODPCustomer>(m_customers);
            // Ids are compared as invariant strings, so "042" does not match customer 42.
            if (custlist.Exists((customer) => (customer.Id.ToString(CultureInfo.InvariantCulture) == customerid)))
            {
                return;
            }
            throw new IPPException("122", "CUSTOMERID has an invalid value.");
        }

        public void DeleteTunnelIfError()
        {
            // The tunnel and both certificates are removed first, then leftover files; file errors
            // are only logged.
            RemoveTunnelAndCertificatesIfError(true);
            try
            {
                GlobalDataStore.Instance.UninstallDataProp.DeleteOPGRemainingFiles(InstallDir);
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "DeleteOPGRemainingFiles ", e);
            }
        }

        public void RemoveTunnelAndCertificatesIfError(bool removeServerCert)
        {
            // The flags set by GetTMData and AddOPGCertWinStore gate which cleanup runs; tunnel
            // removal errors, including a missing tunnel utility, are only logged.
            if (Properties.GetProperty("CanRemoveTunnel") == "1")
            {
                try
                {
                    m_tunnelManagerUtility.RemoveOPGTunnelData(false);
                    GlobalDataStore.Instance.Log.Log(" Removed Tunnel data");
                }
                catch (Exception e)
                {
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, "RemoveTMData ", e);
                }
            }

            if (Properties.GetProperty("CanRemoveCertificate") != "1")
            {
                return;
            }

            // A missing port becomes 0; a non-numeric one throws here, outside any try.
            string opgPort = Properties.GetProperty("OPGHTTPSPORT");
            UninstallOpgInstance instance = new UninstallOpgInstance(InstallDir, m_opgCredentials,
                string.IsNullOrEmpty(opgPort) ? 0 : Convert.ToInt32(opgPort), false, false);

            try
            {
                instance.DeleteOPGCertificate();
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "DeleteOPGCertificate ", e);
            }

            // With false the server certificate is kept and only the client certificate is
            // removed.
            if (!removeServerCert)
            {
                return;
            }
            try
            {
                instance.DeleteOPGServerCertificate();
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "DeleteOPGServerCertificate ", e);
            }
        }

        /// <summary>
        /// Method that handles the exceptions of the calls to the web services
        /// </summary>
        /// <typeparam name="T">An object of T type</typeparam>
        /// <param name="func">Method to call</param>
        /// <returns></returns>
        private T MakeWebCall<T>(Func<T> func)
        {
            // FaultException derives from CommunicationException, so its rethrow must come first;
            // security negotiation, timeout and other communication errors map to 104, 118 and
            // 116, and any other exception passes through.
            try
            {
                return func();
            }
            catch (FaultException)
            {
                throw;
            }
            catch (System.ServiceModel.Security.SecurityNegotiationException)
            {
                throw new IPPException("104", "Could not establish trust relationship with the server.");
            }
            catch (TimeoutException)
            {
                throw new IPPException("118", "Connection to Certificate Manager timed out. Increase SendTimeout to Certificate Manager binding.");
            }
            catch (CommunicationException)
            {
                throw new IPPException("116", "Could not connect to Certificate Manager.");
            }
        }

        /// <summary>
        /// Read the previous OPGPort of the instance and set a free VCG port.
        /// </summary>
        /// <returns></returns>
        public string GetFreeOPGPort(OPGInstance opgInstance)
        {
            try
            {
                // For the main instance the earlier port is copied into OPGPORT; a failure is
                // logged and a port is still chosen.
                GetOldPropertyFromConfig("OPGPORT", opgInstance, "OPGPort");
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(string.Format(" Get VCG HTTP port exception: {0}", e));
            }

            return SetFreeOPGPort();
        }

        /// <summary>
        /// Get an unused port from the OPGPort property or a default one. Set the port to OPGPort.
        /// </summary>
        /// <returns></returns>
        public string SetFreeOPGPort()
        {
            // 55555 is used when OPGPORT is empty or not numeric; the result of
            // ServiceUtil.GetFreePort for that start value is stored back.
            int port = 55555;
            string OpgPort = Properties.GetProperty("OPGPORT");

            if (!string.IsNullOrEmpty(OpgPort))
            {
                try
                {
                    port = Convert.ToInt32(OpgPort);
                }
                catch (Exception)
                {
                    GlobalDataStore.Instance.Log.Log(" Can not get valid OPGPort ");
                }
            }
            OpgPort = ServiceUtil.GetFreePort(port).ToString(CultureInfo.InvariantCulture);
            Properties.SetProperty("OPGPORT", OpgPort);

            GlobalDataStore.Instance.Log.Log("Set free VCG port: " + OpgPort);
            return OpgPort;
        }

        public string GetFreeOPGHttpsPort(OPGInstance opgInstance)
        {
            try
            {
                // For the main instance the earlier HTTPS port is copied into OPGHTTPSPORT;
                // failures are logged and a port is still chosen.
                GetOldPropertyFromConfig("OPGHTTPSPORT", opgInstance, "OPGHttpsPort");
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(string.Format(" Get VCG HTTPS port exception: {0}", e));
            }

            return SetFreeHttpsPort();
        }

        /// <summary>
        /// Get an unused port from the OPGHTTPSPORT property or a default one. Set the port to OPGHTTPSPORT.
        /// </summary>
        /// <returns></returns>
        public string SetFreeHttpsPort()
        {
            // OPGPORT must be numeric, so SetFreeOPGPort runs first; the default start is OPGPORT
            // + 1, e.g. 55555 gives 55556.
            int port = Convert.ToInt32(Properties.GetProperty("OPGPORT"));
            int defPort = port + 1;

            string OpgPort = Properties.GetProperty("OPGHTTPSPORT");

            if (!string.IsNullOrEmpty(OpgPort))
            {
                try
                {
                    int opgPortInt = ServiceUtil.GetFreePort(Convert.ToInt32(OpgPort));
                    // A given HTTPS port is kept only if its free-port result differs from the
                    // HTTP port; e.g. OPGHTTPSPORT "55555" with OPGPORT 55555 falls back to 55556.
                    if (opgPortInt != port)
                    {
                        defPort = opgPortInt;
                    }
                }
                catch (Exception)
                {
                    GlobalDataStore.Instance.Log.Log(" Can not get valid OPGHttpsPort ");
                }
            }

            // The chosen start value goes through GetFreePort once more before being stored.
            OpgPort = ServiceUtil.GetFreePort(defPort).ToString(CultureInfo.InvariantCulture);
            Properties.SetProperty("OPGHTTPSPORT", OpgPort);

            GlobalDataStore.Instance.Log.Log("Set free VCG HTTPS port: " + OpgPort);
            return OpgPort;
        }

        public void SetOPGAddress()
        {
            Uri url = new Uri(string.Format("http://{0}:{1}/OPGatewayService{2}/OPGatewayService", "localhost", Properties.GetProperty("OPGPORT"), null));
            Properties.SetProperty("GATEWAYADDRESS", url.ToString());
            GlobalDataStore.Instance.Log.Log(" Got GatewayAddress: " + Properties.GetProperty("GATEWAYADDRESS"));
        }

        /// <summary>
        /// Read AMQ port from activemq config file and set the prop or deploy AMQ if not already present in path
        /// </summary>
        /// <param name="amqUtil"></param>
        public void SetAmqPortIfEmpty(ActiveMQUtilService amqUtil)
        {
            // An installed service gives its port from activemq.xml under INSTALLDIR; otherwise
            // ActiveMQ is activated when ACTIVEMQPORT is not "0" or empty, and a missing (null)
            // value passes both checks too.
            if (amqUtil.IsActiveMQServiceInstalled())
            {
                string amqConfPath = Path.Combine(Path.Combine(Properties.GetProperty("INSTALLDIR"), "activemq_5.10.0"), @"conf\activemq.xml");
                int amqPortInt = amqUtil.GetActiveMQPort(amqConfPath);
                Properties.SetProperty("ACTIVEMQPORT", amqPortInt.ToString(CultureInfo.InvariantCulture));
                GlobalDataStore.Instance.Log.Log(LogLevel.Info, string.Format("Got AMQ port {0} from {1}", amqPortInt, amqConfPath));
            }
            else if (Properties.GetProperty("ACTIVEMQPORT") != "0" && Properties.GetProperty("ACTIVEMQPORT") != "")
            {
                int port = amqUtil.ActivateActiveMQ(Path.Combine(WixFolder, "PreRequisitesInstaller"), InstallDir);
                GlobalDataStore.Instance.Log.Log(LogLevel.Info, "Activated AMQ in " + InstallDir);
                GlobalDataStore.Instance.Log.Log(LogLevel.Info, "ActiveMQ state is " + amqUtil.CheckActiveMQ());
                Properties.SetProperty("ACTIVEMQPORT", port.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // Neither installed nor requested, so the port is published as 0.
                Properties.SetProperty("ACTIVEMQPORT", "0");
            }
        }

        public void TryCheckOPGVersion()
        {
            BuildCertificateUtility();
        }

        public void BuildCertificateUtility()
        {
            // The progress worker is replaced, then the config, settings and certificate manager
            // check run before AddRootCertif, which includes the version check.
            ReportProgressWorker = new ReportProgressInstall();
            GetInstallerConfig();
            SetConnectionSettingsAndInstallUris(true);
            Uri wUri = new Uri(Properties.GetProperty("WRAPPER_ENDPOINT"));
            CheckTMConnectionSetUri(wUri, "116", "Could not connect to Certificate Manager.", wUri.Scheme == "https" ? 443 : 38080);
            AddRootCertif();
        }

        public OpgCredentials WriteOPGInstanceCertificate(OPGInstance opgInstance)
        {
            try
            {
                // A pfx file in the instance folder builds credentials from it; without one,
                // cert_bytes is used if the store lacks the OPGID certificate, otherwise only key
                // permissions are set.
                string opgCert = Path.Combine(opgInstance.InstanceDir, "OPGCert.pfx");
                string opgid = opgInstance.GetOPGConfigSettingValue("OPGID");
                OpgCredentials credentials = null;
                string sshIdRsa = Path.Combine(opgInstance.InstanceDir, "OpenSSH\\bin\\id_rsa1");
                if (!File.Exists(opgCert))
                {
                    if (!CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, opgid, false))
                    {
                        credentials = new OpgCredentials(opgid, new X509Certificate2(FilesUtil.ReadBinaryFile(Path.Combine(opgInstance.InstanceDir, "cert_bytes"))), sshIdRsa);
                    }
                    else
                    {
                        FindPrivateKey privateKey = new FindPrivateKey
                        {
                            Logger = GlobalDataStore.Instance.Log
                        };
                        privateKey.SetOPGClientPrvKeyPermissions(opgid, opgInstance.InstName);
                    }
                }
                else
                {
                    credentials = new OpgCredentials(opgid, opgCert, sshIdRsa);
                }
                // Credentials loaded from files get their OPGID file and store entry written
                // before everything is reloaded from the store.
                if (credentials != null)
                {
                    SaveOPGID(opgInstance.InstName, opgid);
                    AddPfxToWinStore(credentials, opgInstance.InstName);
                }

                try
                {
                    // The returned credentials are always read back from the LocalMachine store;
                    // any failure here or above is logged and null is returned.
                    return new OpgCredentials(opgid, sshIdRsa, StoreName.My, StoreLocation.LocalMachine);
                }
                catch (Exception e)
                {
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not get VCG credentials from Windows store for " + opgInstance.InstanceDir, e);
                }
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not add VCG pfx certificate to windows store for " + opgInstance.InstName, e);
            }
            return null;
        }

        public void GetOldPropertyFromConfig(string installerPropName, OPGInstance opgInstance, string propName)
        {
            string value = string.Empty;
            try
            {
                value = opgInstance.GetOPGConfigSettingValue(propName);
                GlobalDataStore.Instance.Log.Log(" VCG " + opgInstance.InstName + " previous property " + propName + ": " + value);
                // An empty value throws 123, which the general catch logs and rethrows; access
                // denial becomes 125 without logging here.
                if (string.IsNullOrEmpty(value))
                {
                    throw new IPPException("123", propName + " is null or empty.");
                }
                // Only the main instance, with an empty instance name, copies the value into the
                // installer property; named instances leave it unchanged.
                if (string.IsNullOrEmpty(opgInstance.InstName))
                {
                    Properties.SetProperty(installerPropName, value);
                    GlobalDataStore.Instance.Log.Log("Set main VCG previous property " + propName + ": " + value);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IPPException("125", "Galbemex Cloud Gateway can not be installed into the selected folder. Please correct the path and try again.", e.ToString());
            }
            catch (Exception e)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error getting old value for property " + propName + " of VCG " + opgInstance.InstanceDir, e);
                throw;
            }
        }
    }
}
