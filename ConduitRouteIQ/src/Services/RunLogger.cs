using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Session logger: rolling session log in %AppData%\Roaming\ConduitRouteIQ\logs\ with a
    /// best-effort 30-day purge. Leveled (INFO/WARN/ERROR) + stack traces and a session issue
    /// counter. FAIL-SOFT: any IO failure disables the log; never throws into a caller.
    /// BeginSession resets state so a previous session's issues don't leak into the next one.
    /// </summary>
    public static class RunLogger
    {
        private const int KeepDays = 30;

        /// <summary>
        /// Once set, logging stays off until the next BeginSession clears it.
        /// </summary>
        private static bool _disabled;
        private static string _logFilePath;
        private static readonly List<string> _sessionIssues = new List<string>();
        private static readonly object _sync = new object();

        /// <summary>Exact path of the current session log.</summary>
        public static string LogFilePath { get { lock (_sync) { return _logFilePath; } } }
        public static int SessionIssueCount { get { lock (_sync) { return _sessionIssues.Count; } } }

        /// <summary>Issue texts recorded this session.</summary>
        public static List<string> GetSessionIssues()
        {
            // Returns a copy so callers can iterate without holding the lock.
            lock (_sync) { return new List<string>(_sessionIssues); }
        }

        public static void BeginSession(string productName, string context)
        {
            lock (_sync)
            {
                _sessionIssues.Clear();
                _disabled = false;
                // Until the path is set, and after any setup failure, Write drops every message.
                _logFilePath = null;
                try
                {
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                               "ConduitRouteIQ", "logs");
                    Directory.CreateDirectory(root);
                    // The name resolves to the second, so two sessions started in the same second
                    // append to one file.
                    _logFilePath = Path.Combine(root, "ConduitRouteIQ_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                    // Purge runs after the path is set. Its own failures are swallowed and never
                    // disable the log.
                    PurgeOldLogs(root);
                }
                catch { _disabled = true; _logFilePath = null; return; } // fail soft: proceed with no log
                string v;
                try { v = typeof(RunLogger).Assembly.GetName().Version.ToString(); } catch { v = "?"; }
                // Write is called while holding _sync. Write takes no lock itself, so every caller
                // must hold _sync.
                Write("INFO", "======== Session start: " + (productName ?? "ConduitRouteIQ") + " v" + v + " ========");
                if (!string.IsNullOrWhiteSpace(context)) Write("INFO", context);
            }
        }

        public static void Info(string message) { lock (_sync) { Write("INFO", message); } }
        public static void Warn(string message) { lock (_sync) { Write("WARN", message); } }
        public static void Error(string message) { lock (_sync) { Write("ERROR", message); } }
        public static void Error(string message, Exception ex)
        {
            lock (_sync) { Write("ERROR", message + (ex == null ? string.Empty
                : " | " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace)); }
        }

        /// <summary>Record a user/catch-level issue: appears in the log and the session-issue list.</summary>
        public static void Issue(string message, Exception ex = null)
        {
            lock (_sync)
            {
                // Issues are recorded even when the file log is disabled, so SessionIssueCount
                // still counts them.
                _sessionIssues.Add(message);
                Write("ERROR", message + (ex == null ? string.Empty
                    : " | " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace));
            }
        }

        /// <summary>
        /// Precondition: caller holds _sync. Any append failure disables the log for the rest of
        /// the session.
        /// </summary>
        private static void Write(string level, string message)
        {
            if (_disabled || _logFilePath == null)
                return;
            try
            {
                File.AppendAllText(_logFilePath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
                _disabled = true; // fail soft
            }
        }

        private static void PurgeOldLogs(string dir)
        {
            try
            {
                DateTime cutoff = DateTime.Now.AddDays(-KeepDays);
                // The pattern matches only this logger's files. Age is by last write time, e.g. 30
                // days means anything last written before this time a month ago is deleted.
                foreach (string f in Directory.GetFiles(dir, "ConduitRouteIQ_*.log"))
                    try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
            }
            catch { }
        }
    }
}
