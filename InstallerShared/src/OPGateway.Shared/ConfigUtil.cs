using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class ConfigUtil
    {
        /// <summary>
        /// Opens any .config file as an exe configuration; the caller saves it. A missing file
        /// throws, since OpenMappedExeConfiguration alone would give an empty configuration.
        /// </summary>
        public static System.Configuration.Configuration MapConfigFile(string configFilePath)
        {
            if (!File.Exists(configFilePath))
            {
                throw new FileNotFoundException("Config file not found", configFilePath);
            }
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Throws when the XPath finds no node or the node lacks the attribute.
        /// </summary>
        public static string GetElementAttribute(XmlDocument document, string xpath, string attributeName)
        {
            var attribute = document.SelectSingleNode(xpath)?.Attributes?[attributeName];
            if (attribute == null)
            {
                throw new InvalidOperationException(string.Format("No attribute {0} at {1}", attributeName, xpath));
            }
            return attribute.Value;
        }

        public static XmlDocument LoadConfigDocumentAsXML(string configFilePath)
        {
            var document = new XmlDocument();
            document.Load(configFilePath);
            return document;
        }
    }
}
