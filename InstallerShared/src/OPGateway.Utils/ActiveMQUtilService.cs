/*
 * Installs, starts, stops and removes an ActiveMQ broker run as a Windows service, and edits its
 * configuration files. ActivateActiveMQ unpacks the zip, registers the service with sc, starts it
 * and reads the openwire port from activemq.xml. UninstallActiveMQ reverses this, stopping and
 * deleting the service before removing the folder. Every sc call goes through RunSc, which logs
 * the exit code without throwing. The logger may be null, since the parameterless constructor
 * leaves it unset.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// The ActiveMQ broker that the gateway uses: unpacked from its zip into
    /// installDir\activemq_5.10.0 and run as the "ActiveMQ" Windows service (through sc).
    /// </summary>
    public class ActiveMQUtilService
    {
        private const string SERVICE_NAME = "ActiveMQ";
        private const string AMQ_ZIP = "apache-activemq-5.19.7-bin.zip";
        private const string AMQ_FOLDER = "activemq_5.10.0";
        private readonly ILibLogger m_logger;

        public ActiveMQUtilService()
        {
        }

        public ActiveMQUtilService(ILibLogger logger)
        {
            m_logger = logger;
        }

        public string OpenjreZip64 { get { return "OpenJDK17U-jre_x64_windows_hotspot_17.0.10_7.zip"; } }

        public string CheckActiveMQ()
        {
            return ServiceCommand.QueryState(SERVICE_NAME, m_logger);
        }

        /// <summary>
        /// Unpacks the broker into installDir\activemq_5.10.0, installs and starts its service and
        /// returns the broker port from conf\activemq.xml.
        /// </summary>
        public int ActivateActiveMQ(string preRequisitesDir, string installDir)
        {
            var amqDir = Path.Combine(installDir, AMQ_FOLDER);
            var unpackDir = Path.Combine(installDir, "activemq_unpack");
            ZipFile.ExtractToDirectory(Path.Combine(preRequisitesDir, AMQ_ZIP), unpackDir);
            // Single throws unless the zip holds exactly one top-level folder, and that folder
            // becomes amqDir. Move also fails if amqDir already exists, for example after an
            // earlier run that was never uninstalled.
            Directory.Move(Directory.GetDirectories(unpackDir).Single(), amqDir);
            Directory.Delete(unpackDir, true);
            m_logger?.Log("ActiveMQ unpacked to " + amqDir);

            var binPath = Path.Combine(Path.Combine(Path.Combine(amqDir, "bin"), "win64"), "wrapper.exe");
            // sc requires a space after "binPath=" and "start=". The escaped quotes give binPath
            // the value "<amqDir>\bin\win64\wrapper.exe" -s "<amqDir>\conf\wrapper.conf", so paths
            // with spaces survive.
            RunSc(string.Format("create {0} binPath= \"\\\"{1}\\\" -s \\\"{2}\\\"\" start= auto DisplayName= \"{0}\"",
                SERVICE_NAME, binPath, Path.Combine(Path.Combine(amqDir, "conf"), "wrapper.conf")));
            StartActiveMQService();
            return GetActiveMQPort(Path.Combine(Path.Combine(amqDir, "conf"), "activemq.xml"));
        }

        public void CopyJREZip(string installDir, string preRequisitesDir)
        {
            File.Copy(Path.Combine(preRequisitesDir, OpenjreZip64), Path.Combine(installDir, OpenjreZip64), true);
        }

        public void UninstallActiveMQ(string installDir)
        {
            // The service is stopped before it is deleted, and this step is skipped when no
            // service is registered, so the folder can still be removed.
            if (IsActiveMQServiceInstalled())
            {
                StopActiveMQService();
                RunSc("delete " + SERVICE_NAME);
            }
            var amqDir = Path.Combine(installDir, AMQ_FOLDER);
            if (Directory.Exists(amqDir))
            {
                Directory.Delete(amqDir, true);
                m_logger?.Log("Deleted " + amqDir);
            }
        }

        public bool IsActiveMQServiceInstalled()
        {
            var state = CheckActiveMQ();
            // Any state other than these two is treated as installed, including stopped.
            return state != "NotInstalled" && state != "Unknown";
        }

        /// <summary>
        /// Sets the web console password of the user (admin when null) in jetty-realm.properties,
        /// whose lines are "user: password, role".
        /// </summary>
        public void SetNewCredentials(string confFile, string user, string password)
        {
            user = user ?? "admin";
            // ReadAllLines has already loaded the file, so the lazy Select can safely be written
            // back to the same path. With password "x", "admin: admin, admin" becomes "admin: x,
            // admin" and "admin:old" becomes "admin: x, admin". Leading spaces on a matched line
            // are dropped.
            var lines = File.ReadAllLines(confFile).Select(line =>
            {
                if (!line.TrimStart().StartsWith(user + ":"))
                {
                    return line;
                }
                var comma = line.IndexOf(',');
                return user + ": " + password + (comma >= 0 ? line.Substring(comma) : ", admin");
            });
            File.WriteAllLines(confFile, lines);
            m_logger?.Log("ActiveMQ web credentials set in " + confFile);
        }

        public void StopActiveMQService()
        {
            RunSc("stop " + SERVICE_NAME);
        }

        public void StartActiveMQService()
        {
            RunSc("start " + SERVICE_NAME);
        }

        /// <summary>
        /// The port of the broker's openwire transport connector in activemq.xml.
        /// </summary>
        public int GetActiveMQPort(string activeMqXmlPath)
        {
            var doc = new XmlDocument();
            doc.Load(activeMqXmlPath);
            foreach (XmlElement connector in doc.GetElementsByTagName("transportConnector"))
            {
                if (connector.GetAttribute("name") == "openwire")
                {
                    return new Uri(connector.GetAttribute("uri")).Port;
                }
            }
            throw new InvalidOperationException("No openwire transport connector in " + activeMqXmlPath);
        }

        private void RunSc(string arguments)
        {
            // A failing sc exit code is only logged, so callers continue either way.
            var exitCode = ProcessUtil.RunProcessCommandWaitForExit("sc", arguments);
            m_logger?.Log(string.Format("sc {0}: {1}", arguments, exitCode));
        }
    }
}
