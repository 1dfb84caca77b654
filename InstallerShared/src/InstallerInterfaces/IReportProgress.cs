namespace InstallerInterfaces
{
    /// <summary>
    /// Receives the number of the install step that has been reached, for the installer's UI.
    /// </summary>
    public interface IReportProgress
    {
        void ReportProgress(int stepNo);
    }
}
