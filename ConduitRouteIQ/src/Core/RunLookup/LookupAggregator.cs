using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// Builds lookup rows from connected components (groups) and aggregates
    /// Checked rows into bottom totals.
    ///
    /// Configurable column values come from the already-captured ParamTransfer data:
    /// the group's host value when populated, otherwise the values of the group's members.
    /// Reconciliation: all non-blank populated values equal -> that value; mixed -> "Mixed";
    /// all blank -> "". It never guesses.
    /// </summary>
    public static class LookupAggregator
    {
        /// <summary>
        /// Build one <see cref="LookupRow"/> per group. <paramref name="graph"/> supplies
        /// connectivity + element kind (bend detection).
        /// </summary>
        public static List<LookupRow> BuildRows(
            LookupGraph graph,
            IList<LookupGroup> groups,
            IList<LookupColumn> columns,
            IReadOnlyDictionary<string, GroupHostData> hostData)
        {
            // Same as the overload below, using BendLimitReview.DefaultLimitDeg.
            return BuildRows(graph, groups, columns, hostData, BendLimitReview.DefaultLimitDeg);
        }

        /// <summary>
        /// Build one <see cref="LookupRow"/> per group, including the per-row
        /// <see cref="LimitReview"/> evaluated against <paramref name="bendLimitDeg"/>
        /// and the group's own section analysis.
        /// </summary>
        public static List<LookupRow> BuildRows(
            LookupGraph graph,
            IList<LookupGroup> groups,
            IList<LookupColumn> columns,
            IReadOnlyDictionary<string, GroupHostData> hostData,
            double bendLimitDeg)
        {
            var rows = new List<LookupRow>();
            // Null hostData or columns are tolerated; only a null graph or groups yields no rows.
            if (graph == null || groups == null) return rows;

            foreach (LookupGroup g in groups)
            {
                // Ids missing from the graph, or not run members, are left out of the metrics
                // below.
                List<LookupMember> members = ResolveMembers(graph, g.MemberIds);

                GroupHostData host = null;
                // A missing key leaves host null, so length and columns fall back to members
                // alone.
                if (hostData != null) hostData.TryGetValue(g.Key, out host);

                var row = new LookupRow
                {
                    Key = g.Key,
                    RunId = g.RunId
                };
                // ElementIds keeps every group id, including the ones ResolveMembers dropped;
                // totals dedupe on these.
                row.ElementIds.AddRange(g.MemberIds);

                row.RunIdText = BuildRunIdText(g);

                // Size
                var sizes = LookupMetrics.DistinctSizes(members);
                // No sizes at all shows blank, not "Mixed".
                if (sizes.Count == 0)
                {
                    row.Size = "";
                    row.SizeMixed = false;
                }
                else if (sizes.Count == 1)
                {
                    row.Size = sizes[0];
                    row.SizeMixed = false;
                }
                else
                {
                    row.Size = "Mixed";
                    row.SizeMixed = true;
                }

                // Length
                double? nativeLen = host != null ? host.NativeRunLengthFeet : null;
                // nativeLen is null when the group has no host data.
                LengthResult len = LookupMetrics.ComputeLength(members, nativeLen);
                row.LengthFeet = len.LengthFeet;
                row.LengthBasis = len.Basis;

                // Bend
                BendResult bend = LookupMetrics.ComputeBend(members);
                row.BendCount = bend.Count;
                row.AngleConfidence = bend.Confidence;
                // Honest: an incomplete sum is not a valid total.
                row.TotalBendAngleDeg = (bend.Count > 0 && bend.Confidence == MetricConfidence.Incomplete)
                    ? (double?)null
                    : bend.KnownAngleSumDeg;

                // Review against this group's own computed sections.
                SectionAnalysis analysis = RunLookupSections.Analyze(graph, g);
                row.Limit = BendLimitReview.Evaluate(bendLimitDeg, bend, analysis);

                // Configurable columns: one cell per referenced column.
                if (columns != null)
                {
                    foreach (LookupColumn col in columns)
                    {
                        // A column with a null or blank key gets no Params entry at all.
                        if (col == null || string.IsNullOrEmpty(col.Key)) continue;

                        CapturedValue hostVal = null;
                        if (host != null)
                            host.NativeParamValues.TryGetValue(col.Key, out hostVal);

                        var memberValues = new List<CapturedValue>();
                        foreach (LookupMember m in members)
                        {
                            CapturedValue mv;
                            // Null member values are dropped here; unpopulated ones pass through
                            // and the reconciler skips them.
                            if (m.ParamValues.TryGetValue(col.Key, out mv) && mv != null)
                                memberValues.Add(mv);
                        }

                        row.Params[col.Key] = LookupParamReconciler.Reconcile(hostVal, memberValues);
                    }
                }

                // Runs last because it reads the size, length and bend fields set above.
                row.Status = BuildStatus(row);
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Totals are streamlined for estimation: row count, element count, length, and
        /// bend count/total angle. A row whose elements were all counted already is skipped.
        /// Length is summed only where a basis is known.
        /// Totals reflect ONLY the rows the user has Checked.
        /// </summary>
        public static LookupTotals ComputeTotals(IEnumerable<LookupRow> checkedRows)
        {
            // Empty or null input reports Known angle confidence and Unknown length basis.
            var totals = new LookupTotals
            {
                AngleConfidence = MetricConfidence.Known,
                LengthBasis = LengthBasis.Unknown
            };
            if (checkedRows == null) return totals;

            var countedIds = new HashSet<long>();
            double lengthSum = 0.0;
            bool anyLength = false;
            var bases = new HashSet<LengthBasis>();

            foreach (LookupRow row in checkedRows)
            {
                if (row == null) continue;

                // skip rows whose elements have all been counted already
                bool newSet = false;
                // E.g. row A {1,2} counts; row B {2,3} counts because 3 is new; row C {1,3} is
                // skipped. A partly overlapping row counts in full.
                foreach (long eid in row.ElementIds)
                {
                    if (!countedIds.Contains(eid)) { newSet = true; break; }
                }
                // A row with no element ids is never skipped.
                if (!newSet && row.ElementIds.Count > 0) continue;
                foreach (long eid in row.ElementIds) countedIds.Add(eid);

                totals.RowCount++;
                totals.BendCount += row.BendCount;

                // One incomplete row marks the totals incomplete; its null angle adds nothing to
                // the sum.
                if (row.AngleConfidence == MetricConfidence.Incomplete)
                    totals.AngleConfidence = MetricConfidence.Incomplete;
                if (row.TotalBendAngleDeg.HasValue)
                    totals.TotalBendAngleDeg += row.TotalBendAngleDeg.Value;

                // A length with Unknown basis is left out of the sum.
                if (row.LengthFeet.HasValue && row.LengthBasis != LengthBasis.Unknown)
                {
                    lengthSum += row.LengthFeet.Value;
                    anyLength = true;
                    bases.Add(row.LengthBasis);
                }
            }

            // Distinct ids across all counted rows.
            totals.ElementCount = countedIds.Count;

            if (anyLength)
            {
                totals.TotalLengthFeet = lengthSum;
                // A single basis carries through; any mix reports Mixed.
                totals.LengthBasis = bases.Count == 1 ? First(bases) : LengthBasis.Mixed;
            }
            else
            {
                totals.TotalLengthFeet = null;
                totals.LengthBasis = LengthBasis.Unknown;
            }

            return totals;
        }

        /// <summary>
        /// Resolve a group's element ids to their run members, in the group's id order.
        /// </summary>
        private static List<LookupMember> ResolveMembers(LookupGraph graph, List<long> ids)
        {
            var result = new List<LookupMember>();
            foreach (long id in ids)
            {
                LookupMember m;
                // Keeps the group's id order; unknown, null and non-run entries are dropped.
                if (graph.TryGetMember(id, out m) && m != null && m.IsRunMember)
                    result.Add(m);
            }
            return result;
        }

        private static string BuildRunIdText(LookupGroup g)
        {
            // "Run 7", else "ID 123" for a single member, else "Multiple" (also for zero members).
            if (g.RunId.HasValue)
                return "Run " + g.RunId.Value;
            if (g.MemberIds.Count == 1)
                return "ID " + g.MemberIds[0];
            return "Multiple";
        }

        private static string BuildStatus(LookupRow row)
        {
            var notes = new List<string>();
            // E.g. "Length unknown; Mixed sizes"; "OK" only when no note applies.
            if (row.LengthBasis == LengthBasis.Unknown) notes.Add("Length unknown");
            if (row.BendCount > 0 && row.AngleConfidence == MetricConfidence.Incomplete)
                notes.Add("Bend angle incomplete");
            if (row.SizeMixed) notes.Add("Mixed sizes");
            return notes.Count == 0 ? "OK" : string.Join("; ", notes);
        }

        /// <summary>
        /// Used only when the set has exactly one element, so which element iteration yields first
        /// does not matter.
        /// </summary>
        private static LengthBasis First(HashSet<LengthBasis> set)
        {
            foreach (LengthBasis b in set) return b;
            return LengthBasis.Unknown;
        }
    }
}
