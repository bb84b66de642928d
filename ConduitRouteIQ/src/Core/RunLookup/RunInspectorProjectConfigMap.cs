/*
 * Stores one RunLookupConfig per string key as a list of Entry records, each holding that config
 * already serialized to JSON, and the whole map round-trips through DataContractJsonSerializer.
 * Get parses the stored JSON on every call, so each caller receives a separate object; Set
 * serializes the config and overwrites the first entry with the same key or appends a new one.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// Key → lookup config map, serialized as JSON. Each entry stores its config as a
    /// JSON string.
    /// </summary>
    [DataContract]
    public sealed class RunInspectorProjectConfigMap
    {
        [DataMember(Order = 0)]
        public List<Entry> Entries { get; set; }

        public RunInspectorProjectConfigMap()
        {
            Entries = new List<Entry>();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            // DataContract deserialization skips the constructor, so JSON without Entries would
            // otherwise leave the list null and make Get and Set throw.
            if (Entries == null) Entries = new List<Entry>();
        }

        public RunLookupConfig Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (Entry e in Entries)
            {
                // Keys match by ordinal string equality, the first match wins, and unreadable
                // entry JSON comes back as a default config, not null.
                if (e != null && e.Key == key)
                    return RunLookupConfig.FromJson(e.Json);
            }
            return null;
        }

        public void Set(string key, RunLookupConfig config)
        {
            // A blank key or null config is ignored without any error.
            if (string.IsNullOrEmpty(key) || config == null) return;
            string json = config.ToJson();
            foreach (Entry e in Entries)
            {
                if (e != null && e.Key == key)
                {
                    e.Json = json;
                    return;
                }
            }
            Entries.Add(new Entry { Key = key, Json = json });
        }

        public string ToJson()
        {
            var serializer = new DataContractJsonSerializer(typeof(RunInspectorProjectConfigMap));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static RunInspectorProjectConfigMap FromJson(string json)
        {
            // Empty text and any parse failure both give an empty map, so unreadable JSON drops
            // every entry instead of throwing.
            if (string.IsNullOrEmpty(json)) return new RunInspectorProjectConfigMap();
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(RunInspectorProjectConfigMap));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var obj = serializer.ReadObject(ms) as RunInspectorProjectConfigMap;
                    return obj ?? new RunInspectorProjectConfigMap();
                }
            }
            catch
            {
                return new RunInspectorProjectConfigMap();
            }
        }

        [DataContract]
        public sealed class Entry
        {
            [DataMember(Order = 0)]
            public string Key { get; set; }

            [DataMember(Order = 1)]
            public string Json { get; set; }
        }
    }
}
