using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Severity color/posture for the final dialog header.
    /// </summary>
    public enum BatchResultTone { Success, Review, Failure }

    /// <summary>
    /// A contractor-language rendering of a real transaction outcome. <see cref="Headline"/> is one
    /// short sentence; <see cref="PrimaryLines"/> are the everyday explanation, grouped by CAUSE (never
    /// one card per run).
    /// </summary>
    public sealed class BatchResultPresentation
    {
        public string Headline;
        public BatchResultTone Tone;
        /// <summary>Everyday lines: success/issue summary, then a plain cause sentence with what to do.</summary>
        public List<string> PrimaryLines = new List<string>();
    }

    /// <summary>
    /// Converts the rebuild transaction's outcome into contractor-readable dialog content,
    /// grouping individual failures by cause. Purely a data-to-text transform.
    /// </summary>
    public static class BatchResultPresenter
    {
        /// <summary>
        /// Picks one of three tones. Full failure needs no commit or no successes. Success needs a
        /// commit, some successes and no failures. Review means some runs succeeded and some
        /// failed.
        /// </summary>
        public static BatchResultPresentation Build(int succeeded, int failed, int skipped, bool committed,
            List<FailureGroup> grouped, IList<string> failedRunNames)
        {
            BatchResultPresentation pres = new BatchResultPresentation();
            // A null group list is treated as empty, so no cause blocks are added.
            if (grouped == null) grouped = new List<FailureGroup>();

            // An uncommitted transaction or zero successes is reported as a full failure, even
            // when failed is also zero. The text then says the model was left unchanged.
            if (!committed || succeeded == 0)
            {
                pres.Tone = BatchResultTone.Failure;
                pres.Headline = "REBUILD COULD NOT BE COMPLETED";
                pres.PrimaryLines.Add("No runs were rebuilt.");
                AppendCauseBlocks(pres.PrimaryLines, grouped);
                pres.PrimaryLines.Add("");
                pres.PrimaryLines.Add("Nothing was changed in your model.");
                return pres;
            }

            if (failed == 0)
            {
                pres.Tone = BatchResultTone.Success;
                pres.Headline = "REBUILD COMPLETE";
                pres.PrimaryLines.Add(Runs(succeeded) + " rebuilt successfully.");
                return pres;
            }

            pres.Tone = BatchResultTone.Review;
            // Example: failed = 3 gives "REBUILD COMPLETED WITH 3 RUNS REQUIRING REVIEW"; failed =
            // 1 drops the trailing S.
            pres.Headline = "REBUILD COMPLETED WITH " + failed + " RUN" + (failed == 1 ? "" : "S") + " REQUIRING REVIEW";
            pres.PrimaryLines.Add(Runs(succeeded) + " rebuilt successfully.");
            pres.PrimaryLines.Add(Runs(failed) + " could not be rebuilt.");

            if (failed == 1)
            {
                // Singular friendly explanation instead of a one-row table.
                string failedName = FirstName(failedRunNames);
                // Only the first group is used for the single-failure wording; null is passed on
                // when no group was supplied.
                FailureGroup g = grouped.Count > 0 ? grouped[0] : null;
                pres.PrimaryLines.Add("");
                pres.PrimaryLines.Add("Run " + failedName + " needs review");
                pres.PrimaryLines.Add(FailureClassifier.FriendlyCauseSentence(g, 1));
                pres.PrimaryLines.Add("");
                pres.PrimaryLines.Add("What to do:");
                pres.PrimaryLines.Add(FailureClassifier.FriendlyStepsSentence(g, 1));
            }
            else
            {
                AppendCauseBlocks(pres.PrimaryLines, grouped);
            }

            pres.PrimaryLines.Add("");
            pres.PrimaryLines.Add("Your successful runs were kept.");
            return pres;
        }

        /// <summary>Everyday per-cause explanation block(s) for a group list.</summary>
        private static void AppendCauseBlocks(List<string> lines, List<FailureGroup> grouped)
        {
            // Re-aggregate by friendly bucket so distinct internal codes that read identically are
            // explained ONCE with how many runs were affected.
            List<string> order = new List<string>();
            // The first group seen under each key supplies the wording. The separate order list
            // keeps blocks in first-seen order, since Dictionary enumeration order is not
            // something to rely on.
            Dictionary<string, FailureGroup> exemplar = new Dictionary<string, FailureGroup>();
            Dictionary<string, int> affected = new Dictionary<string, int>();
            foreach (FailureGroup g in grouped)
            {
                if (g == null) continue;
                string key = FailureClassifier.FriendlyGroupKey(g);
                if (!affected.ContainsKey(key)) { order.Add(key); exemplar[key] = g; affected[key] = 0; }
                // A group without a positive RunCount still counts as one run. For example, counts
                // 2 and 0 under the same key report 3.
                affected[key] += g.RunCount > 0 ? g.RunCount : 1;
            }
            foreach (string key in order)
            {
                FailureGroup g = exemplar[key];
                int n = affected[key];
                lines.Add("");
                lines.Add(FailureClassifier.FriendlyCauseSentence(g, n));
                lines.Add("What to do: " + FailureClassifier.FriendlyStepsSentence(g, n));
            }
        }

        private static string Runs(int n) { return n + (n == 1 ? " run" : " runs"); }

        private static string FirstName(IList<string> names)
        {
            if (names != null)
                for (int i = 0; i < names.Count; i++)
                    if (!string.IsNullOrEmpty(names[i])) return names[i];
            // Placeholder used when the list is null or holds no non-empty name, so the sentence
            // still reads.
            return "(run)";
        }
    }
}
