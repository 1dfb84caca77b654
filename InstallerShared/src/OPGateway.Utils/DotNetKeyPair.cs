using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// The gateway key pair as .NET uses it: the RSA public key as XML (ToXmlString(false)).
    /// </summary>
    public class DotNetKeyPair
    {
        public DotNetKeyPair(RsaKeyParameters publicKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters(publicKey));
                PublicKey = rsa.ToXmlString(false);
            }
        }

        public string PublicKey { get; private set; }
    }
}
