/*
 * A process-wide logger: GetLogger always returns one shared FileLog, whose Debug, Info and Warn
 * each append a line to a log file in the temp folder, made of a timestamp, the level and the
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Daldarix.Common.Base.Diagnostics
{
    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
    }

    // Appends each line to "<AppNameOverride or process name>.log" in the temp folder.
    public static class LogManager
    {
        private static readonly FileLog Instance = new FileLog();

        /// <summary>
        /// This is read on every write, so setting it after logging has begun sends later lines to
        /// another file; null falls back to the process name.
        /// </summary>
        public static string AppNameOverride { get; set; }

        public static ILog GetLogger()
        {
            return Instance;
        }

        private class FileLog : ILog
        {
            public void Debug(string message) { Write("DEBUG", message); }
            public void Info(string message) { Write("INFO", message); }
            public void Warn(string message) { Write("WARN", message); }

            private void Write(string level, string message)
            {
                string file = Path.Combine(Path.GetTempPath(), (AppNameOverride ?? Process.GetCurrentProcess().ProcessName) + ".log");
                lock (this)
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
