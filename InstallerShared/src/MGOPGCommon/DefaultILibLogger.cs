using System;
using System.Globalization;

namespace Galbemex.Services.MGOPGCommon.Shared
{
    /// <summary>
    /// Writes each entry as one line on the console: time, level, message and the exception, if any.
    /// </summary>
    public class DefaultILibLogger : ILibLogger
    {
        public void Log(string message)
        {
            Log(LogLevel.Info, message, null);
        }

        public void Log(LogLevel level, string message)
        {
            Log(level, message, null);
        }

        public void Log(string message, Exception exception)
        {
            Log(LogLevel.Error, message, exception);
        }

        public void Log(LogLevel level, string message, Exception exception)
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, message);
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }
            Console.WriteLine(line);
        }
    }
}
