using System;
using System.IO;

namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// Severity of a logged event.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    /// <summary>
    /// Appends one line per event (time, level, source, message) to PHome.log in the current
    /// directory. One instance is shared by all callers.
    /// </summary>
    public class Logger
    {
        private const string LogFileName = "PHome.log";
        private static readonly Logger m_Instance = new Logger();
        private readonly object m_Lock = new object();

        private Logger()
        {
        }

        /// <summary>
        /// Returns the shared logger.
        /// </summary>
        public static Logger GetInstance()
        {
            return m_Instance;
        }

        /// <summary>
        /// Logs an event under the name of the given source type.
        /// </summary>
        public void LogEvent(Type source, LogLevel level, string message)
        {
            LogEvent(source.Name, level, message);
        }

        /// <summary>
        /// Appends one event line to PHome.log.
        /// </summary>
        public void LogEvent(string source, LogLevel level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}", DateTime.Now, level, source, message, Environment.NewLine);
            lock (m_Lock)
            {
                File.AppendAllText(LogFileName, line);
            }
        }
    }
}
