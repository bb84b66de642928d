using System;
using System.IO;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunLookup;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// RunInspector per-project config store, keyed by the current Revit document.
    /// Why: the interactive runs-table config is the source of truth for a Source→Run.
    /// Each project gets its own grouping/rules; there are no global defaults.
    /// </summary>
    public static class RunInspectorProjectStore
    {
        private static string SettingsDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ConduitRouteIQ");
        private static string FilePath => Path.Combine(SettingsDirectory, "runinspector-projects.json");

        /// <summary>Project key = ProjectInfo.UniqueId (immutable across renames/saves). Falls back
        /// to PathName then Title so a genuinely unsaved template still gets a per-project key.</summary>
        public static string GetProjectKey(Document doc)
        {
            // A null document yields the empty key, which SaveConfigTo treats as "no key" and
            // skips writing.
            if (doc == null) return "";
            try
            {
                var pi = doc.ProjectInformation;
                if (pi != null && !string.IsNullOrEmpty(pi.UniqueId)) return "uid:" + pi.UniqueId;
            }
            catch { }
            // The path is lowercased so case variants of the same file share one key. The "uid:",
            // "path:" and "title:" prefixes keep the three key kinds from colliding.
            try { if (!string.IsNullOrEmpty(doc.PathName)) return "path:" + doc.PathName.ToLowerInvariant(); } catch { }
            try { return "title:" + doc.Title; } catch { }
            return "";
        }

        public static RunLookupConfig LoadConfig(string projectKey) => LoadConfigFrom(FilePath, projectKey);
        public static void SaveConfig(string projectKey, RunLookupConfig config) => SaveConfigTo(FilePath, projectKey, config);

        // Path-parameterized seams so a test can use a temp file and never touch the real store.
        public static RunLookupConfig LoadConfigFrom(string path, string projectKey)
        {
            try
            {
                // A missing file and a read or parse exception both come back as null, so callers
                // see "no config" and never an exception.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return RunInspectorProjectConfigMap.FromJson(File.ReadAllText(path)).Get(projectKey);
            }
            catch { return null; }
        }

        public static void SaveConfigTo(string path, string projectKey, RunLookupConfig config)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(projectKey) || config == null) return;
            try
            {
                // Read-modify-write keeps every other project's entry. If reading or parsing
                // throws, the catch skips the write and the file stays as it was.
                var map = File.Exists(path)
                    ? RunInspectorProjectConfigMap.FromJson(File.ReadAllText(path))
                    : new RunInspectorProjectConfigMap();
                map.Set(projectKey, config);
                AtomicFile.WriteAllText(path, map.ToJson());
            }
            catch { }
        }
    }
}
