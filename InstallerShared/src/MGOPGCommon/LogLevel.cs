/*
 * Severity sent with each log entry through IBasicLibLogger.
 */
namespace Galbemex.Services.MGOPGCommon.Shared
{
    public enum LogLevel
    {
        Info,
        Error,
        Failure
    }
}
