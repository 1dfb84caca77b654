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
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.RemoveRange(store.Certificates.Find(findType, findValue, validOnly));
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Returns the first matching certificate, or null when there is none.
        /// </summary>
        public static X509Certificate2 GetServerPfxCertificateFromStore(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var found = store.Certificates.Find(findType, findValue, validOnly);
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
