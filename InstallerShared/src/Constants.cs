/*
 * Holds the string keys shared across the installer: names of entries in property bags such as
 * DiagProperties, names of worker display and error flags, config file names, relative folders and
 * the gateway state labels in OpgState. Lookups in DiagProperties go by the value and are
 * case-sensitive, so the value, not the constant's name, is what must match. ConfigureVcg uses
 * several of these values as plain literals, such as "INSTALLDIR", "REMOTEPORT" and "SSHPORT", so
 * changing a value here does not change those call sites. As const fields, the values are copied
 * into calling code when it is compiled, so callers in other assemblies need a rebuild to see a
 * change.
 */
namespace InstallerShared
{
    /// <summary>
    /// Only const members are declared, so the class is used through its name and never needs an
    /// instance.
    /// </summary>
    public class Constants
    {
       /// <summary>
       /// Keys for the proxy settings; HttpProxyHelper copies the connection settings into both
       /// bags in ConfigureVcg.Initialize, and the password has one key for an encrypted and one
       /// for a plain text value.
       /// </summary>
       public const string HTTP_PROXY_IS_USED = "PROXYISUSED";
       public const string HTTP_PROXY_IP = "PROXYIP";
       public const string HTTP_PROXY_Port = "PROXYPORT";
       public const string HTTP_PROXY_User = "PROXYUSER";
       public const string Http_Proxy_Password_Encrypted = "PROXYPASSWORDENCRYPTED";
       public const string HTTP_PROXY_Password_PlainText = "PROXYPASSWORD";
       /// <summary>
       /// Unlike most keys this value is camel case; with DiagProperties' case-sensitive
       /// dictionary, "MULTIPLECUSTOMERS" would be a different key.
       /// </summary>
       public const string MULTIPLE_CUSTOMERS_PROPERTY = "multipleCustomers";

        /// <summary>
        /// Display and error flag names for the credentials page worker; the values are mixed case
        /// and differ from the constant names.
        /// </summary>
        public const string CREDENTIALS_WORKER_DISPLAY_PROPERTY = "DisplayCredentialsPageWorker";
        public const string CREDENTIALS_WORKER_ERROR_PROPERTY = "CredentialsPageWorkerError";

        public const string MSMQ_WORKER_DISPLAY_PROPERTY = "MSMQPageWorker";
        public const string BVINSTALLER_WORKER_DISPLAY_PROPERTY = "BVINSTALLERPageWorker";
        public const string ACTIVATE_AND_DEPLOY_ACTIVEMQ_WORKER_DISPLAY_PROPERTY = "ActivateAndDeployActiveMQPageWorker";
        public const string ACTIVATE_ACTIVEMQ_WORKER_DISPLAY_PROPERTY = "ActivateActiveMQPageWorker";
        public const string DEPLOY_ACTIVEMQ_WORKER_DISPLAY_PROPERTY = "DeployActiveMQPageWorker";
        public const string UNINSTALL_ACTIVEMQSERVICE_WORKER_DISPLAY_PROPERTY = "UninstallActiveMQPageWorker";

        public const string TUNNEL_WORKER_DISPLAY_PROPERTY = "DisplayTunnelPageWorker";
        public const string TUNNEL_WORKER_ERROR_PROPERTY = "TunnelPageWorkerError";

        public const string UPGRADE_WORKER_ERROR_PROPERTY = "UpgradePageWorkerError";
        public const string INVALID_PATH_ERROR_PROPERTY = "InvalidPathError";

        /// <summary>
        /// These two values match the literals ConfigureVcg reads when writing remote_port and
        /// server into the service config.
        /// </summary>
        public const string REMOTE_PORT = "REMOTEPORT";
        public const string REMOTE_HOST = "REMOTEHOST";
        public const string OPG_PORT = "OPGPORT";
        /// <summary>
        /// Same value as the "OPGHTTPSPORT" literal GetCustomers sets; the "OPGHttpsPort" read from
        /// the gateway config is a separate setting name in another store.
        /// </summary>
        public const string OPG_HTTPS_PORT = "OPGHTTPSPORT";
        public const string SERVER_CERT_THUMBPRINT = "SERVERCERTTHUMBPRINT";//old server cert
        public const string ACTIVEMQ_PORT = "ACTIVEMQPORT";
        public const string GATEWAY_ADDRESS = "GATEWAYADDRESS";
        public const string HOST_NAME = "HOSTNAME";
        /// <summary>
        /// The value also matches the setting name OpgKeys receives from the gateway config in
        /// StartInstallerSimulation.
        /// </summary>
        public const string OPG_ID = "OPGID";
        public const string VCG_NO_CRED = "VCGNOCRED";

        /// <summary>
        /// Mapping base with UI installer, as of 03-05-2017
        /// </summary>
        public const string UPGRADE_WORKER_DISPLAY_PROPERTY = "UpgradeWorkerDisplayProperty";
        public const string UNINSTALL_WORKER_DISPLAY_PROPERTY = "UninstallWorkerDisplayProperty";
        public const string UNINSTALL_SET_OLD_PROP_WORKER_DISPLAY_PROPERTY = "UninstallSetOldPropWorkerDisplayProperty";
        public const string FAILED_INSTALL_PROP_WORKER_DISPLAY_PROPERTY = "FailedInstallPropWorkerDisplayProperty";
        public const string PING_TM_WORKER_DISPLAY_PROPERTY = "PingTMWorkerDisplayProperty";
        public const string OPG_CHECK_WORKER_DISPLAY_PROPERTY = "OPGCheckWorkerDisplayProperty";
        public const string NO_CREDENTIALS_DISPLAY_PROPERTY = "NoCredentialsDisplayProperty";
       public const string NO_CREDENTIALS_WORKER_ERROR_PROPERTY = "NoCredentialsPageWorkerError";

       public const string LOCAL_OPG_INSTALL = "LOCALOPG";
       public const string SECURE_PERMISSIONS = "SECUREPERMISSION";

       public const string LOG_SENTDATA = "LOGSENTOPDATA";
       public const string LOG_RECEIVEDDATA = "LOGRECEIVEDOPDATA";

       public const string INSTALL_ACTIVEMQ = "INSTALLACTIVEMQ";
       public const string DEPLOYED_ACTIVEMQ = "DEPLOYEDACTIVEMQ";

        public const string UPGRADE_WITH_UI = "UPGRADEUI";
        public const string FIRST_INSTALL_UI = "FIRSTINSTALLUI";
        public const string UPGRADE_WITHOUT_UI_SUCCESS = "UPGRADENOUISUCCESS";

        /// <summary>
        /// USER_NAME maps to the value "USEREMAIL", so the bag entry is USEREMAIL whichever
        /// constant name is used.
        /// </summary>
        public const string USER_NAME = "USEREMAIL";
        public const string PASSWORD = "PASSWORD";
        public const string LICENSE_KEY = "LICENSEKEY";
        public const string CUSTOMER_ID = "CUSTOMERID";

        /// <summary>
        /// Of this group only DEV_OPGID and DEV_HOSTNAME keep the DEV prefix in their values; the
        /// certificate keys are plain CERTPATH, CERTPASS, SERVERCERTPATH and SERVERCERTPASS.
        /// </summary>
        public const string DEV_OPGID = "DEVOPGID";
        public const string DEV_CERTPATH = "CERTPATH";
        public const string DEV_CERTPASS = "CERTPASS";
        public const string DEV_HOSTNAME = "DEVHOSTNAME";
        public const string DEV_SERVERCERTPATH = "SERVERCERTPATH";
        public const string DEV_SERVERCERTPASS = "SERVERCERTPASS";

        public const string PARAM_SUCCESS = "SUCCESSPARAM";

        public const string OPG_DIAGNOSIS_APP = "OPGDIAGNOSISAPPDIR";

        public const string OFFLINE_UNINSTALL_PROPERTY = "OfflineUninstallProperty"; 
        
        public const string UNINSTALL_ERROR_PROPERTY = "UNINSTALLERROR";
        public const string MSMQ_NOTOK_PROPERTY = "MSMQNOTOK";
        /// <summary>
        /// Lookups go by the value, so code using this constant reads and writes the key AMQNOTOK.
        /// </summary>
        public const string AMQ_INSTALLED_PROPERTY = "AMQNOTOK";

        public const string GET_APP_INSTANCES_LIST_WORKER_DISPLAY_PROPERTY = "GetAppInstancesListWorkerDisplayProperty";
        public const string MULTIPLE_APP_INST_PROPERTY = "MultipleAppInst";

        public const string REMOVE_TM_WORKER_DISPLAY_PROPERTY = "RemoveTMWorkerDisplayProperty";

        /// <summary>
        /// Keys for the tunnel, certificate and server certificate removal flags; the values are
        /// mixed case.
        /// </summary>
        public const string CAN_TRY_REMOVE_TUNNEL = "CanRemoveTunnel"; //vcg tunnel
        public const string CAN_TRY_REMOVE_CERTIFICATE = "CanRemoveCertificate";
        public const string CAN_TRY_REMOVE_SERVERCERTIFICATE = "CanRemoveServerCertificate";

       public const string HAS_OP_QUEUES = "HasOPQueues";
       public const string IS_OPG_STARTED = "ISOPGSTARTED";
       public const string MSMQ_STATE = "MSMQSTATE";
       public const string ACTIVEMQ_STATE = "ACTIVEMQSTATE";
       public const string OPG_STATE = "OPGSTATE";
       public const string LOGGEDON_SERVICE_ACCOUNT = "LOGGEDONSERVICEACCOUNT";

       /// <summary>
       /// SSHPORT and ODGHOST are the same values ConfigureVcg reads to build the ssh URI for the
       /// gateway ping.
       /// </summary>
       public const string SSH_PORT = "SSHPORT";
       public const string ODG_HOST = "ODGHOST";
       public const string IS_OPG_CONNECTED = "ISOPGCONNECTED";

       /// <summary>
       /// Used by name in the authentication error message; TUNNEL_MANAGER_ENDPOINT_PROPERTY has
       /// the same value as the literal read before the tunnel manager check.
       /// </summary>
       public const string WRAPPER_ENDPOINT_PROPERTY = "WRAPPER_ENDPOINT";
       public const string TUNNEL_MANAGER_ENDPOINT_PROPERTY = "TUNNEL_MANAGER_ENDPOINT";

       public const string ROOT_CERT_NAME = @"RootCert";

       /// <summary>
       /// Same value as the "INSTALLDIR" literal GetCustomers sets to the executable folder.
       /// </summary>
       public const string OPG_INSTALL_DIR = "INSTALLDIR";
       
       public const string OPG_DIAGNOSIS_CONFIG_FILE = "Galbemex.Services.OPGateway.OPGDiagnosisApp.exe.config";
       /// <summary>
       /// ConfigureVcg joins OPG_INSTALLER_CONFIG_NAME to the executable folder to locate the
       /// installer config.
       /// </summary>
       public const string OPG_INSTALLER_CONFIG_NAME = "OPGInstaller.config";
       public const string VCG_INSTALLER_CONFIG_NAME = "VCGInstaller.config";
      
       /// <summary>
       /// The ".." steps up one folder, so from a folder named Gateway this names the sibling
       /// folder VCGDiagnosisApp; the separator is a Windows backslash.
       /// </summary>
       public const string OPG_DIAGNOSIS_APP_RELATIVE_PATH = @"..\VCGDiagnosisApp";
        /// <summary>
        /// In case the user is upgrading from the old unified OPG Setup
        /// </summary>
       public const string OPG_OLD_DIAGNOSIS_APP_RELATIVE_PATH = @"..\OPGDiagnosisApp";

        /// <summary>
        /// Keys for the ssh cluster addresses, extra command and executable file.
        /// </summary>
        public const string SSH_CLUSTER_ADDRESSES = "SSH_CLUSTER_ADDRESSES";
        public const string SSH_COMMAND = "SSH_EXTRA_COMMAND";
        public const string SSH_EXE_FILE = "SSH_EXE_FILE";

        public const string DELETE_OPG_QUEUE = "DELETEOPGQUEUE";
        public const string NO_MRQUEUE_LISTENERS = "NO_MRQUEUE_LISTENERS";
        /// <summary>
        /// Keys for the trace fields; the trailing comments show sample values.
        /// </summary>
        public const string TRACE_APP_TYPE = "TRACE_APP_TYPE"; 	                 //OP server
        public const string TRACE_ORG_NO = "TRACE_ORG_NO";                     //01234567
        public const string TRACE_CO_CODE = "TRACE_CO_CODE";
        public const string TRACE_SERVICE_TYPE = "TRACE_SERVICE_TYPE";	         //ODG_OPG
        public const string TRACE_SERVICE_NAME = "TRACE_SERVICE_NAME"; 	     //86D69495
        public const string TRACE_SERVICE_RELEASE = "TRACE_SERVICE_RELEASE";     //191117A
        public const string TRACE_OPG_INSTANCE = "TRACE_OPG_INSTANCE";

        /// <summary>
        /// If this node exists in the xml, it means that the OPGInstaller.config is fresh, without any installed OPG instances
        /// </summary>
        public const string OPG_INSTALLER_CONFIG_DOCS = "Docs";
        /// <summary>
        /// Key for the list of gateway instances, next to the Docs node name above.
        /// </summary>
        public const string OPG_INSTANCES = "OPG_INSTANCES";

        public const string OPG_PORT_CHANGED = "OPG_PORT_CHANGED";

        //Debug OPG Log Level
        public const string OPG_DEBUG_LEVEL = "OPG_DEBUG_LEVEL";
        public const string OPG_LOG_VERSION = "OPG_LOG_VERSION";

        /// <summary>
        /// Keys for saving gateway data on uninstall and for the reinstall flow and its errors.
        /// </summary>
        public const string SAVE_OPG_DATA_UNINSTALL = "SAVEOPGDATA";
        public const string REINSTALL_MAINOPG = "REINSTALLMAINOPG";
        public const string REINSTALL_DATA_DELETED = "REINSTALLDATADELETED";
        public const string OPG_INSTANCES_REINSTALL_ERROR = "REINSTALLINSTANCESERROR";
        public const string FRESH_INSTALL_WORKER_DISPLAY_PROPERTY = "FreshInstallPageWorker";
        public const string REINSTALL_WORKER_DISPLAY_PROPERTY = "ReinstallPageWorker";
        public const string REINSTALL_WORKER_ERROR_PROPERTY = "ReinstallPageWorkerError";
        public const string ENABLE_REINSTALL_ON_ERROR = "ENABLEREINSTALLONERROR";

        public const string OLD_OPG_ERROR = "OLDOPGERROR";
       public const string CHECKOPG_WORKER_ERROR_PROPERTY = "CheckOPGPageWorkerError";
       public const string CHECK_OPGVERSION_WORKER_DISPLAY_PROPERTY = "CheckOPGVersionPageWorker";

       public const string DELETE_ON_CANCEL = "DELETECANCEL";
       public const string UNINSTALL_WITH_UI = "UNINSTALLWITHUI";
       public const string SCRIPTABLE_UNINSTALL = "SCRIPTABLE_UNINSTALL";

       /// <summary>
       /// Two braced codes in one string, separated by a semicolon; a caller needing each code has
       /// to split on ';'.
       /// </summary>
       public const string OTHER_OPG_UPGRADE_CODE = "{09532196-633F-4478-B18F-0E5F033CF874};{82BA5C96-E0AF-42B3-BFAB-A7BAAA8A7AFD}";//OP upgrade code

       public const string DOWNLOAD_OPG_LINK = "DOWNLOAD_OPG_LINK";

       /// <summary>
       /// A struct holding only const strings; compare state values with these strings, such as
       /// STARTED, whose value is "Running".
       /// </summary>
       public struct OpgState
        {
            public const string STARTED = "Running";
            public const string NOT_RUNNING = "NotRunning";
            public const string CONNECTED = "Connected";
            public const string NOT_CONNECTED = "NotConnected";
            public const string NO_CREDENTIALS = "NoCredentials";
        }
    }
}
