using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Utilities;
using Galbemex.Services.OPGateway.Utils;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace InstallerShared.Tests
{
    public class CertificateTests : IDisposable
    {
        private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static readonly string OpgidFile = Path.Combine(InstallerHostTestFramework.InstallerDataDir, "opgid-");
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "certtests-" + Guid.NewGuid().ToString("N"));
        private readonly string m_opgid = "opgtest" + Guid.NewGuid().ToString("N");
        private readonly List<X509Certificate2> m_certificates = new List<X509Certificate2>();
        private readonly string m_keyFile;

        public CertificateTests()
        {
            m_keyFile = Path.Combine(m_dir, "OpenSSH", "bin", "id_rsa1");
            Directory.CreateDirectory(Path.GetDirectoryName(m_keyFile));
            GlobalDataStore.Instance.Log = new DefaultILibLogger();
        }

        public void Dispose()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (var certificate in m_certificates)
            {
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
                // Mono keeps a stored private key as an XML key pair file.
                var modulus = "<Modulus>" + Convert.ToBase64String(((RSA)certificate.PublicKey.Key).ExportParameters(false).Modulus) + "</Modulus>";
                foreach (var file in KeyFiles().Where(f => File.ReadAllText(f).Contains(modulus)))
                {
                    File.Delete(file);
                }
            }
            store.Close();
            if (File.Exists(SslCertFile()))
            {
                File.WriteAllLines(SslCertFile(), File.ReadAllLines(SslCertFile()).Where(l => !m_certificates.Any(c => l.Contains(c.Thumbprint))));
            }
            if (File.Exists(OpgidFile) && File.ReadAllText(OpgidFile) == m_opgid)
            {
                File.Delete(OpgidFile);
            }
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void UninstallDeletesTheServerCertificateItsBindingAndTheOpgidFile()
        {
            var keys = NewKeys();
            new OpgKeys(m_opgid, keys).SaveSSHPrivateKey(m_keyFile);
            var pfxPath = Path.Combine(m_dir, "OPGCert.pfx");
            File.WriteAllBytes(pfxPath, Pfx(m_opgid, keys));
            File.WriteAllText(OpgidFile, m_opgid);
            var credentials = new OpgCredentials(m_opgid, pfxPath, m_keyFile);
            credentials.ServerPfxCertificate = new X509Certificate2(Pfx(credentials.OPGCertKeyPair.OPGMachineFullName, NewKeys()), string.Empty, X509KeyStorageFlags.Exportable);
            var thumbprint = Track(credentials.ServerPfxCertificate);
            credentials.AddServerPfxCertificateInStore(StoreName.My, StoreLocation.LocalMachine);
            Assert.True(credentials.BindServerCertWithHTTPSPort(55556));
            Assert.Contains("0.0.0.0:55556 " + thumbprint, File.ReadAllText(SslCertFile()));

            GlobalDataStore.Instance.UninstallDataProp = new UninstallData { Properties = new DiagProperties() };
            var uninstall = new UninstallOpgInstance(m_dir);
            Assert.True(uninstall.InitializedOK);
            uninstall.DeleteOPGServerCertificate();
            uninstall.DeleteOPGCertificate();

            Assert.False(CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindByThumbprint, thumbprint, false));
            Assert.DoesNotContain("0.0.0.0:55556 ", File.ReadAllText(SslCertFile()));
            Assert.False(File.Exists(OpgidFile));
        }

        [Fact]
        public void UpgradeAddsTheClientCertificateWithTheSshKeyAndItsPublicKeyEncryptsTheProxyPassword()
        {
            // Before the instance holds a certificate, the server certificate step finds no credentials.
            var noCredentials = new NewInstallData { InstallDir = m_dir, Properties = new DiagProperties() };
            noCredentials.GetServerCertificateWrapper();
            Assert.Equal("1", noCredentials.Properties.GetProperty("VCGNOCRED"));

            var keys = NewKeys();
            new OpgKeys(m_opgid, keys).SaveSSHPrivateKey(m_keyFile);
            File.WriteAllBytes(Path.Combine(m_dir, "cert_bytes"), SelfSigned(m_opgid, keys).GetEncoded());
            File.WriteAllText(Path.Combine(m_dir, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config"),
                "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"OPGID\" value=\"" + m_opgid + "\" /></appSettings></configuration>");
            var installData = new NewInstallData { InstallDir = m_dir, Properties = new DiagProperties() };

            var credentials = installData.WriteOPGInstanceCertificate(new OPGInstance(m_dir));

            Assert.Equal(m_opgid, credentials.OPGCertKeyPair.OPGID);
            Assert.Equal(m_opgid, File.ReadAllText(OpgidFile));
            var stored = ServerCertificateManager.GetServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgid, false);
            Track(stored);
            Assert.True(stored.HasPrivateKey);
            var publicKey = new X509Certificate2(credentials.Base64PublicCertificate).PublicKey.Key.ToXmlString(false);
            var encrypted = EncryptUtility.EncryptText(publicKey, "proxy pass");
            Assert.Equal("proxy pass", Encoding.UTF8.GetString(((RSA)stored.PrivateKey).Decrypt(Convert.FromBase64String(encrypted), RSAEncryptionPadding.Pkcs1)));
            Assert.Equal(string.Empty, EncryptUtility.EncryptText(publicKey, string.Empty));
        }

        [Fact]
        public void CertificateIsFoundBySubjectOrThumbprintAndAMissingOneIsNot()
        {
            var keys = NewKeys();
            new OpgKeys(m_opgid, keys).SaveSSHPrivateKey(m_keyFile);
            var certificate = new X509Certificate2(SelfSigned(m_opgid, keys).GetEncoded());
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            Track(certificate);

            Assert.True(CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgid, false));
            Assert.Equal(certificate.Thumbprint, ServerCertificateManager.GetServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindByThumbprint, certificate.Thumbprint, false).Thumbprint);
            Assert.Equal(certificate.Thumbprint, new X509Certificate2(new OpgCredentials(m_opgid, m_keyFile, StoreName.My, StoreLocation.LocalMachine).Base64PublicCertificate).Thumbprint);

            CertificatesClass.DeleteCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, m_opgid);

            Assert.False(CertificatesClass.CertificateExists(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            Assert.Null(ServerCertificateManager.GetServerPfxCertificateFromStore(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindBySubjectName, m_opgid, false));
            Assert.Throws<CryptographicException>(() => new OpgCredentials(m_opgid, m_keyFile, StoreName.My, StoreLocation.LocalMachine));
        }

        [Fact]
        public void KeyFileIsSavedAgainAsItWasReadAndOneThatDoesNotParseFails()
        {
            new OpgKeys(m_opgid, NewKeys()).SaveSSHPrivateKey(m_keyFile);
            var text = File.ReadAllText(m_keyFile);
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", text);
            var copy = Path.Combine(m_dir, "copy");
            new OpgKeys(m_opgid, m_keyFile).SaveSSHPrivateKey(copy);
            Assert.Equal(text, File.ReadAllText(copy));

            File.WriteAllText(m_keyFile, "not a key");
            Assert.Throws<InvalidDataException>(() => new OpgKeys(m_opgid, m_keyFile));
            File.WriteAllText(m_keyFile, "-----BEGIN RSA PRIVATE KEY-----\nAAAA\n-----END RSA PRIVATE KEY-----\n");
            Assert.Throws<InvalidDataException>(() => new OpgKeys(m_opgid, m_keyFile));
        }

        private string Track(X509Certificate2 certificate)
        {
            m_certificates.Add(certificate);
            return certificate.Thumbprint;
        }

        private static string SslCertFile()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("OPG_STUB_DIR") ?? "/tmp/opg-stubs", "sslcert.txt");
        }

        private static IEnumerable<string> KeyFiles()
        {
            return new[] { CommonData, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }
                .Select(d => Path.Combine(d, ".mono", "keypairs")).Where(Directory.Exists).SelectMany(Directory.GetFiles).ToList();
        }

        private static AsymmetricCipherKeyPair NewKeys()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            // Mono's store hands a stored key to BoringSSL padded to the .NET lengths, and BoringSSL
            // refuses it (HasPrivateKey false) when a part so padded starts with a zero byte: about one
            // key in ten. Only keys whose private exponent and CRT parts fill their lengths are used.
            while (true)
            {
                var keys = generator.GenerateKeyPair();
                var key = (RsaPrivateCrtKeyParameters)keys.Private;
                if (key.Exponent.BitLength > 1016 && new[] { key.DP, key.DQ, key.QInv }.All(part => part.BitLength > 504))
                {
                    return keys;
                }
            }
        }

        private static Org.BouncyCastle.X509.X509Certificate SelfSigned(string cn, AsymmetricCipherKeyPair keys)
        {
            var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            var name = new X509Name("CN=" + cn);
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(keys.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
        }

        private static byte[] Pfx(string cn, AsymmetricCipherKeyPair keys)
        {
            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(SelfSigned(cn, keys)) });
            using (var stream = new MemoryStream())
            {
                pkcs12.Save(stream, new char[0], new SecureRandom());
                return stream.ToArray();
            }
        }
    }
}
