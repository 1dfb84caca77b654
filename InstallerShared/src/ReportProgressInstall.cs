using System.ComponentModel;
using InstallerInterfaces;

namespace InstallerShared
{
    public class ReportProgressInstall : IReportProgress
    {
        private readonly BackgroundWorker m_backgroundWorkerworker;

        /// <summary>
        /// With no worker, ReportProgress does nothing, so the same steps can run outside a
        /// BackgroundWorker.
        /// </summary>
        public ReportProgressInstall()
        {
            m_backgroundWorkerworker = null;
        }
        public ReportProgressInstall(BackgroundWorker worker)
        {
            m_backgroundWorkerworker = worker;
        }

        public void ReportProgress(int stepNo)
        {
            m_backgroundWorkerworker?.ReportProgress(stepNo);
        }
    }
}
