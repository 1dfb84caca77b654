/*
 * Keeps installer state and helpers in one process-wide instance, with a logger and install or
 * uninstall data that callers assign. It logs system details and grants the service logon right to
 * a well-known account through LSA. It also activates and probes MSMQ and ActiveMQ, reads endpoint
 * addresses from config XML, checks OS and .NET support, and tests TCP reachability. Several
 * methods log failures and carry on, while CheckConnection reports failure by throwing
 * IPPException with a code and message from the caller.
 */
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;
using System;
using System.Linq;
using System.ServiceModel;
using System.Xml;

namespace InstallerShared
{
	public class GlobalDataStore
	{
		/// <summary>
		/// CheckConnection logs through Instance.Log rather than this, so the logger must be
		/// assigned on this shared instance.
		/// </summary>
		public static GlobalDataStore Instance { get; } = new GlobalDataStore();
		private const string SE_SERVICE_LOGON_RIGHT = "SeServiceLogonRight";
				
		/// <summary>
		/// Must be assigned before any method is called, because every method writes through it.
		/// </summary>
		public ILibLogger Log { get; set; }

		public NewInstallData NewInstallDataProp { get; set; }
		public UninstallData UninstallDataProp { get; set; }
				
		
		/// <summary>
		/// Failures while reading OS details are logged and not rethrown.
		/// </summary>
		public void AddInstallationInfo()
		{
			try
			{
				Log.Log(" VCG version 8.6");
				Log.Log($" Installed by admin or elevated {OSUtil.IsUserAdministrator()}");
				Log.Log($" System {OSUtil.OSName()} x{OSUtil.OSArchitecture()}");
			}
			catch (Exception e)
			{
				Log.Log(LogLevel.Error, "Could not get system details ", e);
			}
		}

		/// <summary>
		/// Resolves the well-known SID to an account name, lists that account's LSA rights, and
		/// adds SeServiceLogonRight only when it is missing.
		/// </summary>
		public void AddLSAServiceLogonRight(System.Security.Principal.WellKnownSidType sid)
		{
			string name = string.Empty;
			try
			{
				name = new System.Security.Principal.SecurityIdentifier(sid, null).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
			}
			catch (Exception e)
			{
				Log.Log(LogLevel.Error, string.Format("Could not translate {0} account", sid), e);
			}
			// A failed translation leaves name empty, and without an account name nothing further
			// can be looked up or set.
			if(name == string.Empty)
			{
				return;
			}
			System.Collections.Generic.IList<string> rights = null;
			try
			{
				rights = LsaWrapper.GetRights(name);
				Log.Log(" " + name + " rights:");
				foreach(string right in rights)
				{
					Log.Log(right);
				}
			}
			catch (System.ComponentModel.Win32Exception e)
			{
				Log.Log(LogLevel.Error, string.Format("Could not get {0} account rights {1} {2} {3}", name, e.NativeErrorCode, e.ErrorCode, e.Message), e);
			}
			catch (Exception e)
			{
				Log.Log(LogLevel.Error, string.Format("Could not get {0} account rights", name), e);
			}

			// If reading the rights failed, rights stays null and no right is set; an account that
			// already holds the logon right is left unchanged.
			if(rights == null || rights.Any(right => right == SE_SERVICE_LOGON_RIGHT))
			{
				return;
			}

			try
			{
				LsaWrapper.SetRight(name, SE_SERVICE_LOGON_RIGHT);
			}
			catch (Exception e)
			{
				Log.Log(LogLevel.Error, "Could not set SE_SERVICE_LOGON_RIGHT to " + name + " account", e);
			}
		}

		public void ActivateMSMQ()
		{
			try
			{
				Log.Log("Activating MSMQ");
				var msmq = new MSMQUtilService(Log);
				msmq.ActivateMSMQ();

			}
			catch (Exception e)
			{
				Log.Log(LogLevel.Error, "MSMQ activation error:", e);
			}

			// The state is probed and logged even when activation threw.
			this.CheckMSMQ();
		}

		public string CheckMSMQ()
		{
			var msmq = new MSMQUtilService(Log);
			var msmqState = msmq.CheckMSMQ();
			Log.Log("MSMQ state: " + msmqState);
			return msmqState;
		}

		public string CheckAMQ()
		{
			var amq = new ActiveMQUtilService(Log);
			var amqState = amq.CheckActiveMQ();
			Log.Log("ActiveMQ state: " + amqState);
			return amqState;
		}

		/// <summary>
		/// Prefers the client endpoint address from system.serviceModel; if that lookup throws, it
		/// falls back to the appSettings value keyed by settingName, and exceptions from the
		/// fallback propagate.
		/// </summary>
		public string ExtractEndpoint(XmlDocument configDoc, string endpointName, string settingName)
		{
			try
			{
				return ConfigUtil.GetElementAttribute(configDoc, $"/configuration/system.serviceModel/client/endpoint[@name='{endpointName}']", "address");
			}
			catch (Exception)
			{
				return ConfigUtil.GetElementAttribute(configDoc, $"/configuration/appSettings/add[@key='{settingName}']", "value");
			}

		}

		/// <summary>
		/// Returns true only when both the OS check and the .NET requirement pass; firstInstall
		/// selects CheckSupportedVersionFreshInstall instead of CheckSupportedVersion.
		/// </summary>
		public bool CheckSupportedVersion(bool firstInstall)
		{
			var osVersion = OSUtil.Name;
			Log.Log("Operating system version: " + OSUtil.OSName() + " " + osVersion);

			var netFrVersion = NetFrameworkUtil.GetInstalledNetFrameork();
			Log.Log(".net framework installed: " + netFrVersion);

			var isValidNetFrVersion = NetFrameworkUtil.IsRequiredVersionInstalled();
			Log.Log(string.Format("Required .net framework installed: {0}", isValidNetFrVersion));

			if (firstInstall)
			{
				return OSUtil.CheckSupportedVersionFreshInstall() && isValidNetFrVersion;
			}

			return OSUtil.CheckSupportedVersion() && isValidNetFrVersion;
		}

		public void CheckConnectionInstall(Uri serviceAddress, string excode, string exmsg, Galbemex.Services.OPGateway.Shared.ConnectionSettings connectionSettings)
		{
            CheckConnection(serviceAddress.Host, serviceAddress.Port, excode, exmsg, connectionSettings);
		}

        public void CheckConnection(string hostname, int portno, string excode, string exmsg, Galbemex.Services.OPGateway.Shared.ConnectionSettings connectionSettings)
        {
			var connectionTimeout = 20000;
			var connection = new TcpClientWithTimeout(hostname, portno, connectionTimeout, Instance.Log, connectionSettings);
            var connected = connection.Connect();
            if (connected)
            {
                Instance.Log.Log($" Connection to  {hostname}:{portno} is OK");
                return;
            }
            Instance.Log.Log(LogLevel.Error, $"Could not connect to {hostname}:{portno}. See logs.");
            // Callers see a failed connection only as this exception, carrying their own code and
            // message.
            throw new IPPException(excode, exmsg);
        }

    }
}
