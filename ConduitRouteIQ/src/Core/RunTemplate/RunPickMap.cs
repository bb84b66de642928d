using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>A named routing level and its elevation.</summary>
    public sealed class LevelInfo
    {
        public string Name;
        public double Elevation;
    }

    /// <summary>
    /// A host Document's conduit TYPE, as offered by the Conduit-Type dropdown,
    /// with the conduit FAMILY and a DISPLAY name so duplicate type names can
    /// be told apart.
    /// </summary>
    public sealed class HostConduitType
    {
        /// <summary>Host ElementId value of the type (the exact identity we key mapping on).</summary>
        public long ElementId;
        /// <summary>The conduit FAMILY name (empty when the type has no family link).</summary>
        public string FamilyName;
        /// <summary>The type's own Name (empty for unnamed/generic types).</summary>
        public string Name;
        /// <summary>
        /// The dropdown's display label. Family + type, with the host ElementId
        /// appended by <see cref="HostConduitTypes.AssignDisplayNames"/> ONLY
        /// when the family/type pair alone is not unique in the list.
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// Falls back to Name, then "id N", when display names have not been assigned.
        /// </summary>
        public override string ToString()
            => string.IsNullOrEmpty(DisplayName)
                ? (string.IsNullOrEmpty(Name) ? "id " + ElementId : Name)
                : DisplayName;
    }

    /// <summary>
    /// Display policy + resolution for the Conduit-Type list. Disambiguation
    /// only affects display text (the id suffix); the ElementId is the
    /// exact-match key used by <see cref="Resolve"/>.
    /// </summary>
    public static class HostConduitTypes
    {
        /// <summary>
        /// Decorate the type list with display names: family + type, plus
        /// " [id N]" on every item whose base label is shared by another item
        /// in the list.
        /// </summary>
        public static void AssignDisplayNames(IList<HostConduitType> items)
        {
            if (items == null) return;
            // Ordinal comparison: labels differing only in case count as distinct and get no id
            // suffix.
            var baseCount = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (HostConduitType it in items)
            {
                if (it == null) continue;
                string b = BaseLabel(it);
                // Counts must be complete before any name is assigned, hence two passes.
                baseCount[b] = baseCount.TryGetValue(b, out int c) ? c + 1 : 1;
            }
            foreach (HostConduitType it in items)
            {
                if (it == null) continue;
                string b = BaseLabel(it);
                // Two items labelled "F : T" with ids 101 and 202 become "F : T  [id 101]" and "F
                // : T  [id 202]", with two spaces before the bracket. A unique label stays bare.
                it.DisplayName = baseCount[b] > 1 ? b + "  [id " + it.ElementId + "]" : b;
            }
        }

        /// <summary>The undecorated label: family + type, or the other one alone.</summary>
        private static string BaseLabel(HostConduitType it)
        {
            // Names are trimmed, so whitespace-only family or type names count as missing.
            string fam = it.FamilyName?.Trim() ?? "";
            string nm = it.Name?.Trim() ?? "";
            // With both names empty the label is "id N", which only collides when ids repeat.
            if (fam.Length == 0) return nm.Length == 0 ? "id " + it.ElementId : nm;
            return nm.Length == 0 ? fam : fam + " : " + nm;
        }

        /// <summary>
        /// Resolve the host conduit type a panel row ended up with: by id when
        /// one was stored (null when the host no longer has it), else by
        /// case-insensitive name, else null. A null return with a non-empty
        /// request means "needs mapping".
        /// </summary>
        public static HostConduitType Resolve(long chosenId, string name, IReadOnlyList<HostConduitType> hostTypes)
        {
            // An empty or null host list resolves nothing, id or name.
            if (hostTypes == null || hostTypes.Count == 0) return null;
            // A stored id takes priority: if the host no longer has it, null is returned even when
            // a type with the same name exists.
            if (chosenId != 0)
            {
                for (int i = 0; i < hostTypes.Count; i++)
                    if (hostTypes[i] != null && hostTypes[i].ElementId == chosenId) return hostTypes[i];
                return null;
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                for (int i = 0; i < hostTypes.Count; i++)
                    if (hostTypes[i] != null && string.Equals(hostTypes[i].Name, name, StringComparison.CurrentCultureIgnoreCase)) return hostTypes[i];
            }
            return null;
        }
    }

    /// <summary>
    /// The recorded conduit type and level names that have no exact match in
    /// the host and therefore need an explicit user mapping.
    /// </summary>
    public sealed class MappingRequest
    {
        /// <summary>Distinct recorded type names with no exact host match (never silently substituted).</summary>
        public List<string> UnmatchedTypeNames { get; } = new List<string>();
        /// <summary>Distinct recorded level names with no exact host match.</summary>
        public List<string> UnmatchedLevelNames { get; } = new List<string>();

        /// <summary>
        /// Derived from the lists, which stay mutable, so these flags track later additions.
        /// </summary>
        public bool NeedsTypeMapping => UnmatchedTypeNames.Count > 0;
        public bool NeedsLevelMapping => UnmatchedLevelNames.Count > 0;
    }
}
