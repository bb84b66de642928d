using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Lists the actual parameter set found on the INSTANCES of a category or
    /// of a set of elements — not a hardcoded list.
    /// </summary>
    public static class ConduitParameterCatalog
    {
        /// <summary>Max instances per category to inventory (perf guard).</summary>
        private const int ScanCap = 500;

        /// <summary>
        /// Instance parameters of one category, sorted by display name with a
        /// disambiguation index applied where several share a name.
        /// Returns an empty list (no crash) for a category with no instances.
        /// </summary>
        public static List<ParamIdentity> DiscoverForCategory(Document doc, BuiltInCategory category)
        {
            var list = new List<ParamIdentity>();
            if (doc == null) return list;

            // Self-disambiguating identity key: shared by Guid, else BuiltIn,
            // else ElementId. Two distinct project parameters that happen to
            // share a display name no longer collapse into one.
            var byKey = new Dictionary<string, ParamIdentity>(StringComparer.Ordinal);
            try
            {
                var col = new FilteredElementCollector(doc)
                    .OfCategory(category)
                    .WhereElementIsNotElementType();
                int scanned = 0;
                foreach (var e in col)
                {
                    // The post-increment stops processing after 500 elements. Null elements still
                    // count toward the cap.
                    if (scanned++ >= ScanCap) break;
                    if (e == null) continue;
                    CollectInstanceParams(e, byKey);
                }
                // Zero means the collector returned nothing at all. A category whose elements were
                // all null would not log here.
                if (scanned == 0)
                {
                    RunLogger.Info("[ParamTransfer] category " + category + " has no instances yet; destination list is empty.");
                }
            }
            catch (Exception ex)
            {
                // Identities collected before the exception are still returned.
                RunLogger.Warn("ConduitParameterCatalog.DiscoverForCategory(" + category + ") failed: " + ex.Message);
            }

            foreach (var kv in byKey) list.Add(kv.Value);
            AssignDisambiguation(list);
            return list;
        }

        /// <summary>
        /// Same identity unification applied ACROSS a SET of elements, where
        /// the source can mix categories (a conduit and a fitting). Distinct
        /// parameters that share a display name but carry different
        /// identities stay distinguishable.
        /// </summary>
        public static List<ParamIdentity> DiscoverForElements(IEnumerable<Element> elements)
        {
            var list = new List<ParamIdentity>();
            if (elements == null) return list;

            var byKey = new Dictionary<string, ParamIdentity>(StringComparer.Ordinal);
            foreach (var e in elements)
            {
                if (e == null) continue;
                CollectInstanceParams(e, byKey);
            }
            foreach (var kv in byKey) list.Add(kv.Value);
            AssignDisambiguation(list);
            return list;
        }

        // ------------------------------------------------------------------

        private static void CollectInstanceParams(Element e, Dictionary<string, ParamIdentity> byKey)
        {
            try
            {
                foreach (Parameter pa in e.Parameters)
                {
                    if (pa == null) continue;
                    // Parameters with no storage type carry no value to transfer and are left out.
                    if (pa.StorageType == StorageType.None) continue;
                    var id = ParamResolver.ToIdentity(pa);
                    if (id == null || id.IsNone) continue;

                    string key = StableKey(id);
                    // The first identity seen for a key wins. Later parameters with the same key,
                    // possibly under another display name, are dropped.
                    if (!byKey.ContainsKey(key)) byKey[key] = id;
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("ConduitParameterCatalog.CollectInstanceParams failed: " + ex.Message);
            }
        }

        /// <summary>Identity-stable key: Shared: GUID | Built-in: id | Project: element id.</summary>
        private static string StableKey(ParamIdentity id)
        {
            switch (id.Kind)
            {
                case ParamIdentityKind.Shared: return "S:" + id.SharedGuid;
                case ParamIdentityKind.BuiltIn: return "B:" + id.BuiltInId;
                case ParamIdentityKind.Project: return "P:" + id.ParamElementId;
                // Identities of unknown kind fall back to the display name, so two of them with
                // the same name collapse into one entry.
                default: return "?:" + (id.DisplayName ?? "");
            }
        }

        /// <summary>
        /// Sort by display name, then by identity key — so two different
        /// parameters that share a display name are adjacent.
        /// </summary>
        private static void AssignDisambiguation(List<ParamIdentity> ids)
        {
            ids.Sort((a, b) =>
            {
                // The comparison is case-insensitive, so "Size" and "size" sort together and are
                // disambiguated as one name group.
                int c = string.Compare(a.DisplayName ?? "", b.DisplayName ?? "", StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                return string.Compare(StableKey(a), StableKey(b), StringComparison.Ordinal);
            });

            // Stamp a 0-based disambiguation ordinal onto every entry that shares
            // a display name with a neighbour, so the UI can tell them apart
            // without ever using the display name as a key.
            int i = 0;
            while (i < ids.Count)
            {
                int j = i + 1;
                while (j < ids.Count && NameEquals(ids[j], ids[i])) j++;
                // Only groups of two or more are stamped. For example, three "Size" entries get 0,
                // 1 and 2, while a lone name keeps its existing index.
                if (j - i > 1)
                {
                    for (int k = i; k < j; k++) ids[k].DisambiguationIndex = k - i; // 0 = first
                }
                i = j;
            }
        }

        private static bool NameEquals(ParamIdentity a, ParamIdentity b)
        {
            return string.Equals(a.DisplayName ?? "", b.DisplayName ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }
}
