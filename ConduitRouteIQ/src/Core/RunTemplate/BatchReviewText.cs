using System;
using System.Collections.Generic;
using System.Linq;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Small pure helpers for the batch review UI: plain-text status reasons,
    /// readable geometry categories, a rebuild-readiness summary, and the
    /// all-or-nothing decision result text. Kept Revit-free so the wording is
    /// consistent everywhere it is shown.
    /// </summary>
    public static class RunReviewReason
    {
        /// <summary>Plain-text, truthful reason a run is not Ready (and what fixes it).</summary>
        public static string Describe(RunBatchItem it, ConflictBehavior behavior)
        {
            if (it == null) return "No run.";
            ConduitRunTemplate t = it.Template;

            // The status is recomputed from the item and the current conflict setting on every
            // call, so this reason, Category and BatchSummary agree for the same behavior.
            switch (BatchStatus.Compute(it, behavior))
            {
                // Ready has no reason: the result is an empty string, not null.
                case RunReviewStatus.Ready:                return "";
                case RunReviewStatus.Legacy:
                    if (t != null && !string.IsNullOrWhiteSpace(t.LegacyReason)) return "Legacy: " + t.LegacyReason;
                    return "Recorded in an older format that cannot be rebuilt.";

                case RunReviewStatus.Unsupported:
                    // Item-level diagnostics come first (an error there beats plan errors), then
                    // plan errors, then plan warnings, then generic text.
                    return FirstMsg(it.Diagnostics)
                        ?? FirstPlanMsg(it.Plan, RunDiagnosticSeverity.Error)
                        ?? FirstPlanMsg(it.Plan, RunDiagnosticSeverity.Warning)
                        ?? "Contains geometry this tool cannot rebuild as recorded.";

                case RunReviewStatus.TypeMappingRequired:
                    // Join turns a null or empty list into "(unnamed)", giving e.g. "Map conduit
                    // type: (unnamed)".
                    return "Map conduit type: " + Join(it.Mapping?.UnmatchedTypeNames);
                case RunReviewStatus.LevelMappingRequired:
                    return "Map level: " + Join(it.Mapping?.UnmatchedLevelNames);

                case RunReviewStatus.ExistingConflict:
                    return "Duplicates existing conduit in the model (skipped under the current On-conflict setting).";

                case RunReviewStatus.ReviewRequired:
                {
                    // Checked here because the CanBuild read below would throw on a null plan.
                    if (it.Plan == null) return "No rebuild plan could be produced for this run.";
                    {
                        string e = FirstPlanMsg(it.Plan, RunDiagnosticSeverity.Error);
                        if (e != null) return e;
                    }
                    {
                        string w = FirstPlanMsg(it.Plan, RunDiagnosticSeverity.Warning);
                        if (w != null) return w;
                    }
                    // Reached only when the plan has no error or warning diagnostics at all.
                    if (!it.Plan.CanBuild) return "The planner cannot build this run (geometry could not be resolved).";
                    return "A non-blocking warning was reported; review before rebuilding.";
                }
            }
            // Only reached for a status value not handled above.
            return "Review required.";
        }

        /// <summary>A readable grouping label for the geometry/blocker filter list.</summary>
        public static string Category(RunBatchItem it, ConflictBehavior behavior)
        {
            if (it == null) return "Unknown";
            switch (BatchStatus.Compute(it, behavior))
            {
                case RunReviewStatus.Ready:                return "Ready";
                case RunReviewStatus.Legacy:               return "Legacy";
                case RunReviewStatus.TypeMappingRequired:  return "Type mapping";
                case RunReviewStatus.LevelMappingRequired: return "Level mapping";
                case RunReviewStatus.ExistingConflict:     return "Existing conflict";
                case RunReviewStatus.ReviewRequired:       return "Review (needs approval)";
                case RunReviewStatus.Unsupported:
                    // Bend angle is tested first, so a plan carrying both codes is grouped under
                    // "Bend angle".
                    if (HasPlanCode(it.Plan, "REBUILD_BEND_TOO_SHARP"))    return "Bend angle";
                    if (HasPlanCode(it.Plan, "REBUILD_SEGMENT_TOO_SHORT")) return "Short segment";
                    return "Unsupported geometry";
            }
            return "Not ready";
        }

        // ---- diagnostics helpers ------------------------------------------

        private static bool HasPlanCode(RunRebuildPlan plan, string code)
        {
            if (plan?.Diagnostics == null) return false;
            foreach (RunDiagnostic d in plan.Diagnostics)
                if (d != null && d.Code == code) return true;
            return false;
        }
        private static string FirstMsg(List<RunDiagnostic> ds)
        {
            if (ds == null) return null;
            foreach (RunDiagnostic d in ds)
                if (d != null && d.Severity == RunDiagnosticSeverity.Error) return d.Message;
            foreach (RunDiagnostic d in ds) if (d != null) return d.Message;
            return null;
        }
        private static string FirstPlanMsg(RunRebuildPlan plan, RunDiagnosticSeverity sev)
        {
            if (plan?.Diagnostics == null) return null;
            foreach (RunDiagnostic d in plan.Diagnostics)
                if (d != null && d.Severity == sev) return d.Message;
            return null;
        }
        private static string Join(List<string> names)
        {
            // ["A", "B"] gives "A, B"; null or empty gives "(unnamed)".
            return (names != null && names.Count > 0) ? string.Join(", ", names) : "(unnamed)";
        }
    }

    /// <summary>
    /// Plain-text wording for the all-or-nothing batch result screen, so a
    /// partial failure is NEVER presented as a clean success.
    /// </summary>
    public static class BatchResultText
    {
        /// <summary>
        /// Whether to show the "place N run(s)?" approval prompt. It must appear when
        /// at least one run succeeded — including mixed success/fail batches.
        /// </summary>
        public static bool ShouldPromptApproval(int succeeded) => succeeded > 0;

        /// <summary>
        /// Headline for the non-verbose result screen. "Nothing was created; all
        /// attempted runs were rolled back." only when NOTHING succeeded at all.
        /// When some runs succeeded but the batch was not committed, the message
        /// says no changes were kept.
        /// </summary>
        public static string Headline(int succeeded, bool committed)
        {
            // Success count is checked before committed, so zero successes reads "Nothing was
            // created" even when committed is true.
            if (succeeded == 0) return "Nothing was created; all attempted runs were rolled back.";
            if (!committed)     return "Batch rolled back — no changes kept.";
            return "Batch committed.";
        }

        /// <summary>
        /// Verbose-mode outcome headline. Unlike <see cref="Headline"/>, this
        /// first keys off whether the transaction actually COMMITTED, then
        /// reports how many runs were kept and how many failed.
        /// </summary>
        public static string OutcomeHeadline(int succeeded, int failed, bool committed)
        {
            // Unlike Headline, commit state decides first; with zero successes the rolled-back
            // wording is the same as Headline's.
            if (!committed)
                return succeeded != 0
                    ? "Batch rolled back — no changes kept."
                    : "Nothing was created; all attempted runs were rolled back.";
            // Committed but nothing succeeded: the wording says runs failed rather than that
            // nothing was attempted.
            if (succeeded == 0) return "Nothing was kept; all attempted runs failed and were rolled back.";
            if (failed > 0)     return $"Kept {succeeded} run(s); {failed} run(s) failed and were rolled back.";
            return $"Batch committed — {succeeded} run(s) kept.";
        }

        /// <summary>
        /// The visible attestation line: how many model elements were created by
        /// runs that failed and were then rolled back, and whether any of them
        /// survived the rollback.
        /// </summary>
        public static string ResidualAuditLine(int rolledBackElementCount, int residualCount)
        {
            // Any residual wins over the success line; the two counts are not checked against each
            // other.
            if (residualCount > 0)
                return $"RESIDUAL AUDIT FAILED: {residualCount} of {rolledBackElementCount} element(s) that should have been removed survived.";
            return $"Residual audit: {rolledBackElementCount} element(s) created by failed run(s) " +
                   "were rolled back — 0 residual confirmed.";
        }

        /// <summary>
        /// Roster of the failed (rolled-back) runs for the verbose report:
        /// "name — reason", one line each, capped so a mass failure cannot grow
        /// an unbounded message box. The overflow line keeps the count truthful
        /// about what is not shown.
        /// </summary>
        public static List<string> FailedRosterLines(IList<string> names, IList<string> reasons,
                                                     int max = 200)
        {
            var lines = new List<string>();
            if (names == null) return lines;
            int n = names.Count;
            // shown = min(n, max). With 250 names and max 200, 200 lines are listed plus "… and 50
            // more failed run(s).".
            int shown = n < max ? n : max;
            for (int i = 0; i < shown; i++)
            {
                string nm = string.IsNullOrEmpty(names[i]) ? "(run)" : names[i];
                // reasons may be null or shorter than names; a missing or empty reason gets the
                // default text.
                string rs = (reasons != null && i < reasons.Count && !string.IsNullOrEmpty(reasons[i]))
                    ? reasons[i] : "Run failed (rolled back).";
                lines.Add("• " + nm + " — " + rs);
            }
            if (n > max) lines.Add("… and " + (n - max) + " more failed run(s).");
            return lines;
        }
    }

    /// <summary>
    /// Resolves what a batch does with the model once every selected run has been
    /// attempted, given the policy, how many succeeded/failed, and whether the
    /// operator approved placing the successful runs. Pure so it is unit-testable.
    /// </summary>
    public static class BatchCommitDecision
    {
        /// <summary>
        /// Order matters. Zero successes always roll back, whatever the policy or approval.
        /// ContinueOnFailure commits any success (3 ok, 1 failed → Commit). Otherwise any failure
        /// rolls back. AllOrNothing with no failures commits without approval, and any other policy
        /// leaves it to the operator's approval.
        /// </summary>
        public static BatchFinalAction Decide(int succeeded, int failed,
                                              BatchCommitPolicy policy, bool approved)
        {
            if (succeeded <= 0) return BatchFinalAction.RollBackAll;
            if (policy == BatchCommitPolicy.ContinueOnFailure) return BatchFinalAction.Commit;
            if (failed > 0) return BatchFinalAction.RollBackAll;
            if (policy == BatchCommitPolicy.AllOrNothing) return BatchFinalAction.Commit;
            return approved ? BatchFinalAction.Commit : BatchFinalAction.RollBackAll;
        }
    }

    /// <summary>Rebuild-readiness summary: how many batch rows fall in each review status.</summary>
    public sealed class BatchSummary
    {
        public int Total;
        public int Ready;
        public int Review;
        public int Unsupported;
        public int Mapping;
        public int Conflict;
        public int Legacy;

        /// <summary>
        /// Null items are skipped entirely. Each other item adds to Total and to at most one
        /// bucket. Type and level mapping share Mapping. A status not listed adds only to Total, so
        /// the buckets can sum to less than Total.
        /// </summary>
        public static BatchSummary Of(IEnumerable<RunBatchItem> items, ConflictBehavior behavior)
        {
            var summary = new BatchSummary();
            if (items == null) return summary;
            foreach (RunBatchItem it in items)
            {
                if (it == null) continue;
                summary.Total++;
                switch (BatchStatus.Compute(it, behavior))
                {
                    case RunReviewStatus.Ready:                summary.Ready++; break;
                    case RunReviewStatus.ReviewRequired:       summary.Review++; break;
                    case RunReviewStatus.Unsupported:          summary.Unsupported++; break;
                    case RunReviewStatus.TypeMappingRequired:
                    case RunReviewStatus.LevelMappingRequired: summary.Mapping++; break;
                    case RunReviewStatus.ExistingConflict:     summary.Conflict++; break;
                    case RunReviewStatus.Legacy:               summary.Legacy++; break;
                }
            }
            return summary;
        }
    }
}
