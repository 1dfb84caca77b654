using System.Security.Cryptography.X509Certificates;

namespace Galbemex.Services.MGOPGCommon.Shared.Utilities
{
    /// <summary>
    /// Finds and removes the gateway's server certificates (issued to the machine name).
    /// </summary>
    public static class ServerCertificateManager
    {
        public static void DeleteServerPfxCertificateInStore(StoreName storeName, StoreLocation storeLocation, X509Certificate2 certificate)
        {
            CertificatesClass.DeleteCertificate(storeLocation, storeName, certificate);
        }

        public static void DeleteAllServerPfxCertificateFromStore(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly)
        {
            CertificatesClass.DeleteFound(storeName, storeLocation, findType, findValue, validOnly);
        }

        /// <summary>
        /// Returns the first matching certificate, or null when there is none.
        /// </summary>
        public static X509Certificate2 GetServerPfxCertificateFromStore(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly)
        {
            return CertificatesClass.FindFirst(storeName, storeLocation, findType, findValue, validOnly);
        }
    }
}
