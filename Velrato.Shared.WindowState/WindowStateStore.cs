using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Velrato.Shared.WindowState
{
    // Explicit data contract: one record per window, identified by a stable
    // logical key. x/y/w/h are pixels in virtual-screen coordinates, so
    // multi-monitor negative coordinates are preserved exactly.
    [DataContract]
    public sealed class WindowStateRecord
    {
        [DataMember(Name = "key", Order = 0)] public string Key { get; set; }
        [DataMember(Name = "x", Order = 1)] public int X { get; set; }
        [DataMember(Name = "y", Order = 2)] public int Y { get; set; }
        [DataMember(Name = "w", Order = 3)] public int W { get; set; }
        [DataMember(Name = "h", Order = 4)] public int H { get; set; }
        [DataMember(Name = "maximized", Order = 5)] public bool Maximized { get; set; }
        [DataMember(Name = "dpi", Order = 6)] public int Dpi { get; set; }
        [DataMember(Name = "savedUtc", Order = 7)] public string SavedUtc { get; set; }
    }

    [DataContract]
    public sealed class WindowStateDocument
    {
        /// <summary>
        /// Files with a higher schema number are read as empty rather than half-understood. Put
        /// writes this value back.
        /// </summary>
        public const int CurrentSchema = 1;
        [DataMember(Name = "schema", Order = 0)] public int Schema { get; set; }
        [DataMember(Name = "items", Order = 1)] public List<WindowStateRecord> Items { get; set; }

        public WindowStateDocument()
        {
            Schema = CurrentSchema;
            Items = new List<WindowStateRecord>();
        }
    }

    // Value-only persistence. No WPF / Win32 dependency → unit-testable in
    // plain .NET without a STA/UI thread.
    //
    // Store = one JSON file: %APPDATA%\IQ\<product>\windowstate.json
    // Robustness rules:
    //   - each store instance is bound to one file path; there is no
    //     singleton lifetime and no dispose pattern;
    //   - atomic write: serialize to a unique temp, then File.Replace / Move;
    //   - in-process safe via a lock;
    //   - missing/corrupt/unsupported-schema file → empty document, never throw;
    //   - every operation returns null or does nothing on failure and
    //     NEVER throws to the caller.
    public sealed class WindowStateStore
    {
        // Path resolved eagerly at construction (from the product name) OR
        // supplied explicitly by the internal file-path constructor.
        private readonly string _path;

        /// <summary>
        /// A null or empty product maps to the "Shared" folder.
        /// </summary>
        public WindowStateStore(string product)
        {
            _path = DefaultPathFor(product);
        }

        // Internal: takes an absolute file path directly (no folder
        // derivation). The unused bool marker disambiguates the otherwise
        // identical (string) single-param signature; callers reach this only
        // through ForFile below.
        private WindowStateStore(string fullPath, bool unusedFullPathMarker)
        {
            _path = fullPath;
        }

        // Internal/test: an isolated store bound EXACTLY to the absolute file
        // path given, so each caller gets its own deterministic file instead
        // of the default %APPDATA% store.
        internal static WindowStateStore ForFile(string fullFilePath)
        {
            return new WindowStateStore(fullFilePath, true);
        }

        public string FilePath { get { return _path; } }

        public static string DefaultPathFor(string product)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "IQ",
                string.IsNullOrEmpty(product) ? "Shared" : product);
            return Path.Combine(dir, "windowstate.json");
        }

        /// <summary>
        /// This lock is static, so every store in the process shares it, whatever its file. It does
        /// nothing between processes.
        /// </summary>
        private static readonly object Gate = new object();

        // Returns the record for key, or null (never throws).
        public WindowStateRecord Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (Gate)
            {
                // There is no cache: each call re-reads the file, so writes by another process are
                // seen.
                WindowStateDocument doc = Load();
                for (int i = 0; i < doc.Items.Count; i++)
                {
                    WindowStateRecord r = doc.Items[i];
                    // The first match wins. Put keeps at most one record per key.
                    if (r != null && r.Key == key) return r;
                }
                return null;
            }
        }

        // Upserts by key, replaces the whole file atomically. No-throw.
        public void Put(WindowStateRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.Key)) return;
            lock (Gate)
            {
                WindowStateDocument doc = Load();
                // Null items are dropped here as well, so a damaged list is cleaned up on the next
                // write.
                doc.Items.RemoveAll(delegate(WindowStateRecord r)
                {
                    return r == null || r.Key == record.Key;
                });
                doc.Items.Add(record);
                doc.Schema = WindowStateDocument.CurrentSchema;
                Save(doc);
            }
        }

        private WindowStateDocument Load()
        {
            try
            {
                if (!File.Exists(_path))
                    return new WindowStateDocument();
                using (FileStream fs = File.OpenRead(_path))
                {
                    DataContractJsonSerializer ser =
                        new DataContractJsonSerializer(typeof(WindowStateDocument));
                    WindowStateDocument doc = ser.ReadObject(fs) as WindowStateDocument;
                    if (doc == null)
                        return new WindowStateDocument();
                    if (doc.Schema > WindowStateDocument.CurrentSchema)
                        return new WindowStateDocument();
                    // DataContract deserialization skips the constructor, so a file without
                    // "items" leaves Items null.
                    if (doc.Items == null)
                        doc.Items = new List<WindowStateRecord>();
                    return doc;
                }
            }
            catch
            {
                return new WindowStateDocument();
            }
        }

        private void Save(WindowStateDocument doc)
        {
            byte[] bytes;
            try
            {
                bytes = Serialize(doc);
            }
            catch
            {
                // Serialization of our own schema should not fail, but be safe.
                return;
            }

            string dir = Path.GetDirectoryName(_path);
            // The temp sits beside the target on the same volume, so Replace and Move stay atomic.
            // The GUID keeps concurrent writers from sharing one temp.
            string tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllBytes(tmp, bytes);

                // File.Replace needs an existing destination, hence the Move for the first write.
                if (File.Exists(_path))
                    File.Replace(tmp, _path, null);   // atomic swap, no backup
                else
                    File.Move(tmp, _path);             // atomic on same volume
            }
            catch
            {
                // On any failure the temp is removed and nothing is thrown.
                TryDelete(tmp);
            }
        }

        private static byte[] Serialize(WindowStateDocument doc)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(WindowStateDocument));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, doc);
                return ms.ToArray();
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
