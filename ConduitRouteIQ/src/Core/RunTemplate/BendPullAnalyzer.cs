/*
 * Measures a conduit run's bends and straight lengths, then splits the run at pull points to flag
 * stretches whose summed bend angle passes the profile's allowance. The first two overloads only
 * flatten a run template or a rebuild plan into parallel start and end point lists. They pass
 * these to the list overload, which fills a BendPullReport. That overload computes each segment's
 * direction and length, then the bend at each interior joint, then section totals between pull
 * points. Last, it calls BuildStops, which reuses the same bend array and pull set to lay out
 * stops in walk order.
 */
using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public static class BendPullAnalyzer
    {
        /// <summary>
        /// Codes placed in AdvisoryFinding.Code so callers can match findings without parsing
        /// message text; the three constants that follow work the same way.
        /// </summary>
        public const string CodeOverAllowance = "BEND_OVER_ALLOWANCE";

        public const string CodeSharpBend = "BEND_SHARPER_THAN_90";

        public const string CodeUnknownRadius = "BEND_RADIUS_UNKNOWN";

        public const string CodeEmpty = "BEND_EMPTY";

        /// <summary>
        /// A null template, or one with null Segments, yields empty lists, so the report holds only
        /// the BEND_EMPTY finding; both end kinds then default to Open.
        /// </summary>
        public static BendPullReport Analyze(ConduitRunTemplate t, BendPullProfile profile,
                                             IEnumerable<int> pullNodes = null,
                                             double? knownBendRadiusFeet = null)
        {
            var starts = new List<Vec3>();
            var ends = new List<Vec3>();
            if (t != null && t.Segments != null)
                foreach (var s in t.Segments) { starts.Add(s.StartDelta); ends.Add(s.EndDelta); }
            var sk = t != null ? t.StartEndKind : RunEndKind.Open;
            var ek = t != null ? t.EndEndKind : RunEndKind.Open;
            return Analyze(starts, ends, profile, pullNodes, sk, ek, knownBendRadiusFeet);
        }

        /// <summary>
        /// A non-null plan must have non-null Segments here. End kinds are not read from the plan,
        /// so they stay Open unless the caller passes them.
        /// </summary>
        public static BendPullReport Analyze(RunRebuildPlan plan, BendPullProfile profile,
                                             IEnumerable<int> pullNodes = null,
                                             RunEndKind startKind = RunEndKind.Open,
                                             RunEndKind endKind = RunEndKind.Open,
                                             double? knownBendRadiusFeet = null)
        {
            var starts = new List<Vec3>();
            var ends = new List<Vec3>();
            if (plan != null)
                foreach (var s in plan.Segments) { starts.Add(s.Start); ends.Add(s.End); }
            return Analyze(starts, ends, profile, pullNodes, startKind, endKind, knownBendRadiusFeet);
        }

        /// <summary>
        /// segStart[k] and segEnd[k] bound segment k, and segStart's count sets n, so segEnd must
        /// hold at least as many points. Joint k is where segment k-1 meets segment k, so joints
        /// run 1..n-1 and nodes run 0..n. A null profile falls back to the 360° default.
        /// </summary>
        public static BendPullReport Analyze(IList<Vec3> segStart, IList<Vec3> segEnd,
                                             BendPullProfile profile,
                                             IEnumerable<int> pullNodes,
                                             RunEndKind startKind, RunEndKind endKind,
                                             double? knownBendRadiusFeet)
        {
            if (profile == null) profile = BendPullProfile.Default();

            var report = new BendPullReport
            {
                ProfileName = profile.Name,
                CodeEdition = profile.CodeEdition ?? "",
                ThresholdDegrees = profile.MaxAccumulatedDegrees,
                MinBendRadiusFeet = knownBendRadiusFeet,
            };

            // With no segments the report carries only the Info finding; returning here also keeps
            // BuildStops from reading segStart[0].
            int n = segStart != null ? segStart.Count : 0;
            if (n == 0)
            {
                report.Findings.Add(new AdvisoryFinding(AdvisorySeverity.Info, CodeEmpty,
                                                       "The route has no segments to analyze."));
                return report;
            }

            var dirs = new Vec3[n];
            for (int k = 0; k < n; k++)
            {
                var delta = segEnd[k] - segStart[k];
                // Unit directions feed only the joint angles below; lengths come from the raw
                // delta.
                dirs[k] = delta.Normalized(1e-9);
                double len = delta.Length;
                report.StraightLengths.Add(len);
                report.DevelopedLengthFeet += len;
                // Vertical change is split by sign: Z from 10 to 14 adds 4 to RiseFeet, 14 to 9
                // adds 5 to DropFeet, and a level segment changes neither total.
                double dz = segEnd[k].Z - segStart[k].Z;
                if (dz > 0) report.RiseFeet += dz;
                else report.DropFeet += -dz;
            }

            // Bend angle at each interior joint, normalized to the standard elbow set.
            var bendAt = new double[n];
            for (int k = 1; k < n; k++)
            {
                double raw = VecMath.AngleDeg(dirs[k - 1], dirs[k]);
                // Angles at or under the straight tolerance count as 0, so nearly collinear joints
                // add no bend and no stop. Other angles are snapped by NormalizeBendToStandard
                // before they are summed.
                double ba = raw <= RunTemplateTolerances.StraightAngleDeg ? 0.0
                                       : RunTemplateTolerances.NormalizeBendToStandard(raw);
                bendAt[k] = ba;
                if (ba <= 0) continue;
                report.BendCount++;
                report.TotalBendDegrees += ba;
                report.BendAngles.Add(ba);
                if (RunTemplateTolerances.BendExceedsStandardElbow(ba))
                    report.Findings.Add(new AdvisoryFinding(AdvisorySeverity.Confirmed, CodeSharpBend,
                        "Bend at node " + k + " is " + ba.ToString("0.##") + "° — sharper than a standard 90° elbow (not buildable)."));
            }

            // Each Open end counts once, so one Open end and one of another kind give 1 open and 1
            // connected.
            report.OpenEndpoints = (startKind == RunEndKind.Open ? 1 : 0)
                                 + (endKind == RunEndKind.Open ? 1 : 0);
            report.ConnectedEndpoints = 2 - report.OpenEndpoints;

            // Nodes 0 and n always bound the run. Caller nodes outside 1..n-1 are dropped and
            // duplicates collapse, so {2, 2, 7, 0} on a 4-segment run gives 0, 2, 4. The sorted
            // order is what makes consecutive pairs valid sections.
            var pulls = new SortedSet<int> { 0, n };
            if (pullNodes != null) foreach (int pn in pullNodes) if (pn > 0 && pn < n) pulls.Add(pn);
            report.PullPointNodes.AddRange(pulls);

            var pa = new List<int>(pulls);
            for (int p = 0; p < pa.Count - 1; p++)
            {
                int from = pa[p], to = pa[p + 1];
                var sec = new AdvisorySection { Index = p, FromNode = from, ToNode = to };
                // Only joints strictly inside the section count, so a bend exactly on a pull node
                // belongs to neither neighbour. With pulls 0, 2, 4, section 0 sums bendAt[1] and
                // section 1 sums bendAt[3].
                for (int k = from + 1; k < to; k++)
                {
                    if (bendAt[k] <= 0) continue;
                    sec.AccumulatedDegrees += bendAt[k];
                    sec.BendCount++;
                }
                // Segments from..to-1 lie in the section, so section lengths split the whole run
                // with no overlap.
                for (int k = from; k < to; k++) sec.DevelopedLengthFeet += report.StraightLengths[k];
                // The 1e-9 slack keeps an exact total from tripping: four 90° bends give 360 and
                // pass the default, while a further 45° gives 405 and is flagged.
                sec.OverAllowance = sec.AccumulatedDegrees > profile.MaxAccumulatedDegrees + 1e-9;
                if (sec.OverAllowance)
                    report.Findings.Add(new AdvisoryFinding(AdvisorySeverity.Review, CodeOverAllowance,
                        "Section " + (p + 1) + " accumulates " + sec.AccumulatedDegrees.ToString("0.#")
                        + "° between pull points — over the " + profile.MaxAccumulatedDegrees.ToString("0.#")
                        + "° advisory allowance. Consider adding a pull point.", p));
                report.Sections.Add(sec);
            }

            // Asked for only when the run has bends, since a straight run needs no radius.
            if (knownBendRadiusFeet == null && report.BendCount > 0)
                report.Findings.Add(new AdvisoryFinding(AdvisorySeverity.Review, CodeUnknownRadius,
                    "Bend radius is not determined from the recorded geometry — verify against the project standard."));

            BuildStops(report, segStart, segEnd, bendAt, pulls, profile.MaxAccumulatedDegrees, n);
            return report;
        }

        // Walk the backbone from P1; bank the accumulated bend angle and clear it at each pull point.
        private static void BuildStops(BendPullReport r, IList<Vec3> segStart, IList<Vec3> segEnd,
                                       double[] bendAt, SortedSet<int> pulls, double threshold, int n)
        {
            double accum = 0.0;
            // The start stop is always first and the end stop always last, with pull and bend
            // stops between them in node order.
            r.Stops.Add(new AdvisoryStop { NodeIndex = 0, Kind = "Start", Position = segStart[0], Label = "P1 (start)" });
            for (int k = 1; k < n; k++)
            {
                var pos = segStart[k];
                // At a pull node the stop records the total reached so far, then resets it. Any
                // bend at that node is skipped, matching the section sums.
                if (pulls.Contains(k))
                {
                    r.Stops.Add(new AdvisoryStop { NodeIndex = k, Kind = "Pull", Position = pos, RunningDegrees = accum, Label = "PP (pull point)" });
                    accum = 0.0;
                    continue;
                }
                if (bendAt[k] <= 0) continue; // coincident/collinear joint — nothing to set
                accum += bendAt[k];
                // Uses the same threshold and slack as the section test, but on the running total,
                // so every bend after the sum first passes the allowance is marked until a pull
                // resets it. Bends of 180, 135 and 90 with no pulls run to 180, 315 and 405, so
                // only the third stop is over.
                bool over = accum > threshold + 1e-9;
                r.Stops.Add(new AdvisoryStop { NodeIndex = k, Kind = "Bend", BendAngleDeg = bendAt[k],
                                               RunningDegrees = accum, Position = pos, OverAllowance = over,
                                               Label = "B" + k + "  " + bendAt[k].ToString("0.#") + "°  (Σ " + accum.ToString("0.#") + "°)" });
            }
            // Point labels count from 1, so a 3-segment run ends at "P4 (end)". RunningDegrees
            // here is what accumulated since the last pull.
            r.Stops.Add(new AdvisoryStop { NodeIndex = n, Kind = "End", Position = segEnd[n - 1],
                                           RunningDegrees = accum, Label = "P" + (n + 1) + " (end)" });
        }
    }
}
