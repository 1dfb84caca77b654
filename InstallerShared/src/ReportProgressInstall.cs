/*
 * Adapts IReportProgress to a BackgroundWorker: ReportProgress forwards each step number to the
 * worker, and with the parameterless constructor or a null worker every call does nothing.
 */
using System.ComponentModel;
using InstallerInterfaces;

namespace InstallerShared
{
    public class ReportProgressInstall : IReportProgress
    {
        private readonly BackgroundWorker m_backgroundWorker;

        public ReportProgressInstall()
        {
            m_backgroundWorker = null;
        }
        public ReportProgressInstall(BackgroundWorker worker)
        {
            m_backgroundWorker = worker;
        }

        public void ReportProgress(int stepNo)
        {
            m_backgroundWorker?.ReportProgress(stepNo);
        }
    }
}
