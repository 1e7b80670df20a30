using System;
using System.IO;
using System.Text;

namespace Ralverio.Core
{
    /// <summary>
    /// Deliberately tiny, dependency-free logger — we only need it for diagnosing field issues
    /// where a waiter's PC silently stops alerting.
    /// </summary>
    public static class Log
    {
        public static void Info(string message)  { Write("INFO",  message); }
        public static void Warn(string message)  { Write("WARN",  message); }
        public static void Error(string message) { Write("ERROR", message); }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", message + " :: " + ex.GetType().Name + ": " + ex.Message);
        }

        public static string LogDir
        {
            // Logs live under the settings directory, so they follow wherever Settings.Dir points.
            get { return Path.Combine(Settings.Dir, "logs"); }
        }

        private static readonly object Gate = new object();
        private static DateTime _lastPrune = DateTime.MinValue;

        private static void Write(string level, string message)
        {
            // Local time is used both for the line stamp and for the daily file name, so files
            // roll over at local midnight.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message;

            // Console first — cheap, and visible under a debugger. Anything below must never throw
            // back into the caller, including this one.
            try { Console.WriteLine(line); } catch { }

            try
            {
                // The lock serialises appends from the realtime thread and the UI thread, and also
                // guards _lastPrune.
                lock (Gate)
                {
                    Directory.CreateDirectory(LogDir);
                    // One file per day, e.g. "ralverio-2024-05-01.log", which is the pattern
                    // PruneOldLogs matches.
                    string file = Path.Combine(LogDir, "ralverio-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                    File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
                    PruneOldLogs();
                }
            }
            catch { }
        }

        /// <summary>Keeps the logs folder from growing without bound (dates on disk, not in memory).</summary>
        private static void PruneOldLogs()
        {
            // Pruning runs at most once every 12 hours; the first write after start-up always
            // prunes, because _lastPrune starts at MinValue.
            if ((DateTime.UtcNow - _lastPrune).TotalHours < 12) return;
            _lastPrune = DateTime.UtcNow;

            try
            {
                foreach (var f in Directory.GetFiles(LogDir, "ralverio-*.log"))
                {
                    // A file is deleted once its last write is more than 14 days old.
                    if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14))
                        File.Delete(f);
                }
            }
            catch { }
        }
    }
}
