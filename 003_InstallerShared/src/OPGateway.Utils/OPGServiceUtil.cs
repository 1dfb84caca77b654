using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;
using System.Collections.Generic;

namespace Galbemex.Services.OPGateway.Utils
{
    public class OPGServiceUtil
    {
        public OPGServiceUtil(ILibLogger logger) { throw new NotImplementedException(); }
        public string GetOPGLoggedOnAccount() { throw new NotImplementedException(); }
        public List<OPGInstance> GetOPGInstances() { throw new NotImplementedException(); }
    }
}
