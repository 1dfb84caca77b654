using System;
using System.Xml;

namespace Galbemex.Services.MGOPGCommon.Shared.Exceptions
{
    /// <summary>
    /// An installer or service error with a numeric code. The message ID that users quote to support
    /// starts with that code; every layer that passes the error on appends its own code to it.
    /// A service sends it as the text of a fault (ToXml) and the client reads it back (LoadFromXml).
    /// </summary>
    [Serializable]
    public class IPPException : Exception
    {
        private const char MESSAGE_ID_SEPARATOR = '-';

        public string ErrorCode { get; private set; }
        public string Details { get; private set; }
        public string MessageID { get; private set; }

        public IPPException(string code, string msg)
            : this(code, msg, null)
        {
        }

        public IPPException(string code, string msg, string details)
            : base(msg)
        {
            ErrorCode = code;
            Details = details;
            MessageID = code;
        }

        /// <summary>
        /// The code at which the error started, before any layer appended its own.
        /// </summary>
        public string GetInitialCode()
        {
            return MessageID.Split(MESSAGE_ID_SEPARATOR)[0];
        }

        public void AddCodeToMessageID(string code)
        {
            MessageID = MessageID + MESSAGE_ID_SEPARATOR + code;
        }

        public string ToXml()
        {
            var doc = new XmlDocument();
            var root = doc.AppendChild(doc.CreateElement("IPPException"));
            root.AppendChild(doc.CreateElement("ErrorCode")).InnerText = ErrorCode ?? string.Empty;
            root.AppendChild(doc.CreateElement("MessageID")).InnerText = MessageID ?? string.Empty;
            root.AppendChild(doc.CreateElement("Message")).InnerText = Message;
            if (Details != null)
            {
                root.AppendChild(doc.CreateElement("Details")).InnerText = Details;
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Reads back the text that ToXml wrote; throws when the text is not such an error.
        /// </summary>
        public static IPPException LoadFromXml(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var root = doc.DocumentElement;
            if (root.Name != "IPPException" || root["ErrorCode"] == null || root["MessageID"] == null || root["Message"] == null)
            {
                throw new FormatException("The text does not hold an IPPException.");
            }
            return new IPPException(root["ErrorCode"].InnerText, root["Message"].InnerText, root["Details"]?.InnerText)
            {
                MessageID = root["MessageID"].InnerText
            };
        }

        public override string ToString()
        {
            return string.Format("IPPException {0} ({1}): {2}{3}{4}", ErrorCode, MessageID, base.ToString(),
                                 Details == null ? string.Empty : Environment.NewLine, Details);
        }
    }
}
