using System;
using System.IO;
using System.Text;
using Galbemex.Services.OPGateway.Shared;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;

namespace Galbemex.Services.OPGateway.Utils
{
    public static class HttpProxyHelper
    {
        private const string ConfigFileName = "Galbemex.Services.OPGateway.OPGatewayService.exe.Config";
        private const string SshKeyFile = @"OpenSSH\bin\id_rsa1";
        private static readonly byte[] m_aditionalEntropy = { 71, 97, 108, 80, 114, 111, 120, 121, 51, 9, 27, 4 };

        /// <summary>
        /// The entropy that protects the proxy password with DPAPI, the same for Protect and Unprotect.
        /// </summary>
        public static byte[] AditionalEntropy
        {
            get { return m_aditionalEntropy; }
        }

        /// <summary>
        /// The PROXY* appSettings of the gateway service config in installDir, or null when the
        /// config or its PROXYISUSED key is missing. PROXYPASSWORDENCRYPTED was RSA-encrypted
        /// (PKCS#1, base64) with the gateway's public key, so Password is decrypted with the
        /// private key in installDir\OpenSSH\bin\id_rsa1.
        /// </summary>
        public static ConnectionSettings ReadProxyValues(string installDir)
        {
            var configPath = Path.Combine(installDir, ConfigFileName);
            if (!File.Exists(configPath))
            {
                return null;
            }
            var settings = ConfigUtil.MapConfigFile(configPath).AppSettings.Settings;
            if (settings["PROXYISUSED"] == null)
            {
                return null;
            }
            bool.TryParse(settings["PROXYISUSED"].Value, out var isUsed);
            var connectionSettings = new ConnectionSettings
            {
                UseProxy = isUsed,
                Ip = settings["PROXYIP"]?.Value,
                Port = settings["PROXYPORT"]?.Value,
                User = settings["PROXYUSER"]?.Value,
                PasswordEncrypted = settings["PROXYPASSWORDENCRYPTED"]?.Value
            };
            if (!string.IsNullOrEmpty(connectionSettings.PasswordEncrypted))
            {
                connectionSettings.Password = DecryptText(Path.Combine(installDir, SshKeyFile), connectionSettings.PasswordEncrypted);
            }
            return connectionSettings;
        }

        private static string DecryptText(string privateKeyFile, string encryptedText)
        {
            AsymmetricKeyParameter privateKey;
            using (var reader = File.OpenText(privateKeyFile))
            {
                var pem = new PemReader(reader).ReadObject();
                privateKey = pem is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter)pem;
            }
            var cipher = new Pkcs1Encoding(new RsaEngine());
            cipher.Init(false, privateKey);
            var encrypted = Convert.FromBase64String(encryptedText);
            return Encoding.UTF8.GetString(cipher.ProcessBlock(encrypted, 0, encrypted.Length));
        }
    }
}
