using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;
using System.Collections.Generic;

namespace Galbemex.Services.OPGateway.Utils
{
    public class OPGInstancesList
    {
        public OPGInstancesList() { throw new NotImplementedException(); }
        public OPGInstancesList(IEnumerable<OPGInstance> instances) { throw new NotImplementedException(); }
        public IEnumerable<OPGInstance> ListOPGInstances { get { throw new NotImplementedException(); } }
        public void DeserializeOPGInstanceList(string serialized) { throw new NotImplementedException(); }
        public string SerializeOPGInstanceList() { throw new NotImplementedException(); }
    }
}
