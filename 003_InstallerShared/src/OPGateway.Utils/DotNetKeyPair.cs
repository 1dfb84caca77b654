namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// The gateway key pair as .NET uses it: the RSA public key as XML (ToXmlString(false)).
    /// </summary>
    public class DotNetKeyPair
    {
        public DotNetKeyPair(string publicKey)
        {
            PublicKey = publicKey;
        }

        public string PublicKey { get; private set; }
    }
}
