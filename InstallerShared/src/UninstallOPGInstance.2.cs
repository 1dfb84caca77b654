/*
 * Gathers what is needed to uninstall one gateway instance from its folder and removes its tunnel
 * data and message queues. The constructor reads the instance's name, folder and gateway id,
 * taking the id from the certificate or from the service config file, and builds credentials;
 * InitializedOK is true only if all of that succeeded. SetTunnelUtility must be called next,
 * because the tunnel methods do nothing while the utility is null. GetOPApplicationInstancesTM
 * fills the list that GetAppInstancesList later copies. SaveSettings is read by both RemoveTMData
 * and DeleteOPGSendQueue.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Galbemex.Services.CloudLink.Library.Installer;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;

namespace InstallerShared
{
    public class UninstallOPGInstance
    {
        /// <summary>
        /// Null until GetOPApplicationInstancesTM stores a result from the tunnel utility.
        /// </summary>
        private string[] m_appInstances;
        private readonly OPGInstance m_opgInstance;
        public string DisplayName { get; set; }
        public string InstName;
        public string InstanceDir;
        public bool HasOPQueues;
        public bool RemoveConfigTM;
        public bool SaveSettings;

        private TunnelManagerUtility m_tunnelUtility;
        private readonly OPGCredentials m_opgCredentials;
        public bool InitializedOK;


        public UninstallOPGInstance(string instanceDir)
        {
            try
            {
                m_opgInstance = new OPGInstance(instanceDir);

                InstName = m_opgInstance.InstName;
                // Falls back to a fixed display name when the instance name is null or empty.
                DisplayName = !string.IsNullOrEmpty(InstName) ? InstName : "Galbemex On Premises Gateway";
                GlobalDataStore.Instance.Log.Log(string.Format("InstName: {0}", InstName));

                InstanceDir = m_opgInstance.InstanceDir;
                GlobalDataStore.Instance.Log.Log(string.Format("InstanceDir: {0}", InstanceDir));
                var fileData = m_opgInstance.GetBinaryCertificateFile();
                GlobalDataStore.Instance.Log.Log(" Read certificate file.");
                string opgId;
                // Without the service config file, the gateway id comes from the certificate
                // subject; with it, the id and the queue flag come from the config settings.
                if (!File.Exists(Path.Combine(InstanceDir, @"Galbemex.Services.OPGateway.OPGatewayService.exe.Config")))
                {
                    var cert = new X509Certificate2(fileData);

                    // Takes the third piece after splitting the subject on "CN=", e.g. "CN=a,
                    // CN=b" splits into "", "a, " and "b", giving "b". A subject with fewer than
                    // two "CN=" parts throws here, and the catch below leaves InitializedOK false.
                    opgId = cert.SubjectName.Name.Split(new[] { "CN=" }, StringSplitOptions.None)[2];
                    GlobalDataStore.Instance.Log.Log(string.Format("OPG ID: {0}", opgId));
                }
                else
                {
                    GlobalDataStore.Instance.Log.Log(" Try map OPG config file");
                    m_opgInstance.GetOPGExeConfig();

                    string queues = m_opgInstance.GetOPGConfigSettingValue("HasOPQueuesRegistered");
                    GlobalDataStore.Instance.Log.Log(string.Format(" {2} {1}: {0}", queues, "HasOPQueuesRegistered", InstName));
                    // ReSharper disable once ReturnValueOfPureMethodIsNotUsed
                    if (Convert.ToInt32(queues) > 0)
                    {
                        HasOPQueues = true;
                        // ReSharper disable once UnusedVariable
                        var res = GlobalDataStore.Instance.UninstallDataProp.Properties.SetProperty("HasOPQueues", "1");
                    }
                    opgId = m_opgInstance.GetOPGConfigSettingValue("OPGID");
                    GlobalDataStore.Instance.Log.Log(string.Format("OPG ID: {0}", opgId));
                }

                // Credentials use fixed file names inside the instance folder together with the
                // gateway id found above.
                m_opgCredentials = new OPGCredentials(opgId, Path.Combine(InstanceDir, "OPGCert.pfx"), Path.Combine(InstanceDir, "signed_hostname"));
                // Set last, so it is true only when every step above completed without throwing.
                InitializedOK = true;
            }
            catch (Exception ex)
            {
                // A failure is not rethrown; it is logged, UNINSTALLERROR is set to "1", and any
                // fields not yet assigned keep their defaults.
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error initializing UninstallInstance data for {0}:", instanceDir), ex);
                // ReSharper disable once UnusedVariable
                var res = GlobalDataStore.Instance.UninstallDataProp.Properties.SetProperty("UNINSTALLERROR", "1");
            }
        }

        public void SetTunnelUtility(TunnelManagerUtility tunnelManagerUtility)
        {
            if (!InitializedOK)
            {
                return;
            }
            // Builds a new utility that reuses the caller's proxy context and logger but uses this
            // instance's credentials, so tunnel calls act for this gateway.
            m_tunnelUtility = new TunnelManagerUtility(tunnelManagerUtility.ProxyClientContext, m_opgCredentials) { Logger = tunnelManagerUtility.Logger };
        }

        public string[] GetAppInstancesList()
        {
            // Returns a copy so callers cannot change the stored list; it holds data only after
            // GetOPApplicationInstancesTM has stored a result.
            return (string[])m_appInstances.Clone();
        }

        public string[] GetOPApplicationInstancesTM()
        {
            try
            {
                // With no tunnel utility the method returns whatever list is already stored, which
                // is null if none was ever fetched.
                if (m_tunnelUtility != null)
                {
                    m_appInstances = m_tunnelUtility.GetOPApplicationInstancesBehindOPG();
                    // RemoveConfigTM follows the utility's flag for whether application instances
                    // sit behind this gateway.
                    RemoveConfigTM = m_tunnelUtility.HasOPApplicationInstancesBehind;
                }
            }
            catch (IPPException ex)
            {
                // Only IPPException codes "119" and "117" reach the caller; any other error is
                // logged and the previous list is returned.
                if (ex.GetInitialCode() == "119" ||
                    ex.GetInitialCode() == "117")
                {
                    throw;
                }
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error getting OP App instances for {0}:", InstanceDir), ex);
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error getting OP App instances for {0}:", InstanceDir), ex);
            }
            return m_appInstances;
        }

        public void RemoveTMData()
        {
            try
            {
                if (m_tunnelUtility != null)
                {
                    // SaveSettings is passed through, so the utility decides what to keep when
                    // settings are being saved.
                    m_tunnelUtility.RemoveOPGTunnelData(SaveSettings);
                    GlobalDataStore.Instance.Log.Log(" Removed Tunnel data");
                }
            }
            catch (IPPException ex)
            {
                // As in GetOPApplicationInstancesTM, only codes "119" and "117" propagate and
                // other failures are logged.
                if (ex.GetInitialCode() == "119" ||
                    ex.GetInitialCode() == "117")
                {
                    throw;
                }
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error getting OP App instances for {0}:", InstanceDir), ex);
            }
            catch (Exception ex)
            {
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error getting OP App instances for {0}:", InstanceDir), ex);
            }
        }

        public void DeleteOPGSendQueue()
        {
            try
            {
                // When settings are being saved, both queues are left in place.
                if (!SaveSettings)
                {
                    if (GlobalDataStore.Instance.UninstallDataProp.Properties.GetProperty("MSMQNOTOK") != "1")
                    {
                        // Queue names are a fixed prefix followed by the instance name, so each
                        // instance has its own queue.
                        var msmqQueueName = @"opgtomrqueue" + InstName;
                        IPPReceiveMSMQUtility receiveMsmqUtility = new IPPReceiveMSMQUtility(msmqQueueName);
                        receiveMsmqUtility.DeleteQueue();
                        GlobalDataStore.Instance.Log.Log(string.Format("Deleted msmq queue: {0}", msmqQueueName));
                    }

                    // ActiveMQ deletion is attempted unless AMQNOTOK is exactly "0".
                    if (GlobalDataStore.Instance.UninstallDataProp.Properties.GetProperty("AMQNOTOK") != "0")
                    {
                        var queueName = @"amq.opgtomrAMQqueue" + InstName;
                        var string_value = m_opgInstance.GetOPGConfigSettingValue("ActiveMQPort");

                        // The port must be set and parse to a positive number; "0" or an empty
                        // value skips the deletion, and a non-numeric value throws into the catch.
                        if (!string.IsNullOrEmpty(string_value) && Convert.ToInt32(string_value) > 0)
                        {
                            ActiveMQUtil.DeleteQueue(ServiceUtil.GetHostName(), string_value, queueName);
                            GlobalDataStore.Instance.Log.Log(string.Format("Deleted ActiveMQ queue: {0}", queueName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One try covers both queues, so a failure deleting the MSMQ queue also skips the
                // ActiveMQ deletion; the error is logged, not rethrown.
                GlobalDataStore.Instance.Log.Log(LogLevel.Error, string.Format("Error removing queue for OPG Instance {0}:", InstName), ex);
            }
        }
    }
}
