using System;
using System.Xml;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class ConfigUtil
    {
        public static System.Configuration.Configuration MapConfigFile(string configFilePath) { throw new NotImplementedException(); }
        public static string GetElementAttribute(XmlDocument document, string xpath, string attributeName) { throw new NotImplementedException(); }
        public static XmlDocument LoadConfigDocumentAsXML(string configFilePath) { throw new NotImplementedException(); }
    }
}
