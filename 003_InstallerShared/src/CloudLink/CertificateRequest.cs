using System;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    public class CertificateRequest
    {
        public CertificateRequest(string email, string password) { throw new NotImplementedException(); }
        public string LicenseKey { get; set; }
    }
}
