/*
 * Gives each type a logger that writes to standard error. GetLogger builds a new StandardErrorLog
 * per call, named by the type's simple name. Every level method passes its level tag to one Write
 * routine, which prints the entry. Loggers share no state, and no level is filtered out.
 */
using System;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// A named logger of the service.
    /// </summary>
    public interface ILog
    {
        void Debug(string message, Exception exception = null);

        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception exception = null);
    }

    /// <summary>
    /// Hands out the service's loggers. Every logger writes one line an entry to standard error.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            // Each call makes a fresh instance, so types with the same simple name in different
            // namespaces log under the same name.
            return new StandardErrorLog(type.Name);
        }

        private sealed class StandardErrorLog : ILog
        {
            private readonly string _Name;

            public StandardErrorLog(string name)
            {
                _Name = name;
            }

            public void Debug(string message, Exception exception = null)
            {
                Write("DEBUG", message, exception);
            }

            public void Info(string message)
            {
                Write("INFO", message, null);
            }

            public void Warn(string message)
            {
                Write("WARN", message, null);
            }

            public void Error(string message, Exception exception = null)
            {
                Write("ERROR", message, exception);
            }

            private void Write(string level, string message, Exception exception)
            {
                // The entry is local time with milliseconds, then level, logger name and message;
                // an exception is added after a space as its ToString text.
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_Name} - {message}{(exception == null ? string.Empty : " " + exception)}");
            }
        }
    }
}
