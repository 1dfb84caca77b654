/*
 * The one logging call that takes a level, a message and an exception.
 */
using System;

namespace Galbemex.Services.MGOPGCommon.Shared
{
    public interface IBasicLibLogger
    {
        void Log(LogLevel level, string message, Exception exception);
    }
}
