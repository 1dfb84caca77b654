/*
 * Proxy connection values: whether a proxy is used, its address, port and account, with the
 * password kept both plain and encrypted.
 */
namespace Galbemex.Services.OPGateway.Shared
{
    public class ConnectionSettings
    {
        public bool UseProxy { get; set; }
        public string Ip { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string PasswordEncrypted { get; set; }
    }
}
