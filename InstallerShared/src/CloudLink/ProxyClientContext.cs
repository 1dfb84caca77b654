using System;
using System.ServiceModel;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    /// <summary>
    /// The endpoint and send timeout of a service; builds the BasicHttpBinding channel to it (transport
    /// security for https). The binding uses WebRequest.DefaultWebProxy, which HttpProxyHelper sets.
    /// </summary>
    public class ProxyClientContext
    {
        public ProxyClientContext(Uri endpoint)
        {
            Endpoint = endpoint;
            SendTimeout = TimeSpan.FromMinutes(1);
        }

        public Uri Endpoint { get; private set; }
        public TimeSpan SendTimeout { get; set; }

        internal ChannelFactory<T> CreateChannelFactory<T>()
        {
            BasicHttpBinding binding = new BasicHttpBinding(Endpoint.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
            {
                SendTimeout = SendTimeout,
                UseDefaultWebProxy = true
            };
            return new ChannelFactory<T>(binding, new EndpointAddress(Endpoint));
        }
    }
}
