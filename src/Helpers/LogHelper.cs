/*
 * Appends timestamped lines to a single log file and drops any line whose level is below
 * CurrentLevel. A shared lock serializes the writes, so lines written from different threads do
 * not interleave. The folder is created before each append, so the first write works even when the
 * folder does not exist yet.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.Helpers
{
    /// <summary>
    /// Writes the lines at or above CurrentLevel to ElmeZa.log in the data folder. Called from any
    /// thread.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Ordered from least to most severe; the filter compares levels by this order.
        /// </summary>
        public enum LogLevel
        {
            Trace,
            Debug,
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// Info by default, so Trace and Debug lines are dropped until the level is lowered.
        /// </summary>
        public static LogLevel CurrentLevel { get; set; } = LogLevel.Info;

        private static readonly object fileLock = new object();
        /// <summary>
        /// Resolved once, when the class is first used.
        /// </summary>
        private static readonly string logFile = Path.Combine(DriverInstance.DefaultDataFolder, "ElmeZa.log");

        /// <summary>
        /// CallerMemberName supplies the calling member's name as the whole message.
        /// </summary>
        public static void Trace([CallerMemberName] string caller = "") => Write(LogLevel.Trace, caller);
        public static void Debug(string message) => Write(LogLevel.Debug, message);
        public static void Info(string message) => Write(LogLevel.Info, message);
        public static void Warning(string message) => Write(LogLevel.Warning, message);
        public static void Error(string message) => Write(LogLevel.Error, message);

        private static void Write(LogLevel level, string message)
        {
            if (level < CurrentLevel) return;
            // Only IOException is swallowed; other exceptions, such as
            // UnauthorizedAccessException, reach the caller.
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                    // Each line holds the local time to the millisecond, the level in brackets,
                    // and then the message.
                    File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException)
            {
                // A log line that cannot be written must not stop the program.
            }
        }
    }
}
