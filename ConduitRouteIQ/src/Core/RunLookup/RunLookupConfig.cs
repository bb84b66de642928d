using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// User-defined lookup table definition: ordered visible column definitions
    /// (one picker = one column), a project bend limit (degrees), and the
    /// project's pull-point rules.
    ///
    /// Serialized with DataContract + DataContractJsonSerializer so it can be saved and
    /// loaded as JSON.
    /// </summary>
    [DataContract]
    public sealed class RunLookupConfig
    {
        /// <summary>Format version. v2 adds <see cref="BendLimitDeg"/> + pull-point rules.</summary>
        public const int CurrentSchemaVersion = 2;

        /// <summary>
        /// Read back as stored; Normalize never changes it, and JSON without it loads as 0.
        /// </summary>
        [DataMember(Order = 0)] public int SchemaVersion { get; set; }

        /// <summary>Visible, user-picked column definitions, in decided display order.</summary>
        [DataMember(Order = 1)] public List<RunLookupColumnDef> Columns { get; set; }

        /// <summary>
        /// The project's bend limit in degrees (global, used for every lookup). Defaults
        /// to 360.
        /// </summary>
        [DataMember(Order = 2)] public double BendLimitDeg { get; set; }

        /// <summary>The project's pull-point rules (empty when no rule has been chosen).</summary>
        [DataMember(Order = 3)] public List<PullPointRule> PullPoints { get; set; }

        public RunLookupConfig()
        {
            SchemaVersion = CurrentSchemaVersion;
            Columns = new List<RunLookupColumnDef>();
            BendLimitDeg = BendLimitReview.DefaultLimitDeg;
            PullPoints = new List<PullPointRule>();
        }

        /// <summary>
        /// The data contract serializer skips the constructor, so missing members load as null or
        /// 0; this hook applies the defaults instead.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            Normalize();
        }

        /// <summary>Clamp/normalize the v2 fields after load. v1 JSON migrates cleanly here.</summary>
        public void Normalize()
        {
            if (Columns == null) Columns = new List<RunLookupColumnDef>();
            if (PullPoints == null) PullPoints = new List<PullPointRule>();
            // A missing value (0) or a negative one falls back to the default limit.
            if (BendLimitDeg <= 0) BendLimitDeg = BendLimitReview.DefaultLimitDeg;
            // Missing standard columns are appended after the user's columns in Circuit, From, To
            // order; existing ones keep their position.
            EnsureSemantic(SemanticField.Circuit);
            EnsureSemantic(SemanticField.From);
            EnsureSemantic(SemanticField.To);
        }

        private void EnsureSemantic(SemanticField f)
        {
            string sk = SemanticFields.KeyOf(f);
            foreach (RunLookupColumnDef c in Columns)
            {
                // Any column with the slot counts, hidden or not, so a hidden standard column is
                // never added again.
                if (c != null && c.Semantic == f) return;
            }
            // Key equals SemanticKey, so the Semantic property resolves back to this slot.
            Columns.Add(new RunLookupColumnDef
            {
                Key = sk,
                SemanticKey = sk,
                Label = SemanticFields.LabelOf(f),
                Param = ParamIdentity.None(),
                Visible = true
            });
        }

        /// <summary>Visible column descriptors for the lookup aggregator + grid.</summary>
        public List<LookupColumn> ToLookupColumns()
        {
            var list = new List<LookupColumn>();
            foreach (RunLookupColumnDef c in Columns)
            {
                // Null and hidden columns are dropped; display order is kept.
                if (c == null || !c.Visible) continue;
                list.Add(new LookupColumn
                {
                    Key = c.Key,
                    Label = c.EffectiveLabel(),
                    FullName = c.Param != null ? c.Param.DisplayName : null,
                    Semantic = c.Semantic,
                    Identity = c.Param
                });
            }
            return list;
        }

        /// <summary>Fresh config: Circuit/From/To, 360° bend limit, no pull-point rules.</summary>
        public static RunLookupConfig CreateDefault()
        {
            // The constructor leaves Columns empty; Normalize supplies Circuit, From and To.
            var c = new RunLookupConfig();
            c.Normalize();
            return c;
        }

        public string ToJson()
        {
            var serializer = new DataContractJsonSerializer(typeof(RunLookupConfig));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static RunLookupConfig FromJson(string json)
        {
            // Null or empty input gives defaults; whitespace or bad JSON fails parsing and also
            // gives defaults.
            if (string.IsNullOrEmpty(json)) return CreateDefault();
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(RunLookupConfig));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var cfg = serializer.ReadObject(ms) as RunLookupConfig;
                    if (cfg == null) return CreateDefault();
                    // Normalize already ran in OnDeserialized; a second run is harmless because
                    // EnsureSemantic only adds what is missing.
                    cfg.Normalize();
                    return cfg;
                }
            }
            catch
            {
                // Any read failure discards the payload and returns a fresh default config.
                return CreateDefault();
            }
        }
    }

    /// <summary>One configurable column definition a user has picked for the lookup table.</summary>
    [DataContract]
    public sealed class RunLookupColumnDef
    {
        /// <summary>
        /// Stable column key: the semantic key for Circuit/From/To, otherwise a key
        /// identifying the picked parameter.
        /// </summary>
        [DataMember(Order = 0)] public string Key { get; set; }

        /// <summary>Semantic key for Circuit/From/To, or null for an other param.</summary>
        [DataMember(Order = 1)] public string SemanticKey { get; set; }

        /// <summary>
        /// Header label shown and exported. Standard columns default to
        /// <see cref="ParamTransfer.SemanticFields.LabelOf"/>.
        /// </summary>
        [DataMember(Order = 2)] public string Label { get; set; }

        /// <summary>Fallback label used when <see cref="Label"/> is blank.</summary>
        [DataMember(Order = 3)] public string CustomLabel { get; set; }

        /// <summary>
        /// The constructor is skipped on load, so JSON without this member loads as hidden (false).
        /// </summary>
        [DataMember(Order = 4)] public bool Visible { get; set; }

        /// <summary>
        /// The picked run-parameter's identity (ParamTransfer), or <see cref="ParamIdentity.None"/>
        /// for a Circuit/From/To semantic column.
        /// </summary>
        [DataMember(Order = 5)] public ParamIdentity Param { get; set; }

        public RunLookupColumnDef()
        {
            Visible = true;
            Param = ParamIdentity.None();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            // Same as the config: the constructor is skipped on load, so Param is restored here.
            if (Param == null) Param = ParamIdentity.None();
        }

        /// <summary>The semantic slot, or <see cref="SemanticField.None"/> when SemanticKey is unset/unknown.</summary>
        public SemanticField Semantic { get { return SemanticFields.FromKey(SemanticKey); } }

        /// <summary>
        /// Effective header label: label → custom label → Param display name → standard label.
        /// </summary>
        public string EffectiveLabel()
        {
            if (!string.IsNullOrEmpty(Label)) return Label;
            if (!string.IsNullOrEmpty(CustomLabel)) return CustomLabel;
            if (Param != null && !string.IsNullOrEmpty(Param.DisplayName)) return Param.DisplayName;
            // Non-semantic column with no label and no parameter name.
            if (Semantic == SemanticField.None) return "(column)";
            return SemanticFields.LabelOf(Semantic);
        }
    }
}
