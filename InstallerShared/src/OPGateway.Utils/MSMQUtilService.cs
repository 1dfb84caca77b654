/*
 * Enables the MSMQ server Windows feature with dism, then queries and starts the MSMQ service.
 * Activation throws on a real dism failure, while the sc start result is only logged.
 */
using System;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.OPGateway.Shared;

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
            var exitCode = ProcessUtil.RunProcessCommandWaitForExit("dism", "/Online /Enable-Feature /FeatureName:MSMQ-Server /All /NoRestart");
            m_logger?.Log("dism enable MSMQ-Server: " + exitCode);
            // 3010 means success with a restart required, and /NoRestart defers that restart.
            if (exitCode != 0 && exitCode != 3010)
            {
                throw new InvalidOperationException("dism could not enable the MSMQ feature, exit code " + exitCode);
            }
        }

        public string CheckMSMQ()
        {
            return ServiceCommand.QueryState(MSMQ_SERVICE, m_logger);
        }

        public void StartMSMQService()
        {
            // Starting an already running service gives a nonzero code, which is only logged, as
            // is any other failure.
            var exitCode = ProcessUtil.RunProcessCommandWaitForExit("sc", "start " + MSMQ_SERVICE);
            m_logger?.Log("sc start MSMQ: " + exitCode);
        }
    }
}
