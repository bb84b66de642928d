using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    // Parameter Mapping Config
    [DataContract]
    public sealed class ParamMappingRow
    {
        [DataMember(Order = 0)]
        public string SemanticKey { get; set; }     // a SemanticFields key or "Custom". Never null (defaulted below).

        [DataMember(Order = 1)]
        public string CustomLabel { get; set; }     // grid label, meaningful only when SemanticKey == "Custom"

        [DataMember(Order = 2)]
        public ParamIdentity Source { get; set; }

        [DataMember(Order = 3)]
        public ParamIdentity DestConduit { get; set; }

        [DataMember(Order = 4)]
        public ParamIdentity DestFitting { get; set; }

        [DataMember(Order = 5)]
        public ParamIdentity DestRun { get; set; }

        public ParamMappingRow() { SetDefaults(); }

        /// <summary>
        /// Runs before any member is read, so members absent from the JSON keep "Custom" and None.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { SetDefaults(); }

        /// <summary>
        /// An explicit null in the JSON overwrites the defaults, so nulls are replaced again after
        /// reading.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context) { Normalize(); }

        private void SetDefaults()
        {
            SemanticKey = "Custom";
            CustomLabel = null;
            Source = ParamIdentity.None();
            DestConduit = ParamIdentity.None();
            DestFitting = ParamIdentity.None();
            DestRun = ParamIdentity.None();
        }

        // Normalize restored members; an older JSON blob that lacks a member (or supplies null) gets a safe default.
        private void Normalize()
        {
            if (Source == null) Source = ParamIdentity.None();
            if (DestConduit == null) DestConduit = ParamIdentity.None();
            if (DestFitting == null) DestFitting = ParamIdentity.None();
            if (DestRun == null) DestRun = ParamIdentity.None();
            if (SemanticKey == null) SemanticKey = "Custom";
        }

        // Resolved semantic field (None for "Custom" or an unknown key).
        public SemanticField Field { get { return SemanticFields.FromKey(SemanticKey); } }

        /// <summary>
        /// An unknown key also resolves to None, so such a row is treated as custom and labelled
        /// from CustomLabel.
        /// </summary>
        public bool IsCustom { get { return Field == SemanticField.None; } }

        // The row's display label: the field's fixed label, else CustomLabel, else "Custom".
        public string Label()
        {
            if (!IsCustom) return SemanticFields.LabelOf(Field);
            if (!string.IsNullOrEmpty(CustomLabel)) return CustomLabel;
            return "Custom";
        }

        // True when Source is None OR every Dest* slot is None.
        public bool IsEffectivelyEmpty()
        {
            // A source with no destination, or destinations with no source, is empty. A Source
            // with only DestRun set is not empty.
            return (Source == null || Source.IsNone)
                || ((DestConduit == null || DestConduit.IsNone)
                    && (DestFitting == null || DestFitting.IsNone)
                    && (DestRun == null || DestRun.IsNone));
        }

        /// <summary>
        /// Deep-copies each identity and turns null slots into None, so the copy shares no identity
        /// objects with this row.
        /// </summary>
        public ParamMappingRow Clone()
        {
            return new ParamMappingRow
            {
                SemanticKey = SemanticKey,
                CustomLabel = CustomLabel,
                Source = Source != null ? Source.Clone() : ParamIdentity.None(),
                DestConduit = DestConduit != null ? DestConduit.Clone() : ParamIdentity.None(),
                DestFitting = DestFitting != null ? DestFitting.Clone() : ParamIdentity.None(),
                DestRun = DestRun != null ? DestRun.Clone() : ParamIdentity.None(),
            };
        }

        public static ParamMappingRow ForField(SemanticField field)
        {
            // Only SemanticKey is set; every other member keeps the constructor defaults.
            return new ParamMappingRow { SemanticKey = SemanticFields.KeyOf(field) };
        }

        public static ParamMappingRow Custom(string label)
        {
            // The label may be null or empty; Label() then falls back to "Custom".
            return new ParamMappingRow { SemanticKey = "Custom", CustomLabel = label };
        }
    }
}
