using System;
using System.IO;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Last-used bend-tool parameter storage: the three tools' numeric inputs
    /// survive Revit sessions in a small JSON under %APPDATA%\ConduitRouteIQ.
    /// Strict no-op contract:
    ///  - a MISSING file is a normal first run → defaults silently;
    ///  - a CORRUPT or unreadable file is treated as absent → defaults silently;
    ///  - a WRITE failure (readonly disk, locked file, etc.) is SWALLOWED —
    ///    the tools keep working, nothing is lost beyond the memory;
    ///  - NO transaction ever touches this path.
    /// </summary>
    public static class BendToolSettingsStore
    {
        private static string SettingsDirectory
        {
            get
            {
                // This is the roaming application-data folder, so the file follows the Windows
                // user profile.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "ConduitRouteIQ");
            }
        }

        private static string SettingsFilePath
        {
            get { return Path.Combine(SettingsDirectory, "bendtools.json"); }
        }

        /// <summary>Load last-used settings, or compiled defaults per missing op.</summary>
        public static BendToolSettings LoadOrDefaults()
        {
            return LoadFrom(SettingsFilePath);
        }

        public static void Save(BendToolSettings settings)
        {
            SaveTo(SettingsFilePath, settings);
        }

        /// <summary>
        /// This is a read-modify-write of the whole file. A corrupt file loads as defaults, so it
        /// is overwritten with defaults plus this one operation.
        /// </summary>
        public static void SaveOperation(BendOperation op, BendOperationSettings value)
        {
            if (value == null) return;
            var all = LoadOrDefaults();
            all.Set(op, value);
            Save(all);
        }

        // ---- test-path variants (same contract, caller-supplied file) ----

        public static BendToolSettings LoadFrom(string path)
        {
            try
            {
                // An empty path is treated the same as a missing file.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return new BendToolSettings();   // first run: silent defaults
                string json = File.ReadAllText(path);
                // Any parse exception from FromJson falls through to the catch below and yields
                // defaults.
                return BendToolSettings.FromJson(json);
            }
            catch
            {
                // Unreadable file, locked handle, whatever — treat as absent.
                return new BendToolSettings();
            }
        }

        public static void SaveTo(string path, BendToolSettings settings)
        {
            // A null settings object or empty path writes nothing and raises nothing.
            if (string.IsNullOrEmpty(path) || settings == null) return;
            try
            {
                AtomicFile.WriteAllText(path, settings.ToJson());
            }
            catch
            {
                // Strict no-op on failure: swallow, keep working. Deliberately
                // NOT RunLogger.Error — a readonly disk must not spam the log.
            }
        }
    }
}
