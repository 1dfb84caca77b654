namespace Galbemex.Services.CloudLink.Library.Installer
{
    /// <summary>
    /// The sign-in that starts a Certificate Manager session.
    /// </summary>
    public class CertificateRequest
    {
        public CertificateRequest(string email, string password)
        {
            Email = email;
            Password = password;
        }

        public string Email { get; private set; }
        public string Password { get; private set; }
        public string LicenseKey { get; set; }
    }
}
