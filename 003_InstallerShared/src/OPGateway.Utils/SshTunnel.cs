using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public static class SshTunnel
    {
        public static ILibLogger Logger { get; set; }
        public static void KillSshLeftoverForAllProviders(string installDir) { throw new NotImplementedException(); }
        public static void ForOpenSSHTunnel(string preRequisitesDir, string installDir) { throw new NotImplementedException(); }
        public static void GetOpenSshClient(string installDir, string preRequisitesDir) { throw new NotImplementedException(); }
    }
}
