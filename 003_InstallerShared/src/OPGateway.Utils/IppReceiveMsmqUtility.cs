using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class IppReceiveMsmqUtility
    {
        public IppReceiveMsmqUtility(string queueName) { throw new NotImplementedException(); }
        public void DeleteQueue() { throw new NotImplementedException(); }
    }
}
