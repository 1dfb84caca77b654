using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public static class ActiveMQUtil
    {
        public static void DeleteQueue(string host, string port, string queueName) { throw new NotImplementedException(); }
    }
}
