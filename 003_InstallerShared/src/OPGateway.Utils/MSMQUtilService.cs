using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class MSMQUtilService
    {
        public MSMQUtilService(ILibLogger logger) { throw new NotImplementedException(); }
        public void ActivateMSMQ() { throw new NotImplementedException(); }
        public string CheckMSMQ() { throw new NotImplementedException(); }
        public void StartMSMQService() { throw new NotImplementedException(); }
    }
}
