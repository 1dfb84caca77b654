// Stand-in for Certificate Manager: sign-in against accounts.txt (email;password;licence key;customers),
// sessions (files under sessions/, expired after SessionSeconds idle: fault 4002), customers, the version
// check, and certificates issued by its own CA (ca.key/ca.crt, made on first start).
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using Galbemex.Services.CloudLink.Library.Installer;
using Galbemex.Services.OPGateway.Shared;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CloudServices
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    internal class CertificateManager : ICertificateManagerService
    {
        private readonly SecureRandom m_random = new SecureRandom();
        private readonly string m_accountsFile;
        private readonly string m_sessionsDir;
        private readonly int m_sessionSeconds;
        private readonly string[] m_versions;
        private readonly AsymmetricKeyParameter m_caKey;
        private readonly X509Certificate m_caCert;

        public CertificateManager(string stateDir, int sessionSeconds, string[] versions)
        {
            m_accountsFile = Path.Combine(stateDir, "accounts.txt");
            if (!File.Exists(m_accountsFile))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"), m_accountsFile);
            }
            m_sessionsDir = Directory.CreateDirectory(Path.Combine(stateDir, "sessions")).FullName;
            m_sessionSeconds = sessionSeconds;
            m_versions = versions;

            string keyFile = Path.Combine(stateDir, "ca.key");
            string certFile = Path.Combine(stateDir, "ca.crt");
            if (!File.Exists(certFile))
            {
                AsymmetricCipherKeyPair pair = NewKeyPair();
                X509V3CertificateGenerator generator = Generator(new X509Name("CN=Galbemex Stand-in Root CA"), "CN=Galbemex Stand-in Root CA", pair.Public, 10);
                generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                WritePem(keyFile, pair.Private);
                WritePem(certFile, generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)));
                Console.WriteLine("Made CA in " + certFile);
            }
            using (StreamReader reader = File.OpenText(keyFile))
            {
                m_caKey = ((AsymmetricCipherKeyPair)new PemReader(reader).ReadObject()).Private;
            }
            using (StreamReader reader = File.OpenText(certFile))
            {
                m_caCert = (X509Certificate)new PemReader(reader).ReadObject();
            }
        }

        public string StartSession(string email, string password, string licenseKey)
        {
            string[] account = File.ReadAllLines(m_accountsFile).Where(l => !l.StartsWith("#")).Select(l => l.Split(';'))
                .FirstOrDefault(a => a.Length == 4 && string.Equals(a[0], email, StringComparison.OrdinalIgnoreCase) && a[1] == password && a[2] == (licenseKey ?? string.Empty));
            if (account == null)
            {
                throw Program.Fault("5006", "Could not sign in " + email + ": wrong email, password or licence key.");
            }
            string sessionId = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(m_sessionsDir, sessionId), account[0]);
            Console.WriteLine("StartSession " + email + ": " + sessionId);
            return sessionId;
        }

        public ODPCustomer[] GetCustomers(string sessionId)
        {
            return Customers(sessionId).Select(id => new ODPCustomer { Id = id }).ToArray();
        }

        public void EndSession(string sessionId)
        {
            Console.WriteLine("EndSession " + sessionId);
            File.Delete(Path.Combine(m_sessionsDir, Path.GetFileName(sessionId)));
        }

        public void CheckOpgVersion(string version)
        {
            Console.WriteLine("CheckOpgVersion " + version);
            if (!m_versions.Contains(version))
            {
                throw Program.Fault("4005", "Galbemex Cloud Gateway " + version + " is not supported.");
            }
        }

        public string[] GetRootCertificates()
        {
            return new[] { Convert.ToBase64String(m_caCert.GetEncoded()) };
        }

        public byte[] IssueClientCertificate(string sessionId, long customerId, string opgid, string publicKeyXml)
        {
            if (!Customers(sessionId).Contains(customerId))
            {
                throw Program.Fault("122", "CUSTOMERID has an invalid value.");
            }
            Console.WriteLine("Client certificate for " + opgid + ", customer " + customerId);
            return Issue("CN=" + opgid + ",O=Customer " + customerId, publicKeyXml);
        }

        public byte[] IssueServerCertificate(byte[] clientCertificate, string hostName, string publicKeyXml)
        {
            try
            {
                new X509CertificateParser().ReadCertificate(clientCertificate).Verify(m_caCert.GetPublicKey());
            }
            catch (Exception)
            {
                throw Program.Fault("4003", "The gateway certificate was not issued by Certificate Manager.");
            }
            Console.WriteLine("Server certificate for " + hostName);
            return Issue("CN=" + hostName, publicKeyXml);
        }

        private long[] Customers(string sessionId)
        {
            FileInfo session = new FileInfo(Path.Combine(m_sessionsDir, Path.GetFileName(sessionId ?? string.Empty)));
            if (!session.Exists || session.LastWriteTimeUtc.AddSeconds(m_sessionSeconds) < DateTime.UtcNow)
            {
                session.Refresh();
                if (session.Exists)
                {
                    session.Delete();
                }
                throw Program.Fault("4002", "The session has expired.");
            }
            session.LastWriteTimeUtc = DateTime.UtcNow;
            string email = File.ReadAllText(session.FullName);
            string[] account = File.ReadAllLines(m_accountsFile).Select(l => l.Split(';')).First(a => a[0] == email);
            return account[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
        }

        private byte[] Issue(string subject, string publicKeyXml)
        {
            XmlDocument key = new XmlDocument();
            key.LoadXml(publicKeyXml);
            RsaKeyParameters publicKey = new RsaKeyParameters(false,
                new BigInteger(1, Convert.FromBase64String(key.DocumentElement["Modulus"].InnerText)),
                new BigInteger(1, Convert.FromBase64String(key.DocumentElement["Exponent"].InnerText)));
            return Generator(m_caCert.SubjectDN, subject, publicKey, 2).Generate(new Asn1SignatureFactory("SHA256WITHRSA", m_caKey)).GetEncoded();
        }

        private X509V3CertificateGenerator Generator(X509Name issuer, string subject, AsymmetricKeyParameter publicKey, int years)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, m_random).Add(BigInteger.One));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(years));
            generator.SetPublicKey(publicKey);
            return generator;
        }

        internal static AsymmetricCipherKeyPair NewKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        internal static void WritePem(string path, object value)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                new PemWriter(writer).WriteObject(value);
            }
        }
    }
}
