/*
 * Drives uninstall and reinstall cleanup of gateway installations. It builds a list of
 * UninstallOpgInstance entries from the install folder and its OPGInstance_ subfolders, then runs
 * tunnel, queue, certificate, service and file removal over each entry. Inputs and status flags
 * pass through the shared Properties object, which must be set before use, and most failures are
 * logged or recorded as UNINSTALLERROR rather than thrown. For a reinstall,
 * TryRemoveOldDataUninstall first calls RemoveTunnelIfFreshInstall, which creates the tunnel
 * manager proxy and the instance list. For an uninstall, the instance list must already exist
 * before TryStopRemoveOPGInstancesForUninstall stops services and deletes files.
 */
using InstallerInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Galbemex.Services.CloudLink.Library.Installer;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;

namespace InstallerShared
{
    public class UninstallData
    {
        /// <summary>
        /// Null until GetUninstallOPGInstanceList fills it, and its first entry is always the
        /// install folder itself.
        /// </summary>
        public List<UninstallOpgInstance> UninstallOPGInstancesList { get; set; }
        /// <summary>
        /// Taken from GlobalDataStore at construction and handed to the service helpers this class
        /// creates.
        /// </summary>
        private readonly ILibLogger m_libLogger;
        /// <summary>
        /// Assigned only when CreateTMProxy succeeds. If creation fails it keeps its earlier value,
        /// which is null on a new object.
        /// </summary>
        public TunnelManagerUtility TunnelManagerProxy { get; set; }

        /// <summary>
        /// Shared property bag for inputs and status flags. No member checks it for null, so it
        /// must be assigned before any method that reads or writes it.
        /// </summary>
        public IProperties Properties { get; set; }

        public UninstallData()
        {
            m_libLogger = GlobalDataStore.Instance.Log;
        }

        /// <summary>
        /// Missing files are skipped silently, and delete failures are logged instead of thrown, so
        /// batch deletes through DeleteFiles carry on past a bad file.
        /// </summary>
        public void DeleteFileIfExist(string file)
        {
            if (!File.Exists(file)) return;
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Could not delete {0}", file), ex);
            }

        }
        /// <summary>
        /// Removes the folder only when it holds no files and no subfolders. The delete is not
        /// recursive and no error is caught, so an I/O failure reaches the caller.
        /// </summary>
        public void DeleteFolderIfEmpty(string folderpath)
        {
            if (!Directory.Exists(folderpath)) return;
            if (Directory.GetFiles(folderpath).Length == 0 && Directory.GetDirectories(folderpath).Length == 0)
            {
                Directory.Delete(folderpath);
            }

        }

        /// <summary>
        /// Deletes OpenSSL 32 or 64
        /// </summary>
        /// <param name="openSSLFolder"></param>
        public void DeleteOpenSSLFolder(string openSSLFolder)
        {
            // delete openssl base
            var binfolder = Path.GetFullPath(Path.Combine(openSSLFolder, "bin"));
            // Each part of the tree is cleared bottom-up: listed files go first, then the folder
            // only if that left it empty. Any file not on a list therefore keeps its folder and
            // every parent in place.
            if (Directory.Exists(binfolder))
            {
                var files = new List<string>
                {
                    "libeay32.dll",
                    "openssl.exe",
                    "ssleay32.dll"
                };
                DeleteFiles(binfolder, files);
                DeleteFolderIfEmpty(binfolder);
            }
            // include\openssl is cleared before include is checked, so the parent can already be
            // empty when the next step looks at it.
            var includeFolder = Path.GetFullPath(Path.Combine(openSSLFolder, @"include\openssl"));
            if (Directory.Exists(includeFolder))
            {
                var files = new List<string>
                    {
                            "aes.h",
                            "applink.c",
                            "asn1.h",

                            "asn1_mac.h",

                            "asn1t.h",

                            "bio.h",

                            "blowfish.h",

                            "bn.h",

                            "buffer.h",

                            "cast.h",

                            "comp.h",

                            "conf.h",

                            "conf_api.h",

                            "crypto.h",

                            "des.h",

                            "des_old.h",

                            "dh.h",

                            "dsa.h",

                            "dso.h",

                            "dtls1.h",

                            "e_os2.h",

                            "ebcdic.h",

                            "ec.h",

                            "ecdh.h",

                            "ecdsa.h",

                            "engine.h",

                            "err.h",

                            "evp.h",

                            "hmac.h",

                            "idea.h",

                            "krb5_asn.h",

                            "kssl.h",

                            "lhash.h",

                            "md2.h",

                            "md4.h",

                            "md5.h",

                            "obj_mac.h",

                            "objects.h",

                            "ocsp.h",

                            "opensslconf.h",

                            "opensslv.h",

                            "ossl_typ.h",

                            "pem.h",

                            "pem2.h",

                            "pkcs12.h",

                            "pkcs7.h",

                            "pq_compat.h",

                            "pqueue.h",

                            "rand.h",

                            "rc2.h",

                            "rc4.h",

                            "ripemd.h",

                            "rsa.h",

                            "safestack.h" ,

                            "sha.h" ,

                            "ssl.h" ,

                            "ssl2.h" ,

                            "ssl23.h" ,

                            "ssl3.h" ,

                            "stack.h" ,

                            "store.h" ,

                            "symhacks.h" ,

                            "tls1.h" ,

                            "tmdiff.h" ,

                            "txt_db.h" ,

                            "ui.h" ,

                            "ui_compat.h" ,

                            "x509.h" ,

                            "x509_vfy.h" ,

                            "x509v3.h"
                    };
                DeleteFiles(includeFolder, files);
                DeleteFolderIfEmpty(includeFolder);
            }
            // Removed only if clearing include\openssl left nothing else in it.
            var includeOpenSSL = Path.GetFullPath(Path.Combine(openSSLFolder, @"include"));
            DeleteFolderIfEmptyAndExists(includeOpenSSL);
            var libOpenSSL = Path.GetFullPath(Path.Combine(openSSLFolder, @"lib"));
            if (Directory.Exists(libOpenSSL))
            {
                DeleteFileIfExist(Path.Combine(libOpenSSL,"libeay32.lib"));
                DeleteFileIfExist(Path.Combine(libOpenSSL,"ssleay32.lib"));
                DeleteFolderIfEmpty(libOpenSSL);
            }

            // The root goes last, after openssl.cnf, so it is removed only once bin, include and
            // lib are gone and no unknown file remains.
            DeleteFileIfExist(Path.Combine(openSSLFolder, "openssl.cnf"));
            DeleteFolderIfEmpty(openSSLFolder);
        }

        /// <summary>
        /// The 32-bit and 64-bit folders are checked independently, so an install with either one
        /// or both is cleaned.
        /// </summary>
        public void DeleteOpenSSLFolders(string opgServiceInstallDir)
        {
            var openSSL32 = Path.GetFullPath(Path.Combine(opgServiceInstallDir, "openssl32"));
            if (Directory.Exists(openSSL32))
            {
                DeleteOpenSSLFolder(openSSL32);
            }

            var openSSL64 = Path.GetFullPath(Path.Combine(opgServiceInstallDir, "openssl64"));
            if (Directory.Exists(openSSL64))
            {
                DeleteOpenSSLFolder(openSSL64);
            }
        }

        /// <summary>
        /// Shorthand for saveData false, which also removes the certificate and configuration files
        /// listed below.
        /// </summary>
        public void DeleteOPGRemainingFiles(string opgServiceInstallDir)
        {
            DeleteOPGRemainingFiles(opgServiceInstallDir, false);
        }

        public void DeleteOPGRemainingFiles(string opgServiceInstallDir, bool saveData)
        {
            // A null, empty or missing folder makes this a no-op, so it can be called for an
            // instance whose folder is already gone.
            if (string.IsNullOrEmpty(opgServiceInstallDir) || !Directory.Exists(opgServiceInstallDir))
                return;
            var openSSHFolder = Path.GetFullPath(Path.Combine(opgServiceInstallDir, "OpenSSH"));
            if (Directory.Exists(openSSHFolder))
            {
                DeleteSSHFolder(openSSHFolder, saveData);
            }
            // Bitvise SSH directory
            var bitviseDir = Path.Combine(opgServiceInstallDir, "Bitvise SSH Client\\");
            // Unlike the other steps, this folder is deleted recursively with all its contents. A
            // failure here throws out of the method before the later steps run.
            if (Directory.Exists(bitviseDir))
            {
                Directory.Delete(bitviseDir, true);
            }

            // openssl
            DeleteOpenSSLFolders(opgServiceInstallDir);

            // DeleteDocs reads its Docs list from OPGInstaller.config, so it must run before the
            // file list below, which deletes that config when saveData is false.
            DeleteDocs(opgServiceInstallDir);
            // rest of files

            var files = new List<string> { "private.rsa.cs.ber", "NotDeletedSentOPMsg.txt", "NotUpdatedToSentWithErrorsOPMsg.txt",
                                     "OPGMSDB.FDB", "FirebirdSql.Data.FirebirdClient.dll","Galbemex.Services.OnPremisesGateway.DataAccess.dll",
                                     "icuuc30.dll", "icuin30.dll", "ib_util.dll", "icudt30.dll", "fbembed.dll", "firebird.conf","firebird.msg",
                                     "WcfSamples.DynamicProxy.dll", "Galbemex.Core-200803.dll", "Galbemex.Services.OPGateway.Library.dll",
                                     "Galbemex.Services.OPGateway.Library.Installer.dll","Ionic.Zip.dll", "Ionic.Zlib.dll","OpenJDK8U-jre_x86-32_windows_hotspot_8u192b12.zip","OpenJDK17U-jre_x86-32_windows_hotspot_17.0.10_7.zip",
                                            new ActiveMQUtilService().OpenjreZip64, "tunnel.cmd",  "apache-activemq-5.19.7-bin.zip", "BouncyCastle.Crypto.dll"};
            // With saveData true, the certificate files, signed_hostname and both configuration
            // files are kept so they remain on disk after the uninstall.
            if (!saveData)
            {
                files.AddRange(new List<string>
                {
                    "cert_bytes",
                    "OPGCert.pfx",
                    "signed_hostname",
                    "Galbemex.Services.OPGateway.OPGatewayService.exe.Config",
                        "OPGInstaller.config"
                });

            }
            DeleteFiles(opgServiceInstallDir, files);
            // The install folder itself is removed only if nothing unlisted remains in it.
            DeleteFolderIfEmpty(opgServiceInstallDir);
        }

        /// <summary>
        /// Each name is resolved against mainPath and passed to DeleteFileIfExist, so missing files
        /// and per-file failures never stop the loop.
        /// </summary>
        public void DeleteFiles(string mainPath, List<string> fileList)
        {
            foreach (var f in fileList)
            {
                DeleteFileIfExist(Path.Combine(mainPath, f));
            }


        }

        /// <summary>
        /// Uninstall ActiveMQ
        /// </summary>
        /// <param name="opgServiceInstallDir"></param>
        public void UninstallActiveMQ(string opgServiceInstallDir)
        {
            // Exceptions from ActiveMQUtilService are not caught here, which is why
            // RemoveTunnelIfFreshInstall wraps this call.
            ActiveMQUtilService activeMQUtilService = new ActiveMQUtilService(m_libLogger);
            activeMQUtilService.UninstallActiveMQ(opgServiceInstallDir);
        }

        /// <summary>
        /// Recursive delete of a whole tree. Success and failure are both logged, and no exception
        /// leaves the method.
        /// </summary>
        public void DeleteAllFolderIfExists(string folderPath)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                    GlobalDataStore.Instance.Log.Log("Deleted " + folderPath);
                }
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not delete " + folderPath, ex);
            }
        }

        public void CreateTMProxy(string installerConfigFolder)
        {
            try
            {
                // The endpoint comes from the TunnelManagerPort and TunnelManagerEndpoint entries
                // of OPGInstaller.config in the given folder. It is stored as
                // TUNNEL_MANAGER_ENDPOINT, which the next steps read back.
                XmlDocument xmlDoc = ConfigUtil.LoadConfigDocumentAsXML(Path.Combine(installerConfigFolder, "OPGInstaller.config"));
                string tunnelManagerLink = GlobalDataStore.Instance.ExtractEndpoint(xmlDoc, "TunnelManagerPort", "TunnelManagerEndpoint");

                // setting tunnel manager endpoint
                Properties.SetProperty("TUNNEL_MANAGER_ENDPOINT", tunnelManagerLink);
                // HttpProxyHelper is used through its type, so it must receive the properties
                // before ReadProxyValues and SetHttpProxyData run.
                HttpProxyHelper.Properties = Properties;

                var connectionSettings = HttpProxyHelper.ReadProxyValues(false);

                Uri serviceUri = new Uri(Properties.GetProperty("TUNNEL_MANAGER_ENDPOINT"));
                CheckTMConnectionSetUri(serviceUri, "117", "Could not connect to Tunnel Manager.", serviceUri.Scheme == "https" ? 443 : 38080,
                    connectionSettings);
                ProxyClientContext proxyContext = new ProxyClientContext(new Uri(Properties.GetProperty("TUNNEL_MANAGER_ENDPOINT")))
                {
                    SendTimeout = new TimeSpan(0, 10, 0)
                };
                // The proxy settings read earlier are applied before the TunnelManagerUtility is
                // built on the context.
                HttpProxyHelper.SetHttpProxyData(connectionSettings);
                TunnelManagerProxy = new TunnelManagerUtility(proxyContext) { Logger = m_libLogger };
                GlobalDataStore.Instance.Log.Log("TunnelManagerProxy created");
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error creating TunnelManager client:", ex);
                // Any failure, including both connection checks, leaves TunnelManagerProxy
                // unassigned and sets UNINSTALLERROR instead of throwing, so callers go on without
                // a proxy.
                Properties.SetProperty("UNINSTALLERROR", "1");
            }
        }

        /// <summary>
        /// Checks the full URI first. Only an IPPException triggers a second check against the host
        /// on defPort, and any exception from that retry propagates to CreateTMProxy's catch.
        /// </summary>
        private void CheckTMConnectionSetUri(Uri serviceUri, string excode, string exmsg, int defPort, ConnectionSettings connectionSettings)
        {
            try
            {
                GlobalDataStore.Instance.CheckConnectionInstall(serviceUri, excode, exmsg, connectionSettings);
            }
            catch (IPPException)
            {
                //Re-Try on default port
                GlobalDataStore.Instance.CheckConnection(serviceUri.Host, defPort, excode, exmsg, connectionSettings);
            }
        }

        public void PingTM()
        {
            try
            {
                TunnelManagerProxy.PingTunnelManager();
                GlobalDataStore.Instance.Log.Log(" Ping to TM is OK");
            }
            catch (IPPException tmException)
            {
                // Codes "119" and "117" are rethrown to the caller; "117" is the code
                // CreateTMProxy passes for its connection checks. Every other IPPException, and
                // any other exception type including one from a null proxy, is only logged.
                if (tmException.GetInitialCode() == "119" || tmException.GetInitialCode() == "117") throw;
                GlobalDataStore.Instance.Log.Log(LogLevel.Error,  "Error pinging TM:", tmException);

            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error pinging TM:", ex);
            }
        }

        private void DeleteDocs(string opgServiceInstallDir)
        {
            try
            {
                string connectionPath = Path.Combine(opgServiceInstallDir, "OPGInstaller.config");
                if (File.Exists(connectionPath))
                {
                    // The Docs setting holds file paths separated by ';' or ','. Only each file
                    // name is used, so "docs\\guide.pdf,readme.txt" deletes guide.pdf and
                    // readme.txt from the install folder itself.
                    var doc = ConfigUtil.MapConfigFile(connectionPath).AppSettings.Settings["Docs"].Value;
                    if (!string.IsNullOrEmpty(doc))
                    {
                        string[] docList = doc.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string filepath in docList)
                        {
                            // A per-entry try lets one failing entry be logged without stopping
                            // the rest.
                            try
                            {
                                if (!string.IsNullOrEmpty(filepath))
                                {
                                    var filename = Path.GetFileName(filepath);
                                    var targetFile = Path.Combine(opgServiceInstallDir, filename);
                                    DeleteFileIfExist(targetFile);
                                }
                            }
                            catch (Exception ex)
                            {
                                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Not deleted " + filepath, ex);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers reading the configuration, including a Docs entry that is
                // absent, so such cases are logged and the caller continues.
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Delete docs error ", ex);
            }
        }

        private void DeleteFolderIfEmptyAndExists(string folderPath)
        {
            if (!Directory.Exists(folderPath)) return;
            if (Directory.GetFiles(folderPath).Length == 0 && Directory.GetDirectories(folderPath).Length == 0)
            {
                Directory.Delete(folderPath);
            }

        }

        /// <summary>
        /// Cleans the SSH tree the same way as the OpenSSL one: listed files first, then folders
        /// only when they end up empty.
        /// </summary>
        public void DeleteSSHFolder(string sshFolder, bool saveData)
        {
            var binFolder = Path.GetFullPath(Path.Combine(sshFolder, @"bin"));
            if (Directory.Exists(binFolder))
            {
                var files = new List<string> { "chmod.exe",
                                     "chown.exe","cygcrypto-0.9.8.dll","cyggcc_s-1.dll","cygiconv-2.dll","cygminires.dll","cygssp-0.dll","cygwin1.dll"
                                    ,"cygz.dll","mkgroup.exe", "mkpasswd.exe", "opensshKey.bat", "private.rsa.cs.ber","scp.exe","sftp.exe"
                                    ,"ssh.exe","ssh-add.exe","ssh-agent.exe","ssh-keygen.exe","ssh-keygen.exe.manifest", "ssh-keyscan.exe"
                                    ,"cygcrypt-0.dll","cygcrypto-1.0.0.dll","cygrunsrv.exe","ssh-keysign.exe"
                                    ,"ssh-pkcs11-helper.exe","cygkrb5support-0.dll","cygkrb5-3.dll","cygk5crypto-3.dll","cygintl-8.dll"
                                    ,"cyggssapi_krb5-2.dll","cygcom_err-2.dll","cygcrypto-1.1.dll"};
                // With saveData true, ssh_config, ssh_known_hosts and id_rsa1 stay in bin, which
                // in turn keeps bin and sshFolder from being removed.
                if (!saveData) files.AddRange(new List<string>() { "ssh_config", "ssh_known_hosts", "id_rsa1" });
                DeleteFiles(binFolder, files);
                DeleteFolderIfEmpty(binFolder);

            }

            // The steps climb from usr\share\terminfo\c up to sshFolder, removing each level only
            // when empty. They must stay in this deepest-first order for the parents to empty out.
            var termInfoFolder = Path.GetFullPath(Path.Combine(sshFolder, @"usr\share\terminfo\c"));
            if (Directory.Exists(termInfoFolder))
            {
                DeleteFileIfExist(Path.Combine(termInfoFolder, "cygwin"));
                DeleteFolderIfEmpty(termInfoFolder);
            }

            var termInfoUsrSSH = Path.GetFullPath(Path.Combine(sshFolder, @"usr\share\terminfo"));
            DeleteFolderIfEmptyAndExists(termInfoUsrSSH);

            var usrShareSSH = Path.GetFullPath(Path.Combine(sshFolder, @"usr\share"));
            DeleteFolderIfEmptyAndExists(usrShareSSH);

            var usrSSH = Path.GetFullPath(Path.Combine(sshFolder, @"usr"));
            DeleteFolderIfEmptyAndExists(usrSSH);

            DeleteFolderIfEmpty(sshFolder);
        }

        public void CheckMSMQAndrTryStart()
        {
            try
            {
                // MSMQNOTOK is reset to "0" first and only the NotInstalled state raises it to
                // "1". Stopped or Installed tries to start the service, and any other state string
                // leaves things as they are.
                Properties.SetProperty("MSMQNOTOK", "0");
                var state = GlobalDataStore.Instance.CheckMSMQ();
                GlobalDataStore.Instance.Log.Log( string.Format("MSMQ State: {0}", state));
                MSMQUtilService msmq = new MSMQUtilService(m_libLogger);
                switch (state)
                {
                    case "Stopped":
                    case "Installed":
                        msmq.StartMSMQService();
                        break;
                    case "NotInstalled":
                        Properties.SetProperty("MSMQNOTOK", "1");
                        break;
                    case "Started":
                    case "Unknown":
                    default:
                        //Ok
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure in the state check or the start attempt sets UNINSTALLERROR and is not
                // thrown.
                Properties.SetProperty("UNINSTALLERROR", "1");
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error checking msmq state:", ex);
            }
        }
        public void CheckAMQAndrTryStart()
        {
            try
            {
                // Same flow as CheckMSMQAndrTryStart but for ActiveMQ. AMQNOTOK is set before the
                // check and changed only for NotInstalled.
                Properties.SetProperty("AMQNOTOK", "1");
                var state = GlobalDataStore.Instance.CheckAMQ();
                GlobalDataStore.Instance.Log.Log(string.Format("ActiveMQ State: {0}", state));
                ActiveMQUtilService amq = new ActiveMQUtilService(m_libLogger);
                switch (state)
                {
                    case "Stopped":
                    case "Installed":
                        amq.StartActiveMQService();
                        break;
                    case "NotInstalled":
                        Properties.SetProperty("AMQNOTOK", "0");
                        break;
                    case "Started":
                    case "Unknown":
                    default:
                        //Ok
                        break;
                }
            }
            catch (Exception ex)
            {
                Properties.SetProperty("UNINSTALLERROR", "1");
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error checking ActiveMQ state:", ex);

            }
        }

        public void RemoveTunnelIfFreshInstall()
        {
            // The previous INSTALLDIR is copied into the current property before the empty check,
            // so later readers of INSTALLDIR see the old location.
            string installDir = Properties.GetOldProperty("INSTALLDIR");
            Properties.SetProperty("INSTALLDIR", installDir);
            // Code "123" is not caught here, so TryRemoveOldDataUninstall stops before either of
            // its loops.
            if (string.IsNullOrEmpty(installDir)) throw new IPPException("123", "Previous VCG install path  is null or empty.");
            try
            {
                // An ActiveMQ uninstall failure is logged so that the config restore and proxy
                // setup still run.
                UninstallActiveMQ(installDir);
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Uninstall ActiveMQ error", ex);
            }
            var oldconfig = Path.Combine(installDir, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config.bak");
            // Restores the .bak that TrySaveMainConfigFile writes for the default instance. It
            // overwrites the live config and then removes the backup.
            if (File.Exists(oldconfig))
            {
                File.Copy(oldconfig, Path.Combine(installDir, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config"), true);
                File.Delete(oldconfig);
            }
            // Order matters: proxy first, then the instance list, then the proxy is handed to
            // every instance.
            CreateTMProxy(installDir);
            GetUninstallOPGInstanceList(installDir);
            SetUninstallOPGInstanceListTunnelUtility();
        }

        public void GetUninstallOPGInstanceList(string installDir)
        {
            // The list is rebuilt on every call, not appended to.
            UninstallOPGInstancesList = new List<UninstallOpgInstance>
            {
                new UninstallOpgInstance(installDir)
            };
            // Only direct subfolders are scanned, and the match is case-sensitive. For example,
            // OPGInstance_2 and Logs under installDir give two entries: the folder itself and
            // OPGInstance_2. A missing installDir makes GetDirectories throw.
            var subdirs = Directory.GetDirectories(installDir);
            foreach (var subdir in subdirs)
            {
                var di = new DirectoryInfo(subdir);
                if (di.Name.StartsWith("OPGInstance_"))
                {
                    UninstallOPGInstancesList.Add(new UninstallOpgInstance(subdir));
                }
            }
        }

        public void SetUninstallOPGInstanceListTunnelUtility()
        {
            // Without a proxy (CreateTMProxy failed) the instances get no tunnel utility.
            if (TunnelManagerProxy == null || UninstallOPGInstancesList == null || UninstallOPGInstancesList.Count <= 0) return;
            foreach (var uninstallOPGInst in UninstallOPGInstancesList)
            {
                uninstallOPGInst.SetTunnelUtility(TunnelManagerProxy);

            }
        }

        public void TryRemoveOldDataUninstall()
        {
            RemoveTunnelIfFreshInstall();
            // Every instance goes through the tunnel manager lookup and removal before any queue,
            // certificate or file is removed in the second loop.
            foreach (var uninstOPGInst in UninstallOPGInstancesList)
            {
                TryGetOPAppsTM(uninstOPGInst);
                TryRemoveTMData(uninstOPGInst);
            }
            foreach (var uninstOPGInst in UninstallOPGInstancesList)
            {
                TryDeleteVCGQueue(uninstOPGInst);
                // The certificate calls are not wrapped, so an exception from them ends the loop
                // and REINSTALLDATADELETED is not set.
                uninstOPGInst.DeleteOPGCertificate();
                uninstOPGInst.DeleteOPGServerCertificate();
                TryDeleteVCGRemainingFiles(uninstOPGInst);

                
                TryDeleteInstancesService();
            }            

            // Reached only when both loops finish without an uncaught exception.
            Properties.SetProperty("REINSTALLDATADELETED", "1");
        }

        private void TryDeleteInstancesService()
        {
            var list = new OPGInstancesList();
            // Reads OPG_INSTANCES through GetOldProperty, the key StopAndDeleteServ writes with
            // SetProperty. Each listed service is deleted with sc, except empty names and
            // OPGatewayService.
            list.DeserializeOPGInstanceList(Properties.GetOldProperty("OPG_INSTANCES"));
            foreach (var serv in list.ListOPGInstances.Select(instance => instance.InstName).Where(name => !string.IsNullOrEmpty(name) && name != "OPGatewayService"))
            {
                try
                {
                    // Quotes are stripped from the name before it is wrapped, so sc gets a single
                    // quoted argument: My"Svc becomes delete "MySvc". Each failure is logged on
                    // its own.
                    ProcessUtil.RunProcessCommandWaitForExit("sc", "delete \"" + serv.Replace("\"", string.Empty) + "\"");
                }
                catch (Exception ex)
                {
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error delete service for {0}", serv), ex);
                }
            }
        }

        /// <summary>
        /// Like the other Try wrappers below, it runs one UninstallOpgInstance step and logs any
        /// exception with the instance's DisplayName, so the caller's loop moves on to the next
        /// instance.
        /// </summary>
        public void TryDeleteVCGRemainingFiles(UninstallOpgInstance uninstallOPGInst)
        {
            try
            {
                // Uses the overload with saveData false, so certificate and configuration files
                // are removed as well.
                DeleteOPGRemainingFiles(uninstallOPGInst.InstanceDir);
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Remove tunnels fresh install worker DeleteOPGRemainingFiles for " + uninstallOPGInst.DisplayName, ex);
            }
        }

        public void TryDeleteVCGQueue(UninstallOpgInstance uninstallOPGInst)
        {
            try
            {
                uninstallOPGInst.DeleteOPGSendQueue();
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error DeleteOPGQueue for " + uninstallOPGInst.DisplayName, ex);
            }
        }

        public void TryRemoveTMData(UninstallOpgInstance uninstallOPGInst)
        {
            try
            {

                uninstallOPGInst.RemoveTMData();
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Remove tunnels fresh install worker RemoveTMData for " + uninstallOPGInst.DisplayName, ex);
            }
        }

        public void TryGetOPAppsTM(UninstallOpgInstance uninstallOPGInst)
        {
            try
            {
                uninstallOPGInst.GetOPApplicationInstancesTM();
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Remove tunnels fresh install worker GetOPApplicationInstancesTM for " + uninstallOPGInst.DisplayName, ex);
            }
        }

        public void TryStopRemoveOPGInstancesForUninstall()
        {
            try
            {
                // GetExistingAccount catches its own lookup errors. This outer catch only covers
                // anything else that escapes it.
                GetExistingAccount();
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error,"Error getting existing account for ", ex);
            }
            // All instances are stopped and recorded in OPG_INSTANCES before leftover SSH
            // processes under INSTALLDIR are killed.
            StopAndDeleteServ();
            SshTunnel.Logger = GlobalDataStore.Instance.Log;
            SshTunnel.KillSshLeftoverForAllProviders(Properties.GetProperty("INSTALLDIR"));


            // A two-second pause after the stop and kill steps, before any file in the instance
            // folders is touched.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            // copy main conf file if any
            foreach (var uninstallOPGInst in UninstallOPGInstancesList)
            {
                TryDeleteVCGQueue(uninstallOPGInst);
                uninstallOPGInst.DeleteOPGCertificate();
                uninstallOPGInst.DeleteOPGServerCertificate();
                // The .bak copy is written before the remaining-file delete. That delete's lists
                // contain no .bak names, so the backup stays for RemoveTunnelIfFreshInstall to
                // restore.
                TrySaveMainConfigFile(uninstallOPGInst);
                try
                {
                    // Each instance's SaveSettings decides whether its certificate and
                    // configuration files are kept.
                    DeleteOPGRemainingFiles(uninstallOPGInst.InstanceDir, uninstallOPGInst.SaveSettings);
                }
                catch (Exception ex)
                {
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error delete VCG remaining files for " + uninstallOPGInst.InstName, ex);
                }
            }
        }

        public string GetExistingAccount()
        {
            // Defaults to LocalSystem, and only NetworkService or LocalService replaces it. Any
            // other account, such as a domain user, is still returned while the property stays
            // LocalSystem.
            Properties.SetProperty("LOGGEDONSERVICEACCOUNT", "LocalSystem");
            var account = string.Empty;
            try
            {
                // get service accout info
                OPGServiceUtil opgServiceUtil = new OPGServiceUtil(GlobalDataStore.Instance.Log);
                account = opgServiceUtil.GetOPGLoggedOnAccount();
                if (!string.IsNullOrEmpty(account))
                {
                    GlobalDataStore.Instance.Log.Log(string.Format("existing VCG account: {0}", account));
                    if (account == "NT AUTHORITY\\NetworkService" || account == "NT AUTHORITY\\LocalService")
                    {
                        Properties.SetProperty("LOGGEDONSERVICEACCOUNT", account);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the lookup throws, the property keeps LocalSystem and an empty string is
                // returned.
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error getting VCG logged on account", ex);
            }
            return account;
        }

        public void TrySaveMainConfigFile(UninstallOpgInstance uninstallOPGInst)
        {
            try
            {
                // Only the default instance (empty InstName) with SaveSettings gets a backup.
                // File.Copy without overwrite throws if a .bak already exists, and that is logged
                // here.
                if (string.IsNullOrEmpty(uninstallOPGInst.InstName) && uninstallOPGInst.SaveSettings)
                {
                    File.Copy(Path.Combine(uninstallOPGInst.InstanceDir, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config"),
                       Path.Combine(uninstallOPGInst.InstanceDir, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config.bak"));
                }
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error delete queue for " + uninstallOPGInst.InstName, ex);
            }
        }

        private void StopAndDeleteServ()
        {
            OPGServiceUtil opgServUtil = new OPGServiceUtil(m_libLogger);
            var instances =  opgServUtil.GetOPGInstances();
            // The instances are serialized into OPG_INSTANCES before anything is stopped, so
            // TryDeleteInstancesService can later recover the service names.
            var list = new OPGInstancesList(instances);
            var ser = list.SerializeOPGInstanceList();
            Properties.SetProperty("OPG_INSTANCES", ser);
            GlobalDataStore.Instance.Log.Log(" VCG Instances list: " + ser);
            foreach (var opgInstance in instances)
            {
                // Each running instance is matched by InstName against UninstallOPGInstancesList,
                // which therefore must be filled before this runs.
                bool saveSettings = UninstallOPGInstancesList.Find(a => a.InstName == opgInstance.InstName).SaveSettings;
                try
                {
                    // A stop failure is logged and the service deletion below is still attempted.
                    opgInstance.StopOPGInstance();
                }
                catch (Exception ex)
                {
                    GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error stop VCG instance for {0}", opgInstance.InstName), ex);
                }
                // delete service if not save data and not default instance
                if (!string.IsNullOrEmpty(opgInstance.ServiceName) && opgInstance.ServiceName != "OPGatewayService" && !saveSettings)
                {
                    try
                    {
                        ProcessUtil.RunProcessCommandWaitForExit("sc", "delete \"" + opgInstance.ServiceName.Replace("\"", string.Empty) + "\"");
                    }
                    catch (Exception ex)
                    {
                        GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error delete VCG instance service for {0}", opgInstance.InstName), ex);
                    }
                }
            }

        }

    }
}
