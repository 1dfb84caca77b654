using System;
using System.Security.Cryptography.X509Certificates;

namespace Galbemex.Services.MGOPGCommon.Shared.Utilities
{
    public static class CertificatesClass
    {
        public static bool CertificateExists(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly) { throw new NotImplementedException(); }
        public static void DeleteCertificate(StoreLocation storeLocation, StoreName storeName, X509FindType findType, string findValue) { throw new NotImplementedException(); }
        public static void DeleteCertificate(StoreLocation storeLocation, StoreName storeName, X509Certificate2 certificate) { throw new NotImplementedException(); }
    }
}
