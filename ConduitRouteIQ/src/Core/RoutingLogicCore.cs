using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConduitRouteIQ.Core
{
    /// <summary>
    /// Pure routing math / parsing extracted from the reflection-I/O RouteIQ host so the regression
    /// tests can exercise it without a Revit session. No <c>RevitAPI</c> dependency.
    /// </summary>
    internal static class RoutingLogicCore
    {
        /// <summary>
        /// Feet throughout; e.g. panelZ 10.0 with offset 2.5 gives a plane at 12.5.
        /// </summary>
        internal static double ComputeHorizontalPlaneZ(double panelZ, double offsetFeet) => panelZ + offsetFeet;

        /// <summary>Device riser total (signed): deviceZ − planeZ — cap-compared via <see cref="RiserExceedsCap"/>.</summary>
        internal static double ComputeDeviceRiserHeight(double planeZ, double deviceZ) => deviceZ - planeZ;

        /// <summary>True when |riser| exceeds |cap| by more than a sub-millimetre slack.</summary>
        internal static bool RiserExceedsCap(double riserHeight, double maxTransitionFeet) =>
            System.Math.Abs(riserHeight) > System.Math.Abs(maxTransitionFeet) + 1e-9;

        /// <summary>Parses a conduit trade-size string ("3/4", "1 1/2", "2\"") to feet; 0 if unparseable.</summary>
        internal static double ParseTradeSizeToFeet(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0.0;
            // Inch marks are dropped first, so "2\"" parses as 2 inches.
            var t = text.Replace("\"", string.Empty).Trim();
            double whole = 0.0, frac = 0.0;
            // Mixed number: "1 1/2" gives (1 + 0.5) / 12 = 0.125 ft.
            if (t.Contains(" "))
            {
                var parts = t.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                // A failed TryParse leaves whole at 0, so "x 1/2" still yields 0.5 / 12.
                if (parts.Length >= 1) double.TryParse(parts[0], out whole);
                if (parts.Length >= 2 && parts[1].Contains("/"))
                {
                    var sub = parts[1].Split('/');
                    // A zero denominator or malformed fraction contributes 0 rather than failing
                    // the whole size.
                    if (sub.Length == 2 && double.TryParse(sub[0], out var n) && double.TryParse(sub[1], out var d) && System.Math.Abs(d) > 1e-9)
                        frac = n / d;
                }
                // This branch always returns, so an unparseable two-word size gives 0, not an
                // error.
                return (whole + frac) / 12.0;
            }
            // Plain fraction: "3/4" gives 0.75 / 12 = 0.0625 ft; a malformed fraction falls
            // through to the TryParse below and yields 0.
            if (t.Contains("/"))
            {
                var parts = t.Split('/');
                if (parts.Length == 2 && double.TryParse(parts[0], out var n) && double.TryParse(parts[1], out var d) && System.Math.Abs(d) > 1e-9)
                    return n / d / 12.0;
            }
            // Whole or decimal inches: "2" gives about 0.1667 ft. Parsing follows the current
            // culture's decimal separator.
            return double.TryParse(t, out var inches) ? inches / 12.0 : 0.0;
        }

        /// <summary>3-phase round-robin phase index (0..2) from a one-based circuit number: circuits 1–2 → 0,
        /// 3–4 → 1, 5–6 → 2, repeating every six circuits.</summary>
        internal static int PhaseForCircuit(int n) => (((n - 1) % 6 + 6) % 6 + 1 - 1) / 2;

        /// <summary>A comma-separated token (a wire group "3,5,7") matches when every distinct number in it
        /// appears as a whole word in the label; a plain token matches when the trimmed labels are equal
        /// (case-insensitive).</summary>
        internal static bool TokenMatchesCircuit(string token, string deviceLabel)
        {
            // A blank token or label never matches.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(deviceLabel)) return false;
            if (token.IndexOf(',') >= 0)
            {
                // Distinct digit runs from the token: "3,5,7" gives {3,5,7} and "3,A" gives {3}.
                var want = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Text.RegularExpressions.Match>(
                        System.Text.RegularExpressions.Regex.Matches(token, @"\d+")), m => m.Value)));
                // A comma token with no digits (e.g. ",") never matches anything.
                if (want.Count == 0) return false;
                // Word boundaries keep "3" from matching inside "13", "30" or "3A", but "3-5"
                // contains both 3 and 5.
                return want.All(n => System.Text.RegularExpressions.Regex.IsMatch(deviceLabel, @"\b" + System.Text.RegularExpressions.Regex.Escape(n) + @"\b"));
            }

            // Without a comma the whole trimmed text must match, so "5" does not match "5,7".
            return string.Equals(token.Trim(), deviceLabel.Trim(), System.StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>Normalizes a grouped schedule token by removing optional [] wrappers and spaces.</summary>
        internal static string NormalizeGroupedCircuitToken(string token)
        {
            // "[3, 5, 7]" becomes "3,5,7"; only the space character is stripped inside the token.
            if (string.IsNullOrWhiteSpace(token)) return string.Empty;
            return token
                .Replace("[", string.Empty)
                .Replace("]", string.Empty)
                .Replace(" ", string.Empty)
                .Trim();
        }

        /// <summary>Extracts the digit runs (circuit numbers) from a grouped token, in order; empty for blank input.</summary>
        internal static List<string> ParseGroupNumbers(string token)
            => string.IsNullOrWhiteSpace(token)
                ? new List<string>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Cast<System.Text.RegularExpressions.Match>(
                        System.Text.RegularExpressions.Regex.Matches(token, @"\d+")), m => m.Value));

        /// <summary>Grouped-token intersection for assignment — true when any parsed circuit number
        /// in <paramref name="groupToken"/> also appears in the device label (empty/unparseable → false,
        /// never throws).</summary>
        internal static bool GroupTokenIntersects(string groupToken, string deviceLabel)
        {
            // Unlike TokenMatchesCircuit, one shared number is enough: "3,5,7" against label "5,9"
            // is true.
            if (string.IsNullOrWhiteSpace(groupToken) || string.IsNullOrWhiteSpace(deviceLabel)) return false;
            var tokenNums = ParseGroupNumbers(groupToken);
            if (tokenNums.Count == 0) return false;
            var labelNums = ParseGroupNumbers(deviceLabel);
            if (labelNums.Count == 0) return false;
            // Ordinal string sets, so "03" and "3" are different circuits.
            var tokenSet = new HashSet<string>(tokenNums, System.StringComparer.Ordinal);
            foreach (var n in labelNums) if (tokenSet.Contains(n)) return true;
            return false;
        }

        /// <summary>The selection's comma-grouped tokens as <see cref="BoatGroup"/>s — purely additive,
        /// no row membership. Deduplicated by normalized token (case-insensitive); non-comma tokens skipped
        /// (those are single circuits). Empty selection → empty list. Never throws.</summary>
        internal static List<BoatGroup> ParseBoatGroups(IEnumerable<string> selectedTokens)
        {
            var result = new List<BoatGroup>();
            // A null selection yields an empty list rather than throwing.
            if (selectedTokens == null) return result;
            // Dedup runs on the normalized token, so "[3, 5]" and "3,5" collapse into the first
            // one seen.
            var seen = new HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
            foreach (var raw in selectedTokens)
            {
                // The comma test uses the raw text; a token without a comma is a single circuit
                // and is left out.
                if (string.IsNullOrWhiteSpace(raw) || raw.IndexOf(',') < 0) continue;
                var token = NormalizeGroupedCircuitToken(raw);
                if (string.IsNullOrWhiteSpace(token) || !seen.Add(token)) continue;
                var numbers = new HashSet<string>(System.StringComparer.Ordinal);
                var ignored = new List<string>();
                foreach (var part in token.Split(','))
                {
                    var p = part.Trim();
                    // Empty parts from ",," or a trailing comma are skipped silently.
                    if (p.Length == 0) continue;
                    var nums = ParseGroupNumbers(p);
                    // Parts with no digits are kept in IgnoredTokens so they can be reported
                    // instead of lost.
                    if (nums.Count == 0) { ignored.Add(p); continue; }
                    // Every digit run counts, so "3-5" adds 3 and 5 (not a range); the set
                    // collapses repeats.
                    foreach (var n in nums) numbers.Add(n);
                }
                result.Add(new BoatGroup { Token = token, Numbers = numbers, IgnoredTokens = ignored });
            }
            return result;
        }

        /// <summary>
        /// Nesting order: given per-group perpendicular-lane centroids (null = not measurable — never
        /// reordered), return the permutation π where lane π[i] is assigned to group i: measurable groups
        /// ranked by ascending centroid take the measurable lanes in ascending order; ties keep original
        /// group order; null-centroid groups keep their own lane. Identity when &lt;2 measurable groups.
        /// </summary>
        internal static int[] ComputeNestingLaneOrder(IList<double?> groupPerpCentroids)
        {
            // A null list is treated as empty and yields an empty array.
            int n = groupPerpCentroids != null ? groupPerpCentroids.Count : 0;
            var identity = new int[n];
            for (int i = 0; i < n; i++) identity[i] = i;
            if (n < 2) return identity;

            var measurable = new List<int>();
            for (int i = 0; i < n; i++) if (groupPerpCentroids[i].HasValue) measurable.Add(i);
            if (measurable.Count < 2) return identity;

            var byRank = new List<int>(measurable);
            // Index tie-break makes the result deterministic, since List.Sort is not stable.
            byRank.Sort((a, b) =>
            {
                int c = groupPerpCentroids[a].Value.CompareTo(groupPerpCentroids[b].Value);
                return c != 0 ? c : a.CompareTo(b);
            });
            // Reuses the identity array so null-centroid groups keep their lane. E.g. [5, null, 1,
            // 3] gives [3, 1, 0, 2]: group 2 takes lane 0 and group 1 stays on lane 1.
            for (int r = 0; r < byRank.Count; r++) identity[byRank[r]] = measurable[r];
            return identity;
        }

        /// <summary>
        /// Lane assignment by crossing count: starting from <paramref name="initialMapping"/>
        /// (identity or the centroid nesting order), greedily apply pairwise lane swaps while they strictly
        /// reduce <paramref name="crossingCountFor"/> (total crossings for the mapping); the refined mapping
        /// is returned only when it crosses strictly fewer times than the identity mapping, otherwise identity.
        /// </summary>
        internal static int[] RefineLaneAssignment(int[] initialMapping, int identityCrossingCount, System.Func<int[], int> crossingCountFor)
        {
            int n = initialMapping != null ? initialMapping.Length : 0;
            var identity = new int[n];
            for (int i = 0; i < n; i++) identity[i] = i;
            // Fewer than two lanes or no cost function means there is nothing to compare.
            if (n < 2 || crossingCountFor == null) return identity;

            // Cloned so the caller's mapping is never modified.
            var best = (int[])initialMapping.Clone();
            int bestCost = crossingCountFor(best);
            bool improved = true;
            int guard = 0;
            // Passes are capped at n*n; a cost of 0 cannot improve, so the search stops there.
            while (improved && bestCost > 0 && guard++ < n * n)
            {
                improved = false;
                for (int a = 0; a < n - 1 && bestCost > 0; a++)
                    for (int b = a + 1; b < n; b++)
                    {
                        // First-improvement search: an accepted swap becomes the base for the
                        // remaining pairs in the same pass.
                        var candidate = (int[])best.Clone();
                        int t = candidate[a]; candidate[a] = candidate[b]; candidate[b] = t;
                        // The callback runs once per pair, up to n(n-1)/2 times per pass.
                        int cost = crossingCountFor(candidate);
                        if (cost < bestCost) { best = candidate; bestCost = cost; improved = true; }
                    }
            }
            // Measured against the caller's identity count; a tie returns identity, e.g. refined 3
            // vs identity 3.
            return bestCost < identityCrossingCount ? best : identity;
        }

        /// <summary>
        /// Partition device labels (in their ordered sequence) by parsed circuit-number intersection
        /// with each boat group's Numbers. `groupIndexLists[i]` holds ascending positional indices into
        /// <paramref name="orderedDeviceLabels"/> belonging to <paramref name="groups"/>[i]; unmatched labels
        /// → <paramref name="ungroupedIndices"/>. First matching group wins.
        /// Unparseable labels → ungrouped. Never throws on null/empty input.
        /// </summary>
        internal static void PartitionByBoatGroups(
            IList<string> orderedDeviceLabels,
            IList<BoatGroup> groups,
            out List<List<int>> groupIndexLists,
            out List<int> ungroupedIndices)
        {
            groupIndexLists = new List<List<int>>();
            ungroupedIndices = new List<int>();
            int groupCount = groups != null ? groups.Count : 0;
            // One list per group, created even for groups that end up with no labels.
            for (int g = 0; g < groupCount; g++) groupIndexLists.Add(new List<int>());

            int labelCount = orderedDeviceLabels != null ? orderedDeviceLabels.Count : 0;
            for (int i = 0; i < labelCount; i++)
            {
                // A null label parses as empty and lands in ungrouped.
                var labelNums = ParseGroupNumbers(orderedDeviceLabels[i] ?? string.Empty);
                int matchedGroup = -1;
                if (labelNums.Count > 0)
                {
                    // Groups are tried in index order; the lowest-index match wins.
                    for (int g = 0; g < groupCount && matchedGroup < 0; g++)
                    {
                        var set = groups[g].Numbers;
                        // A group with no numbers can never claim a label.
                        if (set == null || set.Count == 0) continue;
                        foreach (var n in labelNums)
                        {
                            // Ordinal set lookup: a label "03" does not join a group holding "3".
                            if (set.Contains(n)) { matchedGroup = g; break; }
                        }
                    }
                }
                // The outer loop ascends, so every index list stays in ascending order.
                if (matchedGroup >= 0) groupIndexLists[matchedGroup].Add(i);
                else ungroupedIndices.Add(i);
            }
        }
    }
}
