using System;
using System.IO;
using ConduitRouteIQ.Core.RunLookup;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Persistence for the Run Lookup picker UI options. Stored as JSON under
    /// %APPDATA%\ConduitRouteIQ\runlookup.json so the settings survive across
    /// Revit sessions.
    /// </summary>
    public static class RunLookupUiStore
    {
        private static string SettingsDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ConduitRouteIQ");

        private static string SettingsFilePath =>
            Path.Combine(SettingsDirectory, "runlookup.json");

        public static RunLookupUiSettings LoadOrDefaults()
        {
            return LoadFrom(SettingsFilePath);
        }

        public static void Save(RunLookupUiSettings settings)
        {
            SaveTo(SettingsFilePath, settings);
        }

        /// <summary>Path-explicit load, for tests.</summary>
        public static RunLookupUiSettings LoadFrom(string path)
        {
            try
            {
                // A null or empty path or a missing file yields defaults instead of an error, so
                // the first run works before any file exists.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return new RunLookupUiSettings();
                string txt = File.ReadAllText(path);
                return RunLookupUiSettings.FromJson(txt);
            }
            catch
            {
                // Any read or parse failure also yields defaults, with nothing logged. The
                // unreadable file stays on disk until a later save replaces it.
                return new RunLookupUiSettings();
            }
        }

        /// <summary>Path-explicit save, for tests.</summary>
        public static void SaveTo(string path, RunLookupUiSettings settings)
        {
            // A missing path or null settings makes this a silent no-op, so callers need no guard.
            if (string.IsNullOrEmpty(path) || settings == null) return;
            try
            {
                AtomicFile.WriteAllText(path, settings.ToJson());
            }
            catch
            {
                // Settings persist failure is non-fatal. Caller already
                // has the in-memory settings to use this run.
            }
        }
    }
}
