using System;
using System.Security.Cryptography.X509Certificates;

namespace Galbemex.Services.MGOPGCommon.Shared.Utilities
{
    public static class ServerCertificateManager
    {
        public static void DeleteServerPfxCertificateInStore(StoreName storeName, StoreLocation storeLocation, X509Certificate2 certificate) { throw new NotImplementedException(); }
        public static void DeleteAllServerPfxCertificateFromStore(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly) { throw new NotImplementedException(); }
        public static X509Certificate2 GetServerPfxCertificateFromStore(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue, bool validOnly) { throw new NotImplementedException(); }
    }
}
