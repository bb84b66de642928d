using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Pure wording for the compact preview summary cards, so the cards and the message
    /// above them cannot disagree.
    /// </summary>
    public static class PreflightSummaryText
    {
        /// <summary>
        /// Detail lines behind the Selected cards: setup required first, then warnings, then ready.
        /// </summary>
        public static List<string> CardCountLines(PreflightTypeCounts c)
        {
            var lines = new List<string>();
            // Null counts give an empty list, without even the total line.
            if (c == null)
                return lines;

            lines.Add($"Selected runs: {c.Total}");
            // Zero counts are left out. For example, Total 3, SetupRequired 1, Ready 2 gives
            // "Selected runs: 3", "Setup required: 1 run" and "Ready: 2 runs".
            if (c.SetupRequired > 0)
                lines.Add($"   Setup required: {Runs(c.SetupRequired)}");
            if (c.Warnings > 0)
                lines.Add($"   Warnings: {Runs(c.Warnings)}");
            if (c.Ready > 0)
                lines.Add($"   Ready: {Runs(c.Ready)}");
            return lines;
        }

        private static string Runs(int n) => $"{n} {(n == 1 ? "run" : "runs")}";

        /// <summary>
        /// Detail for the unavailable couplings: a count line, then one line per named coupling.
        /// </summary>
        public static List<string> CouplingShortfallLines(IList<string> couplingNames)
        {
            var lines = new List<string>();
            // The count is the list size, including null or empty names, which get no bullet line
            // below.
            int count = couplingNames != null ? couplingNames.Count : 0;
            lines.Add(count <= 1
                ? "1 recorded coupling family is not loaded in this project."
                : $"{count} recorded coupling families are not loaded in this project.");
            if (couplingNames != null)
            {
                foreach (var name in couplingNames)
                {
                    if (!string.IsNullOrEmpty(name))
                        lines.Add("   • " + name);
                }
            }
            return lines;
        }

        /// <summary>
        /// The one-line summary above the Selected cards; always agrees with the counts.
        /// </summary>
        public static string SelectionSummary(int total, int setupRequired, int warnings, int ready)
        {
            // Plural and verb follow total, not setupRequired. For example, (3, 1, 1, 1) gives "1
            // of 3 selected runs need fitting setup (1 with warnings, 1 ready)."
            string head = setupRequired + " of " + total + " selected run" + (total == 1 ? "" : "s")
                  + (total == 1 ? " needs" : " need") + " fitting setup";

            var rest = new List<string>();
            if (warnings > 0) rest.Add(warnings + " with warnings");
            if (ready > 0) rest.Add(ready + " ready");

            return head + (rest.Count > 0 ? " (" + string.Join(", ", rest) + ")" : "") + ".";
        }
    }
}
