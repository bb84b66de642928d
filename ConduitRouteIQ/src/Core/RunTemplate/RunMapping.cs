using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Pure matching logic for the target host (per-recording mapping both Insert and Rebuild
    /// share). ElementIds are document-local and intentionally never matched. No Revit API.
    /// </summary>
    public static class RunMapping
    {
        /// <summary>Exact (case-insensitive) conduit "type name" match into the host-available
        /// list, or null when none is found. The caller then asks the user (mapping dialog).</summary>
        public static string ExactType(string recorded, IEnumerable<string> hostTypeNames)
        {
            // A blank recorded name or a missing host list yields null, so the caller falls
            // through to the mapping dialog instead of matching a blank host name.
            if (string.IsNullOrWhiteSpace(recorded) || hostTypeNames == null) return null;
            // The first case-insensitive hit wins, and the host's own spelling is returned rather
            // than the recorded one.
            foreach (var name in hostTypeNames)
                if (string.Equals(name, recorded, StringComparison.CurrentCultureIgnoreCase)) return name;
            return null;
        }

        /// <summary>
        /// Host level whose name matches <paramref name="recordedName"/>
        /// (case-insensitive), else the nearest-elevation level within
        /// <paramref name="elevTolFeet"/>. null when neither qualifies. Pass only placeable levels.
        /// </summary>
        public static string MatchLevel(
            string recordedName, double recordedElevation,
            IReadOnlyList<LevelInfo> hostLevels, double elevTolFeet)
        {
            // Name matching runs before any elevation test, so a same-named level wins even when
            // its elevation is far outside the tolerance.
            if (hostLevels == null || hostLevels.Count == 0) return null;
            foreach (var l in hostLevels)
                if (l != null && string.Equals(l.Name, recordedName, StringComparison.CurrentCultureIgnoreCase))
                    return l.Name;

            string best = null;
            double bestDelta = double.MaxValue;
            foreach (var l in hostLevels)
            {
                if (l == null) continue;
                double d = Math.Abs(l.Elevation - recordedElevation);
                // A distance equal to the tolerance still qualifies, and strict less-than keeps
                // the earlier level on a tie. Example: recorded 10.0 and tolerance 0.5 with levels
                // at 10.4 and 9.6 both give 0.4, so the first one listed wins.
                if (d <= elevTolFeet && d < bestDelta) { bestDelta = d; best = l.Name; }
            }
            return best;
        }

        /// <summary>Selectable host level closest in elevation (exact name wins). Used to pre-select
        /// the level-missing dialog even when no level is within the matching tolerance.</summary>
        public static LevelInfo RecommendLevel(
            string recordedName, double recordedElevation, IReadOnlyList<LevelInfo> hostLevels)
        {
            if (hostLevels == null || hostLevels.Count == 0) return null;
            foreach (var l in hostLevels)
                if (l != null && string.Equals(l.Name, recordedName, StringComparison.CurrentCultureIgnoreCase))
                    return l;
            LevelInfo best = null;
            double bestDelta = double.MaxValue;
            foreach (var l in hostLevels)
            {
                if (l == null) continue;
                double d = Math.Abs(l.Elevation - recordedElevation);
                // There is no tolerance here, so any non-null level is returned. The result is
                // null only when the list is empty or every entry is null.
                if (d < bestDelta) { bestDelta = d; best = l; }
            }
            return best;
        }

        /// <summary>
        /// Scans every distinct type / level name referenced by the payload (segments honour their
        /// own value, falling back to the template default) and reports which names have no
        /// mapping and no automatic match. User mappings count as matched.
        /// Does not read Revit — the host names are supplied by the caller.
        /// </summary>
        public static MappingRequest Analyze(
            ConduitRunTemplate t,
            IReadOnlyCollection<string> hostTypeNames,
            IReadOnlyList<LevelInfo> hostLevels,
            double levelTolFeet,
            IDictionary<string, string> userTypeMap,
            IDictionary<string, string> userLevelMap)
        {
            var request = new MappingRequest();
            if (t == null || t.Segments == null) return request;

            // These sets use the same comparer as ExactType and MatchLevel, so "EMT" and "emt" are
            // checked once.
            var typesSeen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var levelsSeen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            foreach (var seg in t.Segments)
            {
                if (seg == null) continue;

                // Only null falls back to the template default. A blank segment value is kept and
                // then skipped by the whitespace check.
                var type = seg.ConduitTypeName ?? t.ConduitTypeName;
                if (!string.IsNullOrWhiteSpace(type) && typesSeen.Add(type))
                {
                    bool resolved =
                        (userTypeMap != null && userTypeMap.ContainsKey(type)) ||
                        ExactType(type, hostTypeNames) != null;
                    if (!resolved) request.UnmatchedTypeNames.Add(type);
                }

                var lvl = seg.LevelName ?? t.LevelName;
                if (!string.IsNullOrWhiteSpace(lvl) && levelsSeen.Add(lvl))
                {
                    // The elevation comes from the first segment that names this level. Later
                    // segments with the same name are not re-checked at their own elevations.
                    bool resolved =
                        (userLevelMap != null && userLevelMap.ContainsKey(lvl)) ||
                        MatchLevel(lvl, seg.StartElevationFeet, hostLevels, levelTolFeet) != null;
                    if (!resolved) request.UnmatchedLevelNames.Add(lvl);
                }
            }

            return request;
        }
    }
}
