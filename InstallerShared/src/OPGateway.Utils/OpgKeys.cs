using System;
using System.IO;
using System.Net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// The gateway's RSA key pair (the SSH key id_rsa1, also the key of its client certificate), its
    /// OPGID and the names of the machine it runs on; the server certificate is issued to
    /// OPGMachineFullName.
    /// </summary>
    public class OpgKeys
    {
        public OpgKeys(string opgid, string sshKeyPath)
            : this(opgid, ReadKeyPair(sshKeyPath))
        {
        }

        public OpgKeys(string opgid, AsymmetricCipherKeyPair keyPair)
        {
            OPGID = opgid;
            KeyPair = keyPair;
            OPGHostName = Dns.GetHostName();
            OPGMachineFullName = Dns.GetHostEntry(OPGHostName).HostName;
            OPGDotNetKeyPair = new DotNetKeyPair((RsaKeyParameters)keyPair.Public);
        }

        public string OPGID { get; private set; }
        public string OPGHostName { get; private set; }
        public string OPGMachineFullName { get; private set; }
        public DotNetKeyPair OPGDotNetKeyPair { get; private set; }
        public AsymmetricCipherKeyPair KeyPair { get; private set; }

        /// <summary>
        /// Writes the private key as PEM (PKCS#1), the form the OpenSSH client reads.
        /// </summary>
        public void SaveSSHPrivateKey(string filePath)
        {
            using (var writer = new StreamWriter(filePath, false))
            {
                new PemWriter(writer).WriteObject(KeyPair.Private);
            }
        }

        private static AsymmetricCipherKeyPair ReadKeyPair(string sshKeyPath)
        {
            var text = File.ReadAllText(sshKeyPath);
            object pem;
            try
            {
                pem = new PemReader(new StringReader(text)).ReadObject();
            }
            catch (Exception e)
            {
                throw new InvalidDataException("The key file " + sshKeyPath + " is not a valid PEM RSA private key.", e);
            }
            var keyPair = pem as AsymmetricCipherKeyPair;
            if (keyPair == null || !(keyPair.Private is RsaPrivateCrtKeyParameters))
            {
                throw new InvalidDataException("The key file " + sshKeyPath + " holds no RSA private key.");
            }
            return keyPair;
        }
    }
}
