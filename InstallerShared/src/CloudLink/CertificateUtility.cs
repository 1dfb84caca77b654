/*
 * Talks to Certificate Manager over WCF to sign in, list customers, fetch root certificates and
 * get the gateway's client and server certificates, making RSA keys locally with BouncyCastle so
 * that only public keys are sent. Every service call goes through Call, which shares one channel
 * factory across calls and drops it after any failure. Calls that need a session first go through
 * Session, which signs in once with CertificateReq and caches the id. CertificateReq must be set
 * before any session call; CloseSession ends the session on the service and CloseChannel releases
 * the factory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using Galbemex.Services.OPGateway.Utils;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    /// <summary>
    /// Certificate Manager client: a session started with CertificateReq, the customers, and the
    /// gateway's client and server certificates. A fault carrying an IPPException is thrown as that
    /// IPPException (4002 also drops the session, so the next call starts a new one); other WCF
    /// exceptions pass through.
    /// </summary>
    public class CertificateUtility
    {
        /// <summary>
        /// Version string that CheckOpgVersion sends to the service.
        /// </summary>
        private const string OPG_VERSION = "8.6";
        private readonly ProxyClientContext m_proxyClientContext;
        /// <summary>
        /// Created on the first Call and reused until a call fails or CloseChannel runs; null means
        /// the next Call builds a new one.
        /// </summary>
        private ChannelFactory<ICertificateManagerService> m_factory;
        /// <summary>
        /// Cached session id: null until Session signs in, and set back to null by CloseSession or
        /// a 4002 fault.
        /// </summary>
        private string m_sessionId;

        public CertificateUtility(ProxyClientContext proxyClientContext)
        {
            m_proxyClientContext = proxyClientContext;
        }

        public ILibLogger Logger { get; set; }
        public CertificateRequest CertificateReq { get; set; }

        public ODPCustomer[] GetCustomersList()
        {
            // GetCustomers needs a session, so Session may sign in on the same channel first; a
            // null reply becomes an empty array, so the log line and callers never see null.
            ODPCustomer[] customers = Call(cm => cm.GetCustomers(Session(cm))) ?? new ODPCustomer[0];
            Logger?.Log(" Got " + customers.Length + " customers");
            return customers;
        }

        public void CheckOpgVersion()
        {
            Call(cm =>
            {
                cm.CheckOpgVersion(OPG_VERSION);
                return 0;
            });
        }

        public List<string> GetRootCertificates()
        {
            return new List<string>(Call(cm => cm.GetRootCertificates()));
        }

        public void AddGalbemexRootCertificateInTrustedStore(X509Certificate2 rootCertificate)
        {
            // The machine-wide Trusted Root store, so the certificate counts as trusted for every
            // user of the machine; Close in finally releases the store even when Add throws.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(rootCertificate);
                Logger?.Log(" Added root certificate " + rootCertificate.Subject);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// A certificate for the gateway opgid (a new one if empty), with the key of the given pfx or a new key.
        /// </summary>
        public OpgCredentials GetCertificate(long customerId, string opgid, string certPath, string certPass)
        {
            // Loads or makes the key pair and OPGID first, then asks for a certificate for that
            // key.
            return GetCertificate(customerId, GetOPGCertKeyPair(opgid, certPath, certPass));
        }

        public OpgCredentials GetCertificate(long customerId, OpgKeys opgKeys)
        {
            // Only the public key, as XML, is sent; the private key stays in opgKeys and is paired
            // with the returned DER certificate in OpgCredentials.
            byte[] certificate = Call(cm => cm.IssueClientCertificate(Session(cm), customerId, opgKeys.OPGID, opgKeys.OPGDotNetKeyPair.PublicKey));
            Logger?.Log(" Got client certificate for " + opgKeys.OPGID);
            return new OpgCredentials(new X509Certificate2(certificate), opgKeys);
        }

        /// <summary>
        /// The given server pfx, or one for the gateway's machine name issued by Certificate Manager.
        /// </summary>
        public X509Certificate2 GetServerCertificate(OpgCredentials credentials, string pfxPath, string pfxPass)
        {
            // MachineKeySet puts the private key in the machine key store, PersistKeySet keeps it
            // stored after the object is gone, and Exportable lets it be exported again.
            const X509KeyStorageFlags flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable;
            if (!string.IsNullOrEmpty(pfxPath))
            {
                return new X509Certificate2(pfxPath, pfxPass, flags);
            }
            // With no pfx, a fresh key is made here and only its public half is sent; this call
            // starts no session.
            AsymmetricCipherKeyPair keyPair = NewRsaKeyPair();
            string publicKeyXml = new DotNetKeyPair((RsaKeyParameters)keyPair.Public).PublicKey;
            byte[] certificate = Call(cm => cm.IssueServerCertificate(credentials.Base64PublicCertificate, credentials.OPGCertKeyPair.OPGMachineFullName, publicKeyXml));
            // The DER reply is parsed with BouncyCastle and joined with the local private key into
            // one pfx certificate.
            return OpgCredentials.ToPfxCertificate(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificate), keyPair.Private);
        }

        /// <summary>
        /// The gateway's keys: the key of the given pfx or a new one; the OPGID given, or a new one.
        /// </summary>
        public OpgKeys GetOPGCertKeyPair(string opgid, string certPath, string certPass)
        {
            AsymmetricCipherKeyPair keyPair;
            if (!string.IsNullOrEmpty(certPath))
            {
                using (FileStream stream = File.OpenRead(certPath))
                {
                    // A null password is read as an empty one.
                    Pkcs12Store pfx = new Pkcs12Store(stream, (certPass ?? string.Empty).ToCharArray());
                    // The first alias that holds a private key is used; First throws when the pfx
                    // has none.
                    string alias = pfx.Aliases.Cast<string>().First(pfx.IsKeyEntry);
                    // The public key comes from that alias's certificate and the private key from
                    // its key entry.
                    keyPair = new AsymmetricCipherKeyPair(pfx.GetCertificate(alias).Certificate.GetPublicKey(), pfx.GetKey(alias).Key);
                }
            }
            else
            {
                keyPair = NewRsaKeyPair();
            }
            // A null or empty opgid gets a new GUID string, so each such call yields a different
            // gateway id.
            return new OpgKeys(string.IsNullOrEmpty(opgid) ? Guid.NewGuid().ToString() : opgid, keyPair);
        }

        public void CloseSession()
        {
            // No session was started, so nothing is ended and no channel is opened.
            if (m_sessionId == null)
            {
                return;
            }
            try
            {
                Call(cm =>
                {
                    cm.EndSession(m_sessionId);
                    return 0;
                });
            }
            finally
            {
                // Cleared even when EndSession throws, so a later session call signs in again
                // instead of reusing the ended id.
                m_sessionId = null;
            }
        }

        public void CloseChannel()
        {
            // Abort drops the factory at once without waiting on open channels; the next Call
            // creates a new one.
            m_factory?.Abort();
            m_factory = null;
        }

        /// <summary>
        /// The IPPException that the fault carries as its text, or null when it carries none.
        /// </summary>
        internal static IPPException IPPExceptionOf(FaultException e)
        {
            try
            {
                // LoadFromXml throws on text that is not XML or lacks the expected elements; that
                // becomes null, so the filter in Call lets the original FaultException through.
                return IPPException.LoadFromXml(e.Message);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static AsymmetricCipherKeyPair NewRsaKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // 2048-bit RSA keys seeded from BouncyCastle's SecureRandom.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        private string Session(ICertificateManagerService cm)
        {
            // Signs in only once; every later session call reuses the id until it is cleared.
            if (m_sessionId == null)
            {
                m_sessionId = cm.StartSession(CertificateReq.Email, CertificateReq.Password, CertificateReq.LicenseKey);
                Logger?.Log(" Started Certificate Manager session for " + CertificateReq.Email);
            }
            return m_sessionId;
        }

        private T Call<T>(Func<ICertificateManagerService, T> call)
        {
            if (m_factory == null)
            {
                m_factory = m_proxyClientContext.CreateChannelFactory<ICertificateManagerService>();
            }
            // A new channel for each call, from the shared factory.
            ICertificateManagerService channel = m_factory.CreateChannel();
            // Set only after the channel closed cleanly; any exception, including a fault turned
            // into an IPPException, leaves it false so finally drops the factory.
            bool done = false;
            try
            {
                T result = call(channel);
                ((IClientChannel)channel).Close();
                done = true;
                return result;
            }
            catch (FaultException e) when (IPPExceptionOf(e) is IPPException exception)
            {
                if (exception.GetInitialCode() == "4002")
                {
                    m_sessionId = null;
                }
                // Thrown in place of the fault, so callers see the IPPException with its code and
                // MessageID.
                throw exception;
            }
            finally
            {
                if (!done)
                {
                    CloseChannel();
                }
            }
        }
    }
}
