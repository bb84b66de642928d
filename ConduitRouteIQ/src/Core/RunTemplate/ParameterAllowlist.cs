/*
 * Decides, for each parameter, whether its value may be copied between elements and records the
 * reason. Evaluate applies its rejections in a fixed order: null, read-only, element-id storage,
 * then no storage. It then sends built-in parameters only through the AllowedBuiltIns set. Other
 * parameters go through a substring deny list, and only shared parameters that pass it are copied.
 */
using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class ParameterDescriptor
    {
        public string Name;
        public string BuiltInName;
        public bool IsReadOnly;
        /// <summary>
        /// Only StorageNone and StorageElementId are compared. Any other storage value passes that
        /// stage.
        /// </summary>
        public int StorageType;
        public bool IsShared;
    }

    public sealed class ParameterCopyDecision
    {
        public bool Copy { get; }
        /// <summary>
        /// A short fixed phrase naming the rule that decided, given for both accepted and refused
        /// parameters.
        /// </summary>
        public string Reason { get; }

        public ParameterCopyDecision(bool copy, string reason)
        {
            Copy = copy;
            Reason = reason;
        }
    }

    /// <summary>Decides which parameters may be copied from one element to another.</summary>
    public static class ParameterAllowlist
    {
        // Revit StorageType values.
        private const int StorageNone = 0;
        private const int StorageElementId = 4;

        /// <summary>
        /// The ordinal comparer means BuiltInName must match exactly, including case.
        /// </summary>
        private static readonly HashSet<string> AllowedBuiltIns = new HashSet<string>(StringComparer.Ordinal)
        {
            "ALL_MODEL_INSTANCE_COMMENTS",
            "ALL_MODEL_MARK",
            "RBS_CONDUIT_SERVICETYPE_PARAM"
        };

        /// <summary>
        /// Fragments are lower case and matched as substrings of the lower-cased name. So "Element
        /// ID Ref" and "Recalculated Area" are both denied.
        /// </summary>
        private static readonly string[] DeniedNameFragments =
        {
            "uniqueid", "unique id", "elementid", "element id", "guid", "computed",
            "calculated", "connector", "workset", "edited by", "design option"
        };

        public static ParameterCopyDecision Evaluate(ParameterDescriptor d)
        {
            if (d == null) return new ParameterCopyDecision(false, "null parameter");
            if (d.IsReadOnly) return new ParameterCopyDecision(false, "read-only");
            if (d.StorageType == StorageElementId) return new ParameterCopyDecision(false, "ElementId-valued");
            if (d.StorageType == StorageNone) return new ParameterCopyDecision(false, "no storage value");

            string name = d.Name ?? string.Empty;
            // Any non-empty BuiltInName decides the result here, so the name deny list and the
            // shared flag never apply to built-in parameters.
            if (!string.IsNullOrEmpty(d.BuiltInName))
            {
                return AllowedBuiltIns.Contains(d.BuiltInName)
                    ? new ParameterCopyDecision(true, "allowed built-in")
                    : new ParameterCopyDecision(false, "built-in not on allowlist");
            }
            if (NameLooksDenied(name)) return new ParameterCopyDecision(false, "name matches skip policy");
            if (d.IsShared) return new ParameterCopyDecision(true, "approved shared parameter");
            // Parameters that are neither built-in nor shared are refused even when their names
            // pass the deny list.
            return new ParameterCopyDecision(false, "non-shared project parameter");
        }

        private static bool NameLooksDenied(string name)
        {
            string lower = name.ToLowerInvariant();
            foreach (string fragment in DeniedNameFragments)
            {
                if (lower.IndexOf(fragment, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
    }
}
