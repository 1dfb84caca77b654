/*
 * Collects the state of one gateway service instance during uninstall and then removes its tunnel
 * data, queues, certificates and HTTPS binding. One constructor reads everything from the instance
 * directory: the ID, HTTPS port and queue flag come from the service config or a fallback ID file,
 * and credentials come from the certificate store or a pfx file. The other constructor takes these
 * values from the caller. SetTunnelUtility then pairs the credentials with a tunnel utility, which
 * GetOPApplicationInstancesTM and RemoveTMData need. The Delete methods log their failures instead
 * of throwing, and constructor failures set UNINSTALLERROR in the shared uninstall properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Galbemex.Services.CloudLink.Library.Installer;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.MGOPGCommon.Shared.Utilities;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;
using LogLevel = Galbemex.Services.MGOPGCommon.Shared.LogLevel;

namespace InstallerShared
{
	public class UninstallOpgInstance
	{
		/// <summary>
		/// Set only by GetOPApplicationInstancesTM; callers must run that before
		/// GetAppInstancesList, which clones this array.
		/// </summary>
		private string[] m_appInstances;
		private readonly OPGInstance m_opgInstance;
		/// <summary>
		/// Built by SetTunnelUtility; while null, the tunnel list and removal steps do nothing.
		/// </summary>
		private TunnelManagerUtility m_tunnelUtility;
		/// <summary>
		/// Comes from TryGetInstCredOrKeys or from the second constructor; when null, no tunnel
		/// utility is built and the instance certificate is not deleted.
		/// </summary>
		private OpgCredentials m_opgCredentials;
		/// <summary>
		/// Fallback key data that DeleteOPGServerCertificate uses when the credentials hold no
		/// server certificate.
		/// </summary>
		private OpgKeys m_opgKeys;
		/// <summary>
		/// Port unbound by UnbindServerCertWithHTTPSPort: 55556 when no service config exists,
		/// otherwise the OPGHttpsPort setting.
		/// </summary>
		private int m_httpsPort;

		public string InstName { get; set; }
		public string DisplayName { get; set; }
		public string InstanceDir { get; set; }
		public bool HasOPQueues { get; set; }
		/// <summary>
		/// True when the config has neither remote_port nor server; credential lookup failures are
		/// then swallowed.
		/// </summary>
		public bool NoCredentials { get; set; }
		public bool RemoveConfigTM { get; set; }
		public bool SaveSettings { get; set; }
		/// <summary>
		/// Set only as the last step of a constructor, so it stays false if any earlier step
		/// throws.
		/// </summary>
		public bool InitializedOK { get; set; }


		/// <summary>
		/// GetInstOpgid must run before TryGetInstCredOrKeys, because it sets the ID, the port and
		/// NoCredentials that the credential lookup relies on.
		/// </summary>
		public UninstallOpgInstance(string instanceDir)
		{
			try
			{
				m_opgInstance = new OPGInstance(instanceDir);
				this.InstName = m_opgInstance.InstName;
				this.DisplayName = !String.IsNullOrEmpty(this.InstName) ? this.InstName : "Galbemex Cloud Gateway";
				GlobalDataStore.Instance.Log.Log("InstName: " + this.InstName);
				this.InstanceDir = m_opgInstance.InstanceDir;
				GlobalDataStore.Instance.Log.Log("InstanceDir: " + this.InstanceDir);

				// Reset here because GetInstOpgid may switch it to true from the config.
				this.NoCredentials = false;
				var opgid = GetInstOpgid();

				TryGetInstCredOrKeys(opgid);

				this.InitializedOK = true;

			}
			catch (Exception e)
			{
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error initializing UninstallInstance data for " + instanceDir + ":", e);
				// The failure is reported through this property and InitializedOK rather than by
				// throwing, so callers must check InitializedOK.
				GlobalDataStore.Instance.UninstallDataProp.Properties.SetProperty("UNINSTALLERROR", "1");
			}
		}

		/// <summary>
		/// Takes credentials and flags from the caller without reading the config; m_opgKeys stays
		/// null, so server certificate cleanup can only use the credentials.
		/// </summary>
		public UninstallOpgInstance(string instanceDir, OpgCredentials credentials, int httpsport, bool saveSettings, bool hasOpQueues)
		{
			try
			{
				m_opgInstance = new OPGInstance(instanceDir);
				this.InstName = m_opgInstance.InstName;
				this.DisplayName = !String.IsNullOrEmpty(this.InstName) ? this.InstName : "Galbemex Cloud Gateway";
				GlobalDataStore.Instance.Log.Log("InstName: " + this.InstName);
				this.InstanceDir = m_opgInstance.InstanceDir;
				GlobalDataStore.Instance.Log.Log("InstanceDir: " + this.InstanceDir);

				m_opgCredentials = credentials;
				m_httpsPort = httpsport;
				this.SaveSettings = saveSettings;
				this.HasOPQueues = hasOpQueues;

				this.InitializedOK = true;

			}
			catch (Exception e)
			{
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error initializing UninstallInstance data for " + instanceDir + ":", e);
				GlobalDataStore.Instance.UninstallDataProp.Properties.SetProperty("UNINSTALLERROR", "1");
			}
		}

		/// <summary>
		/// Looks in LocalMachine\My for a certificate whose subject name matches the ID. If none
		/// exists, it loads credentials from OPGCert.pfx when that file exists and always builds
		/// keys from the OpenSSH key file. If one exists, credentials are read from the store.
		/// </summary>
		private void TryGetInstCredOrKeys(string opgid)
		{
			var instOpenSshFilePath = Path.Combine(this.InstanceDir, @"OpenSSH\bin\id_rsa1");
			try
			{
				if (!CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, opgid, false))
				{
					var certPath = Path.Combine(this.InstanceDir, "OPGCert.pfx");
					if (File.Exists(certPath))
					{
						m_opgCredentials = new OpgCredentials(opgid, certPath, instOpenSshFilePath);
					}

					m_opgKeys = new OpgKeys(opgid, instOpenSshFilePath);
				}
				else
				{
					try
					{
						m_opgCredentials = new OpgCredentials(opgid, instOpenSshFilePath, StoreName.My, StoreLocation.LocalMachine);
					}
					catch (Exception e)
					{
						GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Could not get VCG credentials from Windows store for " + this.InstanceDir, e);

						// The keys are kept even though the store read failed, so
						// DeleteOPGServerCertificate can still find the machine name when the
						// rethrown error is swallowed below.
						m_opgKeys = new OpgKeys(opgid, instOpenSshFilePath);
						throw;
					}
				}

				// Null here when there was neither a store certificate nor a pfx file.
				if (m_opgCredentials != null)
				{
					GlobalDataStore.Instance.Log.Log("Got VCG credentials for " + this.InstanceDir);
					m_opgCredentials.GetServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, false);
				}
			}
			catch (Exception)
			{
				// Errors reach the constructor and mark UNINSTALLERROR, unless the config showed
				// no remote endpoint, in which case missing credentials are tolerated.
				if (!this.NoCredentials)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Returns the instance ID and, as side effects, sets m_httpsPort, NoCredentials and
		/// HasOPQueues.
		/// </summary>
		private string GetInstOpgid()
		{
			string opgid;
			var configFile = Path.Combine(this.InstanceDir, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config");
			if (!File.Exists(configFile))
			{
				// Without the service config, the ID comes from a per-instance file under
				// CommonApplicationData; if that file is also missing, IPPException 129 aborts
				// construction.
				var opgidFilepath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Galbemex\Galbemex Installer\opgid-" + this.InstName;
				if (!File.Exists(opgidFilepath))
				{
					throw new IPPException("129", "Could not get OPGID");
				}
				opgid = FilesUtil.ReadStreamFile(opgidFilepath);
				m_httpsPort = 55556;
			}
			else
			{
				GlobalDataStore.Instance.Log.Log(" Try map VCG config file");
				m_opgInstance.GetOPGExeConfig();
				this.NoCredentials = string.IsNullOrEmpty(m_opgInstance.GetOPGConfigSettingValue("remote_port"))
					&& string.IsNullOrEmpty(m_opgInstance.GetOPGConfigSettingValue("server"));

				var hasOpQueues = m_opgInstance.GetOPGConfigSettingValue("HasOPQueuesRegistered");
				GlobalDataStore.Instance.Log.Log(" " + InstName + " HasOPQueuesRegistered: " + hasOpQueues);
				// Convert.ToInt32 returns 0 for a null setting, so a missing value leaves
				// HasOPQueues false; a non-numeric value throws and fails the constructor.
				if (Convert.ToInt32(hasOpQueues) > 0)
				{
					HasOPQueues = true;
					GlobalDataStore.Instance.UninstallDataProp.Properties.SetProperty("HasOPQueues", "1");
				}
				opgid = m_opgInstance.GetOPGConfigSettingValue("OPGID");
				GlobalDataStore.Instance.Log.Log("VCG ID: " + opgid);
				// A missing OPGHttpsPort likewise yields port 0.
				m_httpsPort = Convert.ToInt32(m_opgInstance.GetOPGConfigSettingValue("OPGHttpsPort"));
			}
			return opgid;
		}

		/// <summary>
		/// Copies only the proxy context and logger from the given utility and pairs them with this
		/// instance's credentials; it does nothing after a failed initialization or when no
		/// credentials were found.
		/// </summary>
		public void SetTunnelUtility(TunnelManagerUtility tunnelManagerUtility)
		{
			if (this.InitializedOK && m_opgCredentials != null)
			{
				m_tunnelUtility = new TunnelManagerUtility(tunnelManagerUtility.ProxyClientContext, m_opgCredentials)
				{
					Logger = tunnelManagerUtility.Logger
				};
			}
		}

		public string[] GetAppInstancesList()
		{
			// Returns a copy so callers cannot alter the stored list.
			return (string[])m_appInstances.Clone();
		}

		/// <summary>
		/// On success it also sets RemoveConfigTM from the utility. Errors with codes 119 and 117
		/// are rethrown; other errors are logged and the earlier list, possibly null, is returned.
		/// </summary>
		public string[] GetOPApplicationInstancesTM()
		{
			try
			{
				if (m_tunnelUtility != null)
				{
					m_appInstances = m_tunnelUtility.GetOPApplicationInstancesBehindOPG();
					this.RemoveConfigTM = m_tunnelUtility.HasOPApplicationInstancesBehind;
				}
			}
			catch (IPPException ce)
			{
				if (ce.GetInitialCode() == "119" || ce.GetInitialCode() == "117")
				{
					throw;
				}
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error getting OP App instances for " + this.InstanceDir + ":", ce);
			}
			catch (Exception e)
			{
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error getting OP App instances for " + this.InstanceDir + ":", e);
			}
			return m_appInstances;
		}

		/// <summary>
		/// Passes SaveSettings to the tunnel utility and applies the same rethrow rule for codes
		/// 119 and 117.
		/// </summary>
		public void RemoveTMData()
		{
			try
			{
				if (m_tunnelUtility == null)
				{
					return;
				}
				m_tunnelUtility.RemoveOPGTunnelData(this.SaveSettings);
				GlobalDataStore.Instance.Log.Log(" Removed Tunnel data");
			}
			catch (IPPException ce)
			{
				if (ce.GetInitialCode() == "119" || ce.GetInitialCode() == "117")
				{
					throw;
				}
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error getting OP App instances for " + this.InstanceDir + ":", ce);
			}
			catch (Exception e)
			{
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error getting OP App instances for " + this.InstanceDir + ":", e);
			}
		}

		public void DeleteOPGSendQueue()
		{
			try
			{
				if (this.SaveSettings)
				{
					return;
				}
				// MSMQ deletion runs unless MSMQNOTOK is "1", whereas the ActiveMQ step below runs
				// unless AMQNOTOK is "0". Queue names append InstName to fixed prefixes.
				if (GlobalDataStore.Instance.UninstallDataProp.Properties.GetProperty("MSMQNOTOK") != "1")
				{
					var opgSendQueueName = "opgtomrqueue" + this.InstName;
					var queueUtility = new IppReceiveMsmqUtility(opgSendQueueName);
					queueUtility.DeleteQueue();
					GlobalDataStore.Instance.Log.Log("Deleted msmq queue: " + opgSendQueueName);
				}
				if (GlobalDataStore.Instance.UninstallDataProp.Properties.GetProperty("AMQNOTOK") != "0")
				{
					var amqQueueName = "amq.opgtomrAMQqueue" + this.InstName;
					var amqPortStr = m_opgInstance.GetOPGConfigSettingValue("ActiveMQPort");
					// A missing or non-positive ActiveMQPort skips ActiveMQ. Any exception,
					// including an MSMQ failure above, goes to the outer catch and skips the
					// remaining steps.
					if (!String.IsNullOrEmpty(amqPortStr) && Convert.ToInt32(amqPortStr) > 0)
					{
						ActiveMQUtil.DeleteQueue(ServiceUtil.GetHostName(), amqPortStr, amqQueueName);
						GlobalDataStore.Instance.Log.Log("Deleted ActiveMQ queue: " + amqQueueName);
					}
				}
			}
			catch (Exception e)
			{
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error removing queue for VCG Instance " + this.InstName + ":", e);
			}
		}

		/// <summary>
		/// Deletes the instance certificate whose subject name matches the ID, then the
		/// per-instance ID file; the file is removed even when no credentials exist.
		/// </summary>
		public void DeleteOPGCertificate()
		{
			try
			{
				if (this.SaveSettings)
				{
					return;
				}
				if (m_opgCredentials != null && CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgCredentials.OPGCertKeyPair.OPGID, false))
				{
					CertificatesClass.DeleteCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, m_opgCredentials.OPGCertKeyPair.OPGID);
					GlobalDataStore.Instance.Log.Log("Deleted VCG Certificate: " + m_opgCredentials.OPGCertKeyPair.OPGID);
				}
				var opgidPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Galbemex\Galbemex Installer\opgid-" + this.InstName;
				GlobalDataStore.Instance.UninstallDataProp.DeleteFileIfExist(opgidPath);
			}
			catch (Exception e)
			{
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error removing certificate from store for VCG Instance " + this.InstName + ":", e);
			}
		}

		public void DeleteOPGServerCertificate()
		{
			try
			{
				// Server certificate removal runs only when InstName is null or empty and settings
				// are not being saved.
				if (this.SaveSettings || !string.IsNullOrEmpty(this.InstName))
				{
					return;
				}
				// Prefers the server certificate held by the credentials, confirmed by thumbprint,
				// and otherwise looks one up by the machine full name from the keys. It then
				// deletes all remaining certificates with that subject.
				if (m_opgCredentials?.ServerPfxCertificate != null &&
					CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindByThumbprint, m_opgCredentials.ServerPfxCertificate.Thumbprint, false))
				{
					CertificatesClass.DeleteCertificate(StoreLocation.LocalMachine, StoreName.My, m_opgCredentials.ServerPfxCertificate);
					GlobalDataStore.Instance.Log.Log("Deleted VCG Server Certificate: " + m_opgCredentials.OPGCertKeyPair.OPGHostName);

					ServerCertificateManager.DeleteAllServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgCredentials.OPGCertKeyPair.OPGMachineFullName, false);
				}
				else if (m_opgKeys != null)
				{
					var serverPfxCertificateFromStore = ServerCertificateManager.GetServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgKeys.OPGMachineFullName, false);
					if (serverPfxCertificateFromStore != null)
					{
						CertificatesClass.DeleteCertificate(StoreLocation.LocalMachine, StoreName.My, serverPfxCertificateFromStore);
						GlobalDataStore.Instance.Log.Log("Deleted VCG Server Certificate: " + serverPfxCertificateFromStore.Thumbprint);

						ServerCertificateManager.DeleteAllServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgKeys.OPGMachineFullName, false);
					}
				}

				// The port is unbound even when no certificate was found.
				UnbindServerCertWithHTTPSPort();
			}
			catch (Exception e)
			{
				GlobalDataStore.Instance.Log.Log(LogLevel.Error, "Error removing server certificate from store for VCG:", e);
			}
		}

		/// <summary>
		/// Uses netsh to remove the HTTP.sys SSL binding for all IPv4 addresses on m_httpsPort; the
		/// exit code is only logged, never checked.
		/// </summary>
		private void UnbindServerCertWithHTTPSPort()
		{
			var exitCode = ProcessUtil.RunProcessCommandWaitForExit(Path.Combine(Environment.SystemDirectory, "netsh.exe"), "http delete sslcert ipport=0.0.0.0:" + m_httpsPort);
			GlobalDataStore.Instance.Log.Log(" VCG unbind port for https " + exitCode);

		}

	}
}
