using System.Messaging;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// A private MSMQ queue of this machine, .\private$\&lt;name&gt;.
    /// </summary>
    public class IppReceiveMsmqUtility
    {
        private readonly string m_queuePath;

        public IppReceiveMsmqUtility(string queueName)
        {
            m_queuePath = @".\private$\" + queueName;
        }

        public void DeleteQueue()
        {
            MessageQueue.Delete(m_queuePath);
        }
    }
}
