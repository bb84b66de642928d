/*
 * Counts successful and failed bend-pair creations during one repeat batch and formats them into a
 * summary message. Each failure reason is shortened to one line when it is recorded. The summary
 * lists at most eight reasons and gives a count for the rest.
 */
using System.Collections.Generic;
using System.Text;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class BendBatchOutcome
    {
        /// <summary>
        /// Limit on listed reasons; the rest appear only as a "… and N more" count.
        /// </summary>
        private const int MaxFailuresShown = 8;

        private readonly List<string> _failures = new List<string>();

        public BendBatchOutcome() { }

        public int Created { get; private set; }
        /// <summary>
        /// Equals the number of recorded reasons, so every RecordFailure counts as one failed pair.
        /// </summary>
        public int Failed { get { return _failures.Count; } }
        public IList<string> FailureReasons { get { return _failures; } }

        public bool AnySuccess { get { return Created > 0; } }
        public bool AnyActivity { get { return Created > 0 || _failures.Count > 0; } }

        public void RecordSuccess() { Created++; }

        public void RecordFailure(string reason) { _failures.Add(Compact(reason)); }

        /// <summary>
        /// Keeps only the first line, trimmed. A null, empty or blank first line becomes a default
        /// text. Anything over 140 characters is cut to 137 plus "...", giving exactly 140.
        /// </summary>
        public static string Compact(string message)
        {
            if (string.IsNullOrEmpty(message)) return "pair could not be created";
            int cut = message.IndexOfAny(new char[] { '\r', '\n' });
            string first = (cut >= 0 ? message.Substring(0, cut) : message).Trim();
            if (first.Length == 0) first = "pair could not be created";
            if (first.Length > 140) first = first.Substring(0, 137) + "...";
            return first;
        }

        public string BuildSummary(string title, double angleDeg)
        {
            // Null when nothing was recorded, so a caller can skip the message altogether.
            if (!AnyActivity) return null;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("{0} at {1:0.##}° — repeat pairs finished.", title, angleDeg));
            sb.AppendLine();
            sb.AppendLine(string.Format("Created: {0} pair{1}", Created, Created == 1 ? "" : "s"));
            sb.AppendLine(string.Format("Failed:  {0} pair{1}", Failed, Failed == 1 ? "" : "s"));
            if (_failures.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Failures:");
                int shown = System.Math.Min(_failures.Count, MaxFailuresShown);
                for (int i = 0; i < shown; i++) sb.AppendLine(string.Format("  {0}. {1}", i + 1, _failures[i]));
                if (_failures.Count > shown) sb.AppendLine(string.Format("  … and {0} more.", _failures.Count - shown));
            }
            if (Created > 0)
            {
                sb.AppendLine();
                sb.AppendLine("All created pairs are a single Undo.");
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
