using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class OpgKeys
    {
        public OpgKeys(string opgid, string sshKeyPath) { throw new NotImplementedException(); }
        public string OPGID { get; private set; }
        public string OPGHostName { get; private set; }
        public string OPGMachineFullName { get; private set; }
        public DotNetKeyPair OPGDotNetKeyPair { get; private set; }
        public void SaveSSHPrivateKey(string filePath) { throw new NotImplementedException(); }
    }
}
