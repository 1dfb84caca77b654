using System;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    public class ProxyClientContext
    {
        public ProxyClientContext(Uri endpoint) { throw new NotImplementedException(); }
        public TimeSpan SendTimeout { get; set; }
    }
}
