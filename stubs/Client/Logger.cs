// Replaces the client's Torritix.SupportAssist.Client.Logger: writes one line a message to standard error.
using System;

namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>
    /// Writes messages of one type.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Writes a debug message.
        /// </summary>
        void Debug(string message);

        /// <summary>
        /// Writes an information message.
        /// </summary>
        void Info(string message);

        /// <summary>
        /// Writes a warning.
        /// </summary>
        void Warning(string message);

        /// <summary>
        /// Writes an error.
        /// </summary>
        void Error(string message);
    }

    /// <summary>
    /// Hands out loggers.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Returns the logger of a type.
        /// </summary>
        public static ILogger GetLogger(Type type)
        {
            return new ConsoleErrorLogger(type.Name);
        }

        private class ConsoleErrorLogger : ILogger
        {
            private readonly string _typeName;

            public ConsoleErrorLogger(string typeName)
            {
                _typeName = typeName;
            }

            public void Debug(string message) => Write("DEBUG", message);

            public void Info(string message) => Write("INFO", message);

            public void Warning(string message) => Write("WARN", message);

            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_typeName}: {message}");
            }
        }
    }
}
