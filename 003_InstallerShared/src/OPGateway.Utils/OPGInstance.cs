using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class OPGInstance
    {
        public OPGInstance(string instanceDir) { throw new NotImplementedException(); }
        public string InstanceDir { get; private set; }
        public string InstName { get; private set; }
        public string ServiceName { get { throw new NotImplementedException(); } }
        public string GetOPGConfigSettingValue(string key) { throw new NotImplementedException(); }
        public void GetOPGExeConfig() { throw new NotImplementedException(); }
        public void StopOPGInstance() { throw new NotImplementedException(); }
    }
}
