/*
 * Builds each line from local time to the millisecond, the level and the managed thread id, then
 * appends it to one file under a shared lock. The path is worked out on first use, and each write
 * creates the folder again before appending.
 */
using System;
using System.IO;
using System.Threading;

namespace OneNoteSearch.Logging
{
    /// <summary>
    /// Appends timestamped lines to %AppData%\OneNoteSearch\logs\onenotesearch.log. Every member
    /// swallows its own failures, so logging can never break the caller.
    /// </summary>
    internal static class Logger
    {
        private static readonly object Gate = new object();
        private static string _path;

        internal static string LogPath
        {
            get
            {
                // The path is computed once and cached; a thread that races the first call
                // computes the same string.
                return _path ?? (_path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "OneNoteSearch", "logs", "onenotesearch.log"));
            }
        }

        public static void Initialize()
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); }
            catch { }
        }

        public static void Info(string message) { Write("INFO", message); }

        public static void Warn(string message) { Write("WARN", message); }

        public static void Error(string message, Exception exception)
        {
            // The exception's ToString adds its type, message and stack trace after the message,
            // so an error entry can span several lines.
            Write("ERROR", exception == null ? message : message + ": " + exception);
        }

        private static void Write(string level, string message)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] ["
                    + Thread.CurrentThread.ManagedThreadId + "] " + message + Environment.NewLine;
                // The lock stops two threads in this process from appending at once, so their
                // lines do not interleave.
                lock (Gate)
                {
                    // The folder is recreated on every write, so the log still works if the folder
                    // was deleted after Initialize.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, line);
                }
            }
            catch { }
        }
    }
}
