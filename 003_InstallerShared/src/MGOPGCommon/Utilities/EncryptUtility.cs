using System;

namespace Galbemex.Services.MGOPGCommon.Shared.Utilities
{
    public static class EncryptUtility
    {
        public static string EncryptText(string publicKeyXml, string plainText) { throw new NotImplementedException(); }
    }
}
