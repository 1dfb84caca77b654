using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;
using System.Collections.Generic;

namespace Galbemex.Services.OPGateway.Utils
{
    public static class LsaWrapper
    {
        public static IList<string> GetRights(string accountName) { throw new NotImplementedException(); }
        public static void SetRight(string accountName, string privilegeName) { throw new NotImplementedException(); }
    }
}
