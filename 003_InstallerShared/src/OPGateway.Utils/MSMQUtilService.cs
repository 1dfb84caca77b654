using System;
using Galbemex.Services.MGOPGCommon.Shared;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// The MSMQ Windows feature and its service: enabled through dism, state and start through sc.
    /// </summary>
    public class MSMQUtilService
    {
        private const string MSMQ_SERVICE = "MSMQ";
        private readonly ILibLogger m_logger;

        public MSMQUtilService(ILibLogger logger)
        {
            m_logger = logger;
        }

        public void ActivateMSMQ()
        {
            string output;
            var exitCode = ServiceCommand.Run("dism", "/Online /Enable-Feature /FeatureName:MSMQ-Server /All /NoRestart", out output);
            m_logger?.Log("dism MSMQ-Server: " + exitCode + " " + output.Trim());
            if (exitCode != 0 && exitCode != 3010)
            {
                throw new InvalidOperationException("dism could not enable the MSMQ feature: " + output);
            }
        }

        public string CheckMSMQ()
        {
            try
            {
                return ServiceCommand.QueryState(MSMQ_SERVICE);
            }
            catch (Exception e)
            {
                m_logger?.Log(LogLevel.Error, "Could not query the MSMQ service", e);
                return "Unknown";
            }
        }

        public void StartMSMQService()
        {
            string output;
            var exitCode = ServiceCommand.Run("sc", "start " + MSMQ_SERVICE, out output);
            m_logger?.Log("sc start MSMQ: " + exitCode);
        }
    }
}
