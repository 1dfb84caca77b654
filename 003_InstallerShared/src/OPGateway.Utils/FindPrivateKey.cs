using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class FindPrivateKey
    {
        public ILibLogger Logger { get; set; }
        public void SetOPGServerPrvKeyPermissions(string thumbprint) { throw new NotImplementedException(); }
        public void SetOPGClientPrvKeyPermissions(string opgid, string instName) { throw new NotImplementedException(); }
    }
}
