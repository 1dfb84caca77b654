using System;

namespace Galbemex.Services.MGOPGCommon.Shared
{
    /// <summary>
    /// The installer's logger; a message without a level is logged as Info.
    /// </summary>
    public interface ILibLogger : IBasicLibLogger
    {
        void Log(string message);

        void Log(LogLevel level, string message);

        void Log(string message, Exception exception);
    }
}
