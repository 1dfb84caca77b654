using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class DotNetKeyPair
    {
        public string PublicKey { get; private set; }
    }
}
