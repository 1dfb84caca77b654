using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class ModifyRegistry
    {
        public string SubKey { get; set; }
        public string Read(string valueName) { throw new NotImplementedException(); }
    }
}
