/*
 * Lists the built-in semantic fields and converts each field to and from its string key.
 */
using System;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    public static class SemanticFields
    {
        /// <summary>
        /// The order matters: ParamMappingConfig adds default rows in this order, and Classify
        /// scans fields in it.
        /// </summary>
        public static readonly SemanticField[] BuiltIn = { SemanticField.Circuit, SemanticField.From, SemanticField.To };

        public static string KeyOf(SemanticField field)
        {
            switch (field)
            {
                case SemanticField.Circuit: return "Circuit";
                case SemanticField.From: return "From";
                case SemanticField.To: return "To";
                // Any other field, including None, maps to "Custom", and FromKey turns that back
                // into None, not the original field.
                default: return "Custom";
            }
        }

        public static string LabelOf(SemanticField field) { return KeyOf(field); }

        public static SemanticField FromKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return SemanticField.None;
            // Matching ignores case, so "circuit" and "CIRCUIT" both map to Circuit.
            if (key.Equals("Circuit", StringComparison.OrdinalIgnoreCase)) return SemanticField.Circuit;
            if (key.Equals("From", StringComparison.OrdinalIgnoreCase)) return SemanticField.From;
            if (key.Equals("To", StringComparison.OrdinalIgnoreCase)) return SemanticField.To;
            return SemanticField.None;
        }
    }
}
