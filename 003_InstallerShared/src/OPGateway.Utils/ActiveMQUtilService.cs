using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    public class ActiveMQUtilService
    {
        public ActiveMQUtilService() { throw new NotImplementedException(); }
        public ActiveMQUtilService(ILibLogger logger) { throw new NotImplementedException(); }
        public string OpenjreZip64 { get { throw new NotImplementedException(); } }
        public string CheckActiveMQ() { throw new NotImplementedException(); }
        public int ActivateActiveMQ(string preRequisitesDir, string installDir) { throw new NotImplementedException(); }
        public void CopyJREZip(string installDir, string preRequisitesDir) { throw new NotImplementedException(); }
        public void UninstallActiveMQ(string installDir) { throw new NotImplementedException(); }
        public bool IsActiveMQServiceInstalled() { throw new NotImplementedException(); }
        public void SetNewCredentials(string confFile, string user, string password) { throw new NotImplementedException(); }
        public void StopActiveMQService() { throw new NotImplementedException(); }
        public void StartActiveMQService() { throw new NotImplementedException(); }
        public int GetActiveMQPort(string activeMqXmlPath) { throw new NotImplementedException(); }
    }
}
