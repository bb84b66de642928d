/*
 * Turns raw per-run rebuild failures into grouped, user-facing summaries. A failure's trimmed,
 * uppercased code picks its category, cause and fix hint. Its message, with every number collapsed
 * to "#", joins the code and category into a key, so Group merges occurrences that differ only in
 * ids or counts. Group counts occurrences and distinct run names per key, then orders the groups
 * by category rank, run count and cause. SummaryLines and the friendly sentence methods render
 * those groups without changing the input strings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// One recorded run's failure, with its own raw (technical) detail.
    /// </summary>
    public sealed class RunFailure
    {
        public string RunName;
        /// <summary>
        /// Matching trims and uppercases this, so " fitting" and "FITTING" classify alike; null
        /// acts as an empty code.
        /// </summary>
        public string Code;      // original bracketed code, e.g. "FITTING" or "MISSING_FITTING_TYPE"
        public string Message;   // raw message text (may contain ElementIds / schema numbers)

        public RunFailure() { }
        public RunFailure(string runName, string code, string message)
        {
            RunName = runName; Code = code; Message = message;
        }
    }

    /// <summary>One grouped, user-facing problem — the primary summary unit.</summary>
    public sealed class FailureGroup
    {
        public FailureCategory Category;
        public string Code;          // original code (for drilldown / analysis continuity)
        public string Cause;         // primary summary axis: the user-facing cause
        public string Subject;       // first single-quoted text in the message when present, else null
        public string FixHint;       // short guidance
        /// <summary>
        /// Filled only at the end of Group, from RunNames.Count. For example, run A failing twice
        /// and run B once under the same key give Occurrences 3 and RunCount 2.
        /// </summary>
        public int RunCount;         // distinct affected runs (the headline number)
        public int Occurrences;      // raw occurrences before de-duplication
        public List<string> RunNames = new List<string>();
        /// <summary>
        /// Comes from the first failure that created the group; later members with the same key do
        /// not replace it.
        /// </summary>
        public string SampleDetail;  // unsanitized raw message — Details only
    }

    /// <summary>
    /// Classifies raw rebuild failures into user-facing categories + causes, normalizes
    /// numeric variability, and groups duplicate occurrences — all decoupled from Revit.
    /// Raw original strings are never mutated — Classify only matches on them.
    /// </summary>
    public static class FailureClassifier
    {
        /// <summary>
        /// An optional minus, digits and an optional fraction form one token, so "-12.5" becomes a
        /// single "#". Digits inside words also collapse, so "Elbow90" becomes "Elbow#".
        /// </summary>
        private static readonly Regex NumberRun = new Regex(@"-?\d+(\.\d+)?", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// Captures text between single quotes; at least one non-quote character is required.
        /// </summary>
        private static readonly Regex Quoted = new Regex(@"'([^']+)'", RegexOptions.Compiled);

        // ---------------------------------------------------------------------
        // Categorize — pure, by stable code (not message text).
        // ---------------------------------------------------------------------
        public static FailureCategory Categorize(string code, string message)
        {
            // The message is not read; the category depends on the normalized code alone, and any
            // code outside these two lists falls to Other.
            string c = (code ?? string.Empty).Trim().ToUpperInvariant();
            switch (c)
            {
                case "MISSING_FITTING_TYPE":
                case "ACQUISITION_FAILED":
                case "ROUTING":
                    return FailureCategory.Configuration;
                case "FITTING":
                case "SEGMENT":
                case "VERIFY_GEOM":
                case "VERIFY_CONN":
                case "VERIFY_DIR":
                case "VERIFY_COUNT":
                case "BUILD_DEGENERATE_ELBOW":
                case "REBUILD_BEND_TOO_SHARP":
                case "BUILD_SEGMENT_TOO_SHORT":
                case "BUILD_BAD_SEGMENT":
                case "REBUILD_SEGMENT_TOO_SHORT":
                case "REBUILD_LENGTH_INVARIANT":
                    return FailureCategory.Geometry;
                // Any unknown/unmapped code lands here, outside the two named categories above.
                default:
                    return FailureCategory.Other;
            }
        }

        // ---------------------------------------------------------------------
        // CauseFor — the primary summary axis. Unrecognized codes get a generic
        // cause that names the code.
        // ---------------------------------------------------------------------
        public static string CauseFor(string code)
        {
            // Also labels PLAN, TYPE, LEVEL, READONLY and EXCEPTION, which Categorize still places
            // in Other.
            string c = (code ?? string.Empty).Trim().ToUpperInvariant();
            switch (c)
            {
                case "MISSING_FITTING_TYPE":
                case "ACQUISITION_FAILED":
                    return "Recorded coupling not available";
                case "ROUTING":
                    return "Coupling assignment could not be applied";
                case "FITTING":
                    return "Fitting could not be created";
                case "SEGMENT":
                    return "Conduit segment could not be created";
                case "VERIFY_GEOM":
                    return "Rebuilt geometry failed verification";
                case "VERIFY_DIR":
                    return "Segment reversed/collapsed after fitting creation";
                case "VERIFY_CONN":
                    return "Rebuilt run is not connected through its fitting";
                case "VERIFY_COUNT":
                    return "Rebuilt element count did not match the plan";
                case "BUILD_DEGENERATE_ELBOW":
                    return "Recorded bend is not a reconstructable elbow";
                case "BUILD_SEGMENT_TOO_SHORT":
                case "REBUILD_SEGMENT_TOO_SHORT":
                    return "Segment too short to rebuild";
                case "REBUILD_BEND_TOO_SHARP":
                    return "Bend sharper than a standard elbow";
                case "BUILD_BAD_SEGMENT":
                case "REBUILD_LENGTH_INVARIANT":
                    return "Recorded geometry could not be rebuilt";
                case "PLAN":
                    return "No rebuild plan could be produced";
                case "TYPE":
                    return "Destination conduit type could not be resolved";
                case "LEVEL":
                    return "Destination level could not be resolved";
                case "READONLY":
                    return "The document is read-only";
                case "EXCEPTION":
                    return "Unexpected error during rebuild";
                default:
                    // Embeds the code as passed, untrimmed and in its own case; for example
                    // "VERIFY_X" gives "Run failed (VERIFY_X)", while null or blank gives "Run
                    // failed".
                    return string.IsNullOrWhiteSpace(code) ? "Run failed" : "Run failed (" + code + ")";
            }
        }

        public static string FixHintFor(string code)
        {
            string c = (code ?? string.Empty).Trim().ToUpperInvariant();
            switch (c)
            {
                case "MISSING_FITTING_TYPE":
                case "ACQUISITION_FAILED":
                    return "Load the source Revit link (or make the required coupling available in the host project), then rebuild the affected runs.";
                case "ROUTING":
                    return "Check the conduit type's Union fitting: Edit Type → Fittings → Union.";
                default:
                    // Reuses Categorize so every geometry code shares one hint without being
                    // listed here; passing null is harmless because Categorize ignores the
                    // message.
                    if (Categorize(code, null) == FailureCategory.Geometry)
                        return "Reconstruction/geometry issue — review or re-record this run.";
                    break;
            }
            // Reached for Other-category codes and for unknown ones.
            return "See Details for the technical diagnostic.";
        }

        // ---------------------------------------------------------------------
        // GroupKey / Group — every numeric token in the message is collapsed to "#"
        // so occurrence-varying numbers do not split groups.
        // ---------------------------------------------------------------------
        private static string Normalize(string message)
        {
            // Null or empty gives the empty string, so every failure that has no message and the
            // same code shares one group.
            if (string.IsNullOrEmpty(message)) return "";
            // Example: "Elbow 1234  failed at 3.5 ft" becomes "elbow # failed at # ft" after the
            // number, whitespace and lowercase steps, so differences in casing and spacing also
            // stop splitting groups.
            string collapsed = NumberRun.Replace(message, "#");
            collapsed = Spaces.Replace(collapsed, " ").Trim();
            return collapsed.ToLowerInvariant();
        }

        /// <summary>
        /// Dedup key for the Group aggregator: category → code → normalized message.
        /// Any numeric token is collapsed to "#" before comparison, so ElementId/
        /// connector/span/count variability merges into one group.
        /// </summary>
        public static string GroupKey(string code, string message)
        {
            FailureCategory cat = Categorize(code, message);
            string norm = Normalize(message);
            // The category comes from the code alone, so it adds no split beyond the code part.
            // The key joins the category's integer value, the trimmed uppercase code and the
            // normalized message with "|".
            return ((int)cat) + "|" + ((code ?? "").Trim().ToUpperInvariant()) + "|" + norm;
        }

        private static string ExtractSubject(string message)
        {
            if (string.IsNullOrEmpty(message)) return null;
            Match m = Quoted.Match(message);
            // Returns the trimmed first quoted text, or null; SummaryLines shows it as
            // "Required:".
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        public static List<FailureGroup> Group(IEnumerable<RunFailure> failures)
        {
            var byKey = new Dictionary<string, FailureGroup>();
            // Shares its keys with byKey; each set rejects repeated run names while RunNames keeps
            // them in first-seen order.
            var runsSeenByKey = new Dictionary<string, HashSet<string>>();

            if (failures != null)
            {
                foreach (RunFailure f in failures)
                {
                    // Null entries are skipped and add to no count.
                    if (f == null) continue;
                    string key = GroupKey(f.Code, f.Message);
                    FailureGroup g;
                    if (!byKey.TryGetValue(key, out g))
                    {
                        // Every descriptive field is fixed by the first failure for this key.
                        // Messages "Type 'Elbow 90' missing" and "Type 'Elbow 45' missing"
                        // normalize alike, so both join one group whose Subject stays "Elbow 90";
                        // Code keeps that first failure's original casing.
                        g = new FailureGroup
                        {
                            Category = Categorize(f.Code, f.Message),
                            Code = (f.Code ?? string.Empty).Trim(),
                            Cause = CauseFor(f.Code),
                            Subject = ExtractSubject(f.Message),
                            FixHint = FixHintFor(f.Code),
                            SampleDetail = f.Message
                        };
                        byKey[key] = g;
                        runsSeenByKey[key] = new HashSet<string>();
                    }
                    g.Occurrences++;
                    // Null or empty run names all count as one run named "(run)", so several
                    // unnamed failures in a group give RunCount 1.
                    string runName = string.IsNullOrEmpty(f.RunName) ? "(run)" : f.RunName;
                    if (runsSeenByKey[key].Add(runName))
                        g.RunNames.Add(runName);
                }
            }

            var result = new List<FailureGroup>(byKey.Values);
            foreach (FailureGroup g in result)
                g.RunCount = g.RunNames.Count;

            // Configuration groups come first, then Geometry, then Other. Inside a category,
            // groups with more affected runs come first, then Cause in ordinal order; a
            // Configuration group with 1 run therefore precedes a Geometry group with 10.
            result.Sort((a, b) =>
            {
                int ca = CategoryRank(a.Category);
                int cb = CategoryRank(b.Category);
                if (ca != cb) return ca.CompareTo(cb);
                if (a.RunCount != b.RunCount) return b.RunCount.CompareTo(a.RunCount); // hotspots (most runs) first
                // Groups equal on all three keys, such as one code with two different normalized
                // messages, have no fixed relative order, because List.Sort is not stable and
                // dictionary enumeration order is not specified.
                return string.Compare(a.Cause, b.Cause, StringComparison.Ordinal);
            });

            return result;
        }

        /// <summary>
        /// A lower rank sorts earlier in Group and therefore appears earlier in SummaryLines.
        /// </summary>
        private static int CategoryRank(FailureCategory c)
        {
            switch (c)
            {
                case FailureCategory.Configuration: return 0;  // most actionable / systemic first
                case FailureCategory.Geometry: return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Grouped summary lines rendered from Group() results, under a heading per
        /// category. Each group shows its Cause and how many runs it affected, an
        /// optional subject, and an optional fix hint.
        /// </summary>
        public static List<string> SummaryLines(List<FailureGroup> groups)
        {
            var lines = new List<string>();
            if (groups == null || groups.Count == 0) return lines;

            // Emits a heading each time the category changes, so the input must already be sorted
            // by category, as Group returns it, or a heading repeats.
            FailureCategory? current = null;
            foreach (FailureGroup g in groups)
            {
                if (current == null || current.Value != g.Category)
                {
                    // Separates categories with a blank line, with none before the first heading.
                    if (current != null) lines.Add("");
                    lines.Add(CategoryHeading(g.Category));
                    current = g.Category;
                }
                // Example: a FITTING group touching 3 runs renders "  • Fitting could not be
                // created  (3 runs)"; a RunCount of 1 drops the "s".
                lines.Add("  • " + g.Cause + "  (" + g.RunCount + " run" + (g.RunCount == 1 ? "" : "s") + ")");
                if (!string.IsNullOrEmpty(g.Subject))
                    lines.Add("      Required: " + g.Subject);
                // Groups built by Group always carry a non-empty hint from FixHintFor, so this
                // line appears for each of them.
                if (!string.IsNullOrEmpty(g.FixHint))
                    lines.Add("      Fix: " + g.FixHint);
            }
            return lines;
        }

        private static string CategoryHeading(FailureCategory c)
        {
            switch (c)
            {
                case FailureCategory.Configuration: return "CONDUIT FITTING CONFIGURATION";
                case FailureCategory.Geometry: return "RUNS REQUIRING REVIEW (geometry / reconstruction)";
                default: return "OTHER ISSUES";
            }
        }

        /// <summary>
        /// Secondary grouping key built from the plural friendly cause and steps
        /// sentences, so groups that read the same combine into one row.
        /// </summary>
        public static string FriendlyGroupKey(FailureGroup g)
        {
            // The fixed count 2 forces plural wording, so the key ignores RunCount. Example:
            // MISSING_FITTING_TYPE and ACQUISITION_FAILED groups produce identical sentences and
            // share one key.
            return FriendlyCauseSentence(g, 2) + " || " + FriendlyStepsSentence(g, 2);
        }

        /// <summary>
        /// Friendly-copy analog of <see cref="CauseFor"/>, expressed in plain sentences
        /// instead of the compact one-line labels. <paramref name="count"/> shifts
        /// singular/plural wording.
        /// </summary>
        public static string FriendlyCauseSentence(FailureGroup g, int count)
        {
            // Any count up to 1, including 0 or a negative value, selects singular wording.
            bool one = count <= 1;
            // A null group behaves as an Other group with an empty code.
            string code = g != null ? (g.Code ?? string.Empty).Trim().ToUpperInvariant() : string.Empty;
            FailureCategory cat = g != null ? g.Category : FailureCategory.Other;
            // Within Geometry the code picks the wording; geometry codes not listed here, such as
            // the VERIFY codes, take the default sentence.
            if (cat == FailureCategory.Geometry)
            {
                switch (code)
                {
                    case "BUILD_DEGENERATE_ELBOW":
                    case "REBUILD_BEND_TOO_SHARP":
                        return one ? "One recorded bend could not be recreated." : count + " recorded bends could not be recreated.";
                    case "SEGMENT":
                    case "SEGMENTS":
                    case "BUILD_SEGMENT_TOO_SHORT":
                    case "REBUILD_SEGMENT_TOO_SHORT":
                    case "BUILD_BAD_SEGMENT":
                        return one ? "One recorded conduit segment could not be recreated." : count
                            + " recorded conduit segments could not be recreated.";
                    case "FITTING":
                        return one ? "One recorded fitting could not be recreated." : count
                            + " recorded fittings could not be recreated.";
                    case "REBUILD_LENGTH_INVARIANT":
                        return one ? "One recorded run could not be recreated at its exact length." : count
                            + " recorded runs could not be recreated at their exact length.";
                    default:
                        return one ? "One run could not be rebuilt as recorded." : count
                            + " runs could not be rebuilt as recorded.";
                }
            }
            if (cat == FailureCategory.Configuration)
            {
                // Only the two coupling codes get coupling wording; ROUTING, the other
                // Configuration code, reads as a missing fitting.
                if (IsRecordedCouplingCode(code))
                    return one ? "A recorded coupling is not available in this project." : "Some recorded couplings are not available in this project.";
                return one ? "A recorded fitting is not available in this project." : "Some recorded fittings are not available in this project.";
            }
            // Other-category groups, including unknown codes, get generic wording.
            return one ? "One run could not be rebuilt." : count + " runs could not be rebuilt.";
        }

        /// <summary>
        /// Friendly-copy analog of <see cref="FixHintFor"/>: a plain-language next-step
        /// sentence, with the same singular/plural shifting as <see cref="FriendlyCauseSentence"/>.
        /// </summary>
        public static string FriendlyStepsSentence(FailureGroup g, int count)
        {
            bool one = count <= 1;
            string code = g != null ? (g.Code ?? string.Empty).Trim().ToUpperInvariant() : string.Empty;
            FailureCategory cat = g != null ? g.Category : FailureCategory.Other;
            if (cat == FailureCategory.Configuration)
            {
                if (IsRecordedCouplingCode(code))
                    return one ? "Make the recorded coupling available in this project, then try again." : "Make the recorded couplings available in this project, then try again.";
                return one ? "Make the recorded fitting available in this project, then try again." : "Make the recorded fittings available in this project, then try again.";
            }
            // Unlike the cause sentence, the geometry steps do not vary by code.
            if (cat == FailureCategory.Geometry)
            {
                return one ? "Review or re-record this run, then try again." : "Review or re-record these runs, then try again.";
            }
            return one ? "Review this run, then try again." : "Review these runs, then try again.";
        }

        /// <summary>
        /// Expects the code already trimmed and uppercased by the caller.
        /// </summary>
        private static bool IsRecordedCouplingCode(string upperCode)
        {
            return upperCode == "MISSING_FITTING_TYPE" || upperCode == "ACQUISITION_FAILED";
        }
    }
}
