using System;
using System.Security.Cryptography;
using System.Text;

namespace Galbemex.Services.MGOPGCommon.Shared.Utilities
{
    public static class EncryptUtility
    {
        /// <summary>
        /// RSA-encrypts (PKCS#1 v1.5) the UTF-8 text with the public key given as XML and returns it
        /// as base64. No text (no proxy password) gives an empty string.
        /// </summary>
        public static string EncryptText(string publicKeyXml, string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(plainText), false));
            }
        }
    }
}
