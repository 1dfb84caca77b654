/*
 * Deletes an ActiveMQ queue through the broker's Jolokia HTTP API and fails unless the reply
 * reports status 200.
 */
using System;
using System.IO;
using System.Net;

namespace Galbemex.Services.OPGateway.Utils
{
    public static class ActiveMQUtil
    {
        /// <summary>
        /// Removes a queue from the broker through its Jolokia management API (the broker MBean's
        /// removeQueue operation).
        /// </summary>
        public static void DeleteQueue(string host, string port, string queueName)
        {
            // Escaping keeps a queue name containing slashes or spaces a single path segment.
            var url = string.Format("http://{0}:{1}/api/jolokia/exec/org.apache.activemq:type=Broker,brokerName=localhost/removeQueue/{2}",
                host, port, Uri.EscapeDataString(queueName));
            var request = WebRequest.Create(url);
            // With no proxy, the request goes straight to the given host.
            request.Proxy = null;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var answer = reader.ReadToEnd();
                // This is a plain text match, so a reply formatted with a space after the colon
                // would count as a failure. An HTTP error status already makes GetResponse throw.
                if (!answer.Contains("\"status\":200"))
                {
                    throw new InvalidOperationException("ActiveMQ could not remove queue " + queueName + ": " + answer);
                }
            }
        }
    }
}
