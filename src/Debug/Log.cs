/*
 * Writes timestamped, level-tagged lines to standard error, filtered by the settable Level.
 */
using System;

namespace Shared.Debug
{
    /// <summary>
    /// Process-wide log to standard error. One lock keeps lines from different threads whole.
    /// </summary>
    public static class Log
    {
        private static readonly object Lock = new object();

        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            // The enum order does the filtering: with Level Info (3), Debug (4) and Trace (5) are
            // skipped, while Warn (2) is written.
            if (level > Level)
            {
                return;
            }

            // Uses the thread's name, or its managed id when the thread has no name.
            var thread = System.Threading.Thread.CurrentThread.Name ?? System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            lock (Lock)
            {
                // The level is padded to five characters, so INFO and WARN line up with ERROR,
                // FATAL, DEBUG and TRACE.
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{thread}] {message}");
            }
        }
    }
}
