using System.Security.Cryptography.X509Certificates;

namespace Galbemex.Services.MGOPGCommon.Shared.Utilities
{
    /// <summary>
    /// Looks up and removes certificates in a certificate store.
    /// </summary>
    public static class CertificatesClass
    {
        public static bool CertificateExists(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(findType, findValue, validOnly).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }

        public static void DeleteCertificate(StoreLocation storeLocation, StoreName storeName, X509FindType findType, string findValue)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.RemoveRange(store.Certificates.Find(findType, findValue, false));
            }
            finally
            {
                store.Close();
            }
        }

        public static void DeleteCertificate(StoreLocation storeLocation, StoreName storeName, X509Certificate2 certificate)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Remove(certificate);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
