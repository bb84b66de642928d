using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Velrato.Shared.WindowState;

namespace Velrato.Shared.UI
{
    /// <summary>
    /// Compatibility facade over <see cref="WindowStateManager"/>.
    /// <see cref="SaveBounds"/> delegates to the canonical store, and
    /// <see cref="RestoreBounds"/> reads the canonical store after migrating
    /// the caller's legacy dialogs.json entry on a cold miss, so a geometry
    /// saved before the migration still applies.
    /// </summary>
    public static class IqSettings
    {
        /// <summary>Remember a form's normal-state bounds and maximized flag under
        /// its stable context key. Swallows I/O errors — losing a geometry is never
        /// worth breaking the workflow.</summary>
        public static void SaveBounds(string scope, string key, Form form)
        {
            // A null form or empty key saves nothing. A null or empty scope still saves, under the
            // "Shared" prefix.
            if (form == null || string.IsNullOrEmpty(key)) return;
            WindowStateManager.Save(form, ComposeKey(scope, key));
        }

        /// <summary>Apply remembered bounds to a not-yet-loaded form. Must be called
        /// before Show/ShowDialog. Returns false when there is nothing valid to
        /// apply — the caller keeps the shell size. Reads the canonical store,
        /// migrating a legacy dialogs.json entry on a cold miss.</summary>
        public static bool RestoreBounds(string scope, string key, Form form)
        {
            if (form == null || string.IsNullOrEmpty(key)) return false;
            string scoped = ComposeKey(scope, key);
            // Import runs before Restore so that a legacy entry copied in here is applied on this
            // same call.
            TryImportLegacy(scope, key, scoped);
            return WindowStateManager.Restore(form, scoped);
        }

        /// <summary>
        /// Null and empty scopes both map to "Shared", so they share keys and the legacy folder
        /// with an explicit "Shared" scope.
        /// </summary>
        private static string ScopeOf(string scope) => string.IsNullOrEmpty(scope) ? "Shared" : scope;

        /// <summary>
        /// For example, scope null and key "Export" give "Shared.Export".
        /// </summary>
        private static string ComposeKey(string scope, string key) => ScopeOf(scope) + "." + key;

        /// <summary>Guards the one-time legacy migration within this process.</summary>
        private static readonly object MigrationGate = new object();

        /// <summary>One-time migration of a caller's legacy dialogs.json entry into
        /// the canonical per-key store under the composed key, so geometry saved
        /// before the migration still applies on the first cold Restore.</summary>
        private static void TryImportLegacy(string scope, string legacyKey, string composedKey)
        {
            try
            {
                WindowStateStore store = WindowStateManager.StoreFor(composedKey);
                // This unlocked check keeps the common warm path free of the gate.
                if (store.Get(composedKey) != null) return;     // canonical store already holds it
                lock (MigrationGate)
                {
                    // Re-checked under the lock because another thread may have imported the key
                    // between the first check and taking the gate.
                    if (store.Get(composedKey) != null) return;
                    Store legacy = LoadLegacy(scope);
                    // The serializer does not run field initializers, so Items is null when the
                    // JSON lacks it.
                    List<Bounds> items = legacy.Items;
                    if (items == null) return;
                    // The legacy file is keyed by the bare key, not the composed one. On duplicate
                    // keys the first entry wins.
                    Bounds b = items.FirstOrDefault(i => i != null && i.Key == legacyKey);
                    // A zero or negative size counts as no entry, so the caller keeps its shell
                    // size.
                    if (b == null || b.W <= 0 || b.H <= 0) return;
                    // Legacy entries carry no DPI, so the record is stamped with 96, the DPI the
                    // spacing constants assume.
                    store.Put(new WindowStateRecord
                    {
                        Key = composedKey, X = b.X, Y = b.Y, W = b.W, H = b.H,
                        Maximized = b.Maximized, Dpi = 96, SavedUtc = DateTime.UtcNow.ToString("o"),
                    });
                }
            }
            catch
            {
                // Best-effort migration: the caller keeps its default size if the
                // legacy geometry is unreadable or the canonical write fails.
            }
        }

        /// <summary>
        /// Member names are the JSON field names in existing dialogs.json files. Renaming one stops
        /// that field from being read.
        /// </summary>
        [DataContract]
        public sealed class Bounds
        {
            [DataMember] public string Key;
            [DataMember] public int X, Y, W, H;
            [DataMember] public bool Maximized;
        }

        [DataContract]
        public sealed class Store
        {
            [DataMember] public List<Bounds> Items = new List<Bounds>();
        }

        /// <summary>
        /// One legacy file per scope folder under the roaming application data folder.
        /// </summary>
        private static string LegacyPath(string scope) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "IQ", ScopeOf(scope), "dialogs.json");

        private static Store LoadLegacy(string scope)
        {
            try
            {
                string p = LegacyPath(scope);
                if (!File.Exists(p)) return new Store();
                using (FileStream fs = File.OpenRead(p))
                    return (Store)new DataContractJsonSerializer(typeof(Store)).ReadObject(fs) ?? new Store();
            }
            catch
            {
                // An unreadable legacy file must not block the canonical restore.
                return new Store();
            }
        }
    }
}
