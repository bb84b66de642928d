/*
 * Holds the parameter-transfer settings: an enabled flag, an overwrite flag and a list of mapping
 * rows, stored as JSON through data-contract attributes. Deserialization, CreateDefault and Clone
 * all run Normalize. Normalize fills an empty row list with one row per built-in field and
 * otherwise appends whichever of Circuit, From or To is missing, so each of those three has a row.
 * The public constructor alone leaves Rows null. FromJson does not throw: blank, unreadable or
 * null input yields the default configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    [DataContract]
    public sealed class ParamMappingConfig
    {
        public const int CurrentSchemaVersion = 1;

        [DataMember(Order = 0)]
        public int SchemaVersion { get; set; }

        [DataMember(Order = 1)]
        public bool Enabled { get; set; }

        [DataMember(Order = 2)]
        public bool OverwriteExisting { get; set; }

        [DataMember(Order = 3)]
        public List<ParamMappingRow> Rows { get; set; }

        public ParamMappingConfig() { SetDefaults(); }

        /// <summary>
        /// The serializer does not run constructors, so defaults are set here before JSON members
        /// are applied; a member missing from the JSON keeps its default.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { SetDefaults(); }

        /// <summary>
        /// Runs after all members are read, so a saved config with no Rows, or an empty list, comes
        /// back with the built-in rows.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context) { Normalize(); }

        private void SetDefaults()
        {
            SchemaVersion = CurrentSchemaVersion;
            Enabled = false;
            OverwriteExisting = false;
            Rows = null;
        }

        private void Normalize()
        {
            // Example: an empty list gets Circuit, From and To in BuiltIn order. A list holding
            // only a From row skips the loop and has Circuit and then To appended, giving From,
            // Circuit, To.
            if (Rows == null) Rows = new List<ParamMappingRow>();

            if (Rows.Count == 0)
                foreach (SemanticField f in SemanticFields.BuiltIn)
                    Rows.Add(ParamMappingRow.ForField(f));

            EnsureBuiltIn(SemanticField.Circuit);
            EnsureBuiltIn(SemanticField.From);
            EnsureBuiltIn(SemanticField.To);
        }

        private void EnsureBuiltIn(SemanticField field)
        {
            // Null entries are skipped in the search but stay in the list.
            for (int i = 0; i < Rows.Count; i++)
                if (Rows[i] != null && Rows[i].Field == field) return;
            Rows.Add(ParamMappingRow.ForField(field));
        }

        public static ParamMappingConfig CreateDefault()
        {
            // The constructor leaves Rows null, so Normalize supplies the built-in rows.
            ParamMappingConfig c = new ParamMappingConfig();
            c.Normalize();
            return c;
        }

        /// <summary>
        /// Returns the same row objects, skipping nulls and rows that report themselves effectively
        /// empty.
        /// </summary>
        public List<ParamMappingRow> ActiveRows()
        {
            List<ParamMappingRow> r = new List<ParamMappingRow>();
            if (Rows == null) return r;
            foreach (ParamMappingRow row in Rows)
                if (row != null && !row.IsEffectivelyEmpty()) r.Add(row);
            return r;
        }

        public ParamMappingConfig Clone()
        {
            // Each row is copied through its own Clone, null rows are dropped, and Normalize then
            // restores any missing built-in field.
            ParamMappingConfig c = new ParamMappingConfig
            {
                SchemaVersion = SchemaVersion,
                Enabled = Enabled,
                OverwriteExisting = OverwriteExisting,
                Rows = new List<ParamMappingRow>()
            };
            if (Rows != null)
                foreach (ParamMappingRow r in Rows)
                    if (r != null) c.Rows.Add(r.Clone());
            c.Normalize();
            return c;
        }

        public string ToJson()
        {
            // Uses the serializer's default settings, not LicenseJson's date format.
            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(ParamMappingConfig));
            using (MemoryStream ms = new MemoryStream())
            {
                s.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static ParamMappingConfig FromJson(string json)
        {
            // Null or whitespace-only input is treated as having no saved config.
            if (string.IsNullOrWhiteSpace(json)) return CreateDefault();
            try
            {
                // A parse failure, or a JSON null that yields no object, also returns the default
                // config.
                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(ParamMappingConfig));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return (s.ReadObject(ms) as ParamMappingConfig) ?? CreateDefault();
            }
            catch { return CreateDefault(); }
        }
    }
}
