/*
 * Finds and removes certificates in Windows certificate stores, opening the named store for each
 * call and closing it in finally, even when the operation throws. FindFirst and DeleteFound take
 * the store name before the location, while both public DeleteCertificate overloads take the
 * location first.
 */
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
            // True when FindFirst finds a match; with validOnly true, certificates that fail
            // validation do not count.
            return FindFirst(storeName, storeLocation, findType, findValue, validOnly) != null;
        }

        public static void DeleteCertificate(StoreLocation storeLocation, StoreName storeName, X509FindType findType, string findValue)
        {
            // Removes every match, not only the first, with validOnly false so that invalid
            // certificates are removed as well.
            DeleteFound(storeName, storeLocation, findType, findValue, false);
        }

        public static void DeleteCertificate(StoreLocation storeLocation, StoreName storeName, X509Certificate2 certificate)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                // Needs the store opened read-write, as done above.
                store.Remove(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// The first matching certificate, or null when there is none.
        /// </summary>
        internal static X509Certificate2 FindFirst(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var found = store.Certificates.Find(findType, findValue, validOnly);
                // When several certificates match, only the first is returned.
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }

        internal static void DeleteFound(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                // An empty match collection removes nothing, so finding no certificate is not an
                // error.
                store.RemoveRange(store.Certificates.Find(findType, findValue, validOnly));
            }
            finally
            {
                store.Close();
            }
        }
    }
}
