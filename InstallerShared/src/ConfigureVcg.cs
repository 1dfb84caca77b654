/*
 * Runs a gateway configuration without a UI: each public entry point calls Initialize to store the
 * credentials and build fresh install and uninstall property bags, then either fetches the
 * customer list or runs the full configure sequence. Both paths first run the private GetCustomers
 * step, which loads the installer config, checks the wrapper endpoint and fills the customer list.
 * Configuring then checks the tunnel manager, obtains certificates, pings the gateway host and
 * writes the remote port and host into the gateway service config. Errors are logged and surface
 * as IPPException, and configure failures other than codes 122, 123, 342 and 5006 also trigger
 * tunnel and certificate removal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;

namespace InstallerShared
{
	public class ConfigureVcg
   {
      // install data

      private string m_user;
      private string m_pass;
      /// <summary>
      /// Set only when the request carries a positive customer ID; otherwise it keeps its earlier
      /// value, which is null on a new instance, and that null is passed to SetCustomerId.
      /// </summary>
      private string m_customerId;
      private string m_licenseKey;
      private string m_opgExeDir;
      private string m_instanceFolder;
      private NewInstallData m_installData;
      private UninstallData m_uninstallData;
      /// <summary>
      /// Filled from the gateway config inside StartInstallerSimulation before GetCustomers stores
      /// it; on the customer-list path it is still null on a new instance when it is stored.
      /// </summary>
      private string m_httpsPort;
      private string m_serverCertPass;
      private string m_serverCertPath;
      /// <summary>
      /// Starts with a default logger so calls never need a null check, and the setter below keeps
      /// that by ignoring null.
      /// </summary>
      private ILibLogger m_logger = new DefaultILibLogger();

      public ILibLogger Logger
      {
          get { return m_logger; }
          set
          {
              if(value != null)
                  m_logger = value;
          }
      }

      /// <summary>
      /// Method for configuring Galbemex Connect Gateway
      /// </summary>
      /// <param name="requestVCGConfiguration"></param>
      /// <param name="opgExeDir"></param>
      /// <param name="serverCertPath"></param>
      /// <param name="serverCertPass"></param>
      public void Configure(VCGConfigurationRequest requestVCGConfiguration, string opgExeDir, string serverCertPath = null, string serverCertPass = null)
      {
          // An ID of 0 or below leaves m_customerId unchanged, so the customer ID is not set by
          // this request.
          if(requestVCGConfiguration.ODPCustomerID > 0)
          {
              m_customerId = requestVCGConfiguration.ODPCustomerID.ToString();
          }
          // Stored before Initialize, which does not touch them; StartInstallerSimulation hands
          // them to the install data later, and both may be null.
          m_serverCertPath = serverCertPath;
          m_serverCertPass = serverCertPass;

         // Initialize must come first, since ExecuteConfigure reads m_opgExeDir and m_installData,
         // which only it sets.
         Initialize(requestVCGConfiguration.UserName, requestVCGConfiguration.Password, requestVCGConfiguration.LicenseKey, opgExeDir);
         ExecuteConfigure();
      }

      /// <summary>
      /// Method for getting customers from the ODP Wrapper
      /// </summary>
      /// <param name="requestGetCustomers"></param>
      /// <param name="opgExeDir"></param>
      /// <returns></returns>
      public List<ODPCustomer> GetCustomers(VCGGetCustomersRequest requestGetCustomers, string opgExeDir)
      {
         Initialize(requestGetCustomers.UserName, requestGetCustomers.Password, requestGetCustomers.LicenseKey, opgExeDir);
         ExecuteGetCustomers();

         // The list was filled by GetCustomersWrapper during ExecuteGetCustomers; ToList returns a
         // new list to the caller.
         return m_installData.GetCustomers().ToList();
      }

      /// <summary>
      /// Init logger and install data
      /// </summary>
      /// <param name="user"></param>
      /// <param name="passwd"></param>
      /// <param name="lickey"></param>
      /// <param name="opgExeDir"></param>
      private void Initialize(string user, string passwd, string lickey, string opgExeDir)
      {
         m_user = user;
         m_pass = passwd;
         m_licenseKey = lickey;
         m_opgExeDir = opgExeDir;

         // Both bags are rebuilt on every call, so nothing from an earlier call on the same
         // instance carries over apart from the customer ID, certificate and port fields.
         m_installData = new NewInstallData
         {
            Properties = new DiagProperties(),
            WixFolder = m_opgExeDir,
            UserEmail = m_user,
            UserPassword = m_pass,
            LicenseKey = m_licenseKey,
            ReportProgressWorker = new ReportProgressInstall()
         };

         m_uninstallData = new UninstallData
         {
            Properties = new DiagProperties()
         };

         //sets the proxy
         ConnectionSettings httpProxy = Galbemex.Services.OPGateway.Utils.HttpProxyHelper.ReadProxyValues(m_opgExeDir);
         // With no proxy values found, the bags are already complete and simply carry no proxy
         // settings.
         if (httpProxy == null)
         {
            return;
         }
         // The same proxy goes into both bags so the uninstall data used for cleanup after a
         // failed configure connects the same way as the install.
         HttpProxyHelper.SetConnectionSettingsToProperties(httpProxy, m_installData.Properties);
         HttpProxyHelper.SetConnectionSettingsToProperties(httpProxy, m_uninstallData.Properties);
      }

      /// <summary>
      /// Execute get customers
      /// </summary>
      private void ExecuteGetCustomers()
      {
         try
         {
            GetCustomers();
            // Reached only when GetCustomers succeeds; on any exception the session is not ended
            // here.
            m_installData.EndSessionWrapper();
         }
         catch (FaultException fex)
         {
            //Service errors
            IPPException serviceException;
            try
            {
               // The fault text is parsed as a serialized IPPException; if that parse throws, the
               // raw fault text is kept under code 120 instead.
               serviceException = IPPException.LoadFromXml(fex.Message);
            }
            catch
            {
               // Don't show errors from Exceptions on Service side, one result is error 1000
               serviceException = new IPPException("120", fex.Message);
            }

            // Both the parsed and the fallback exception get code 105 added before being logged.
            serviceException.AddCodeToMessageID("105");

            var msg = string.Format(CultureInfo.InvariantCulture, "Error! Please contact support with this message: {0}{1}{2}",
                                      serviceException.MessageID, Environment.NewLine, fex);
            m_logger.Log(LogLevel.Failure, msg);
            // A throw inside one catch clause is not caught by the clauses below it, so this
            // exception is not logged a second time by the IPPException handler.
            throw serviceException;
         }
         // ReSharper disable once RedundantCatchClause
         catch (IPPException ippException)
         {
            //Internal errors
            string userMsg;
            // Codes 122, 123 and 342 show their own message, 5006 builds an authentication
            // message, and every other code points to support with the message ID.
            switch (ippException.ErrorCode)
            {
               case "122":
               case "123":
               case "342":
                  userMsg = ippException.Message;
                  break;
               case "5006":
                  userMsg = string.Format(CultureInfo.InvariantCulture,
                                          "Error! Could not authenticate to {2}Galbemex.net Platform! Please provide the correct credentials!{0}{1}",
                                          Environment.NewLine, ippException,
                                          m_installData.Properties.GetProperty(Constants.WRAPPER_ENDPOINT_PROPERTY).Contains(@".stag.") ? "Staging " : string.Empty);
                  break;
               default:
                  userMsg = string.Format(CultureInfo.InvariantCulture,
                                          "Please contact support with this message:  {0}",
                                          ippException.MessageID);
                  break;
            }

            var msg = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", userMsg, Environment.NewLine, ippException);

            m_logger.Log(LogLevel.Failure, msg);
            // Rethrows the same exception with its original stack trace after logging.
            throw;
         }
         catch (Exception ex)
         {
            // Any other exception is wrapped under code 114 with its full text, so callers see
            // only IPPException on these handled paths.
            var ippException = new IPPException("114", "Unknown exception.", ex.ToString());
            var msg = string.Format(CultureInfo.InvariantCulture, "Error! Please contact support with this message: {0}{1}{2}",
                                    ippException.MessageID, Environment.NewLine, ex);
            m_logger.Log(LogLevel.Failure, msg);

            throw ippException;
         }
      }

      /// <summary>
      /// Execute VCG Configure
      /// </summary>
      private void ExecuteConfigure()
      {
         try
         {
            StartInstallerSimulation();
         }
         catch (FaultException fex)
         {
            //Service errors
            IPPException serviceException;
            try
            {
               // Same fault parsing and code 105 tagging as in ExecuteGetCustomers, but this path
               // also undoes the partial install.
               serviceException = IPPException.LoadFromXml(fex.Message);
            }
            catch
            {
               // Don't show errors from Exceptions on Service side, one result is error 1000
               serviceException = new IPPException("120", fex.Message);
            }

            serviceException.AddCodeToMessageID("105");

            var msg = string.Format(CultureInfo.InvariantCulture, "Error! Please contact support with this message: {0}{1}{2}",
                                      serviceException.MessageID, Environment.NewLine, fex);
            m_logger.Log(LogLevel.Failure, msg);

            //remove tunnel and certificates if error
            GlobalDataStore.Instance.UninstallDataProp = m_uninstallData;
            m_installData.RemoveTunnelAndCertificatesIfError(false);

            throw serviceException;
         }
         // ReSharper disable once RedundantCatchClause
         catch (IPPException ippException)
         {
            //Internal errors
            string userMsg;
            // Unlike the other handlers, codes 122, 123, 342 and 5006 leave the tunnel and
            // certificates in place; only the default branch removes them.
            switch (ippException.ErrorCode)
            {
               case "122":
               case "123":
               case "342":
                  userMsg = ippException.Message;
                  break;
               case "5006":
                  userMsg = string.Format(CultureInfo.InvariantCulture,
                                          "Error! Could not authenticate to {2}Galbemex.net Platform! Please provide the correct credentials!{0}{1}",
                                          Environment.NewLine, ippException,
                                          m_installData.Properties.GetProperty(Constants.WRAPPER_ENDPOINT_PROPERTY).Contains(@".stag.") ? "Staging " : string.Empty);
                  break;
               default:
                  userMsg = string.Format(CultureInfo.InvariantCulture,
                                          "Please contact support with this message:  {0}",
                                          ippException.MessageID);
                  GlobalDataStore.Instance.UninstallDataProp = m_uninstallData;
                  m_installData.RemoveTunnelAndCertificatesIfError(false);
                  break;
            }

            var msg = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", userMsg, Environment.NewLine, ippException);

            m_logger.Log(LogLevel.Failure, msg);
            throw;
         }
         catch (Exception ex)
         {
            var ippException = new IPPException("114", "Unknown exception.", ex.ToString());
            var msg = string.Format(CultureInfo.InvariantCulture, "Error! Please contact support with this message: {0}{1}{2}",
                                    ippException.MessageID, Environment.NewLine, ex);
            m_logger.Log(LogLevel.Failure, msg);

            //remove tunnel and certificates if error
            GlobalDataStore.Instance.UninstallDataProp = m_uninstallData;
            m_installData.RemoveTunnelAndCertificatesIfError(false);

            throw ippException;
         }
      }

      /// <summary>
      /// Start VCG configure
      /// </summary>
      public void StartInstallerSimulation()
      {
         // Expects Initialize to have run, since it relies on m_opgExeDir and m_installData; it is
         // public, so a direct caller must ensure that order.
         m_logger.Log(" Start configure VCG");

         string rsaFilePath = Path.Combine(m_opgExeDir, @"OpenSSH\bin\id_rsa1");
         var instance = new OPGInstance(m_opgExeDir);
         // Read before GetCustomers so that step can store it in the bag as OPGHTTPSPORT.
         m_httpsPort = instance.GetOPGConfigSettingValue("OPGHttpsPort");

         var opgKeys = new OpgKeys(instance.GetOPGConfigSettingValue("OPGID"),
                                   rsaFilePath);

         // Must come before the next line: GetCustomers loads the installer config and connection
         // URIs into the bag that TUNNEL_MANAGER_ENDPOINT is read from, and an empty value would
         // make the Uri constructor throw, which ends as code 114 with cleanup.
         GetCustomers();
         var tmUri = new Uri(m_installData.Properties.GetProperty("TUNNEL_MANAGER_ENDPOINT"));
         m_installData.CheckTMConnectionSetUri(tmUri, "117",
                                              "Could not connect to Tunnel Manager.",
                                              tmUri.Scheme == "https" ? 443 : 38080);
         m_installData.CheckOpgVersion();

         m_installData.GetRootCertificates();
         m_installData.SetCustomerId(m_customerId);//can set the customer ID from a list of customers

         // The instance folder is the executable folder, which is also where
         // SetOPGInstanceConfigValues looks for the service config file.
         m_instanceFolder = m_opgExeDir;
         m_installData.InstallDir = m_instanceFolder;

         m_logger.Log(" Starting GetCertificateCreateTunnel");

         m_installData.GetCertificate(opgKeys);

         m_logger.Log(" End GetCertificateCreateTunnel");

         //if there is no server certificate you need to install one
         //this will install OPG certificate
         m_installData.AddOPGCertWinStore(null);

         // Null path and password, the defaults of Configure, are passed through as they are.
         m_installData.GivenServerCertPath = m_serverCertPath;
         m_installData.GivenServerCertPass = m_serverCertPass;
         m_installData.GetServerCertificateWrapper();

         m_installData.CreateTMUtility();
         m_installData.GetAndSetTMData(null);
         GlobalDataStore.Instance.CheckConnectionInstall(new Uri("ssh://" + m_installData.Properties.GetProperty("ODGHOST") + ":"
                                                                  + m_installData.Properties.GetProperty("SSHPORT")),
                                                        "126",
                                                        "Ping to Galbemex.net Gateway failed. Please check connection to Galbemex.net Gateway.",
                                                        m_installData.ConnectionSettings);

         // Runs only after every remote check and certificate step above has passed, so a failure
         // earlier leaves the service config untouched.
         SetOPGInstanceConfigValues();

         m_logger.Log(" End configure VCG");
      }

      /// <summary>
      /// Get customers from ODP Wrapper
      /// </summary>
      private void GetCustomers()
      {
         // Shares this logger with the GlobalDataStore singleton so its messages go to the same
         // sink.
         GlobalDataStore.Instance.Log = m_logger;
         m_logger.Log(" Get customers for " + m_user + " and " + m_licenseKey + " and " + m_customerId);
         // Credentials are checked before any config is loaded or network call made; both checks
         // use code 324.
         if (string.IsNullOrEmpty(m_user))
         {
            throw new IPPException("324", "email " + " is null or empty.");
         }

         if (string.IsNullOrEmpty(m_pass))
         {
            throw new IPPException("324", "password " + " is null or empty.");
         }

         // The installer config is expected in the executable folder, since WixFolder was set to
         // m_opgExeDir.
         m_installData.OPGInstallerConfig = Path.Combine(m_installData.WixFolder, Constants.OPG_INSTALLER_CONFIG_NAME);
         m_installData.GetInstallerConfig();
         m_installData.Properties.SetProperty("INSTALLDIR",m_installData.WixFolder);
         m_installData.Properties.SetProperty("OPGHTTPSPORT", m_httpsPort);

         m_installData.SetConnectionSettingsAndInstallUris(false);
         var wrapperUri = new Uri(m_installData.Properties.GetProperty("WRAPPER_ENDPOINT"));
         // Same scheme-based port choice as the tunnel manager check: 443 for "https", 38080
         // otherwise, with code 116 on failure.
         m_installData.CheckTMConnectionSetUri(wrapperUri, "116",
                                              "Could not connect to Certificate Manager.",
                                              wrapperUri.Scheme == "https" ? 443 : 38080);

         m_installData.CreateWrapperProxy();
         // Fills the customer list that the public GetCustomers returns.
         m_installData.GetCustomersWrapper();

         m_logger.Log(" End get customers");
      }

      /// <summary>
      /// Set necessary values in OPG Service Config file
      /// </summary>
      private void SetOPGInstanceConfigValues()
      {
         //write the values received from TM: RemotePort + RemoteHost in the Galbemex.Services.OPGateway.OPGatewayService.exe.config
         var config = ConfigUtil.MapConfigFile(Path.Combine(m_instanceFolder, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config"));

         // The three keys must already exist in the file; this code only overwrites their values
         // and does not add them.
         config.AppSettings.Settings["remote_port"].Value = m_installData.Properties.GetProperty("REMOTEPORT");
         config.AppSettings.Settings["server"].Value = m_installData.Properties.GetProperty("REMOTEHOST");
         // Resets the flag to "0" on every configure run.
         config.AppSettings.Settings["HasOPQueuesRegistered"].Value = "0"; //has operation queues
         config.Save();
      }
   }
}
