/*
 * Finds a certificate's private key file and grants read access to the NetworkService and
 * LocalService accounts. It looks up the first matching certificate in LocalMachine\My and
 * resolves the key file, first as a machine key container under CommonApplicationData and
 * otherwise as a Mono XML key pair whose modulus matches. It then adds two Allow rules to the
 * file's ACL. Every failure ends as a logged error, never an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Utilities;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// Grants the service accounts read access to the private key file of a certificate in the
    /// LocalMachine My store; failures are logged, not thrown.
    /// </summary>
    public class FindPrivateKey
    {
        public ILibLogger Logger { get; set; }

        public void SetOPGServerPrvKeyPermissions(string thumbprint)
        {
            SetPermissions(X509FindType.FindByThumbprint, thumbprint, "VCG server certificate " + thumbprint);
        }

        public void SetOPGClientPrvKeyPermissions(string opgid, string instName)
        {
            SetPermissions(X509FindType.FindBySubjectName, opgid, "VCG certificate " + opgid + " of instance '" + instName + "'");
        }

        private void SetPermissions(X509FindType findType, string findValue, string what)
        {
            try
            {
                // The server certificate is found by thumbprint and the client certificate by
                // subject name. Passing false presumably allows certificates that would not
                // validate.
                var certificate = CertificatesClass.FindFirst(StoreName.My, StoreLocation.LocalMachine, findType, findValue, false);
                var keyFile = certificate != null ? GetKeyFile(certificate) : null;
                if (keyFile == null)
                {
                    Logger?.Log(LogLevel.Error, " No private key file found for " + what);
                    return;
                }
                Logger?.Log(" Private key file for " + what + ": " + keyFile);
                var security = File.GetAccessControl(keyFile);
                // Both rules go into one security object and are written with a single
                // SetAccessControl call.
                foreach (var sid in new[] { WellKnownSidType.NetworkServiceSid, WellKnownSidType.LocalServiceSid })
                {
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.Read, AccessControlType.Allow));
                }
                File.SetAccessControl(keyFile, security);
                Logger?.Log(" Set private key permissions for " + what);
            }
            catch (Exception e)
            {
                // Exceptions from the lookup, key access or ACL change all end here, so the
                // install continues.
                Logger?.Log(LogLevel.Error, " Could not set private key permissions for " + what, e);
            }
        }

        private static string GetKeyFile(X509Certificate2 certificate)
        {
            if (!certificate.HasPrivateKey)
            {
                return null;
            }
            var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Only CSP-backed keys expose a container name. For other keys this is null, and the
            // path then names the MachineKeys folder itself, which File.Exists rejects.
            var container = (certificate.PrivateKey as ICspAsymmetricAlgorithm)?.CspKeyContainerInfo.UniqueKeyContainerName;
            var windowsFile = Path.Combine(commonData, @"Microsoft\Crypto\RSA\MachineKeys", container ?? string.Empty);
            if (File.Exists(windowsFile))
            {
                return windowsFile;
            }
            // Mono keeps key pairs as XML files under .mono/keypairs; the one holding this modulus.
            var modulus = "<Modulus>" + Convert.ToBase64String(((RSA)certificate.PublicKey.Key).ExportParameters(false).Modulus) + "</Modulus>";
            // Searches the machine-wide location and then the user profile, returning the first
            // XML file containing the certificate's base64 modulus, or null when there is none.
            return new[] { commonData, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }
                .Select(dir => Path.Combine(dir, ".mono", "keypairs"))
                .Where(Directory.Exists)
                .SelectMany(dir => Directory.GetFiles(dir, "*.xml"))
                .FirstOrDefault(file => File.ReadAllText(file).Contains(modulus));
        }
    }
}
