using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Pure, UI/Revit-free projection of preflight findings into what the preview's
    /// Fitting Setup Guide highlights and uses in its primary summary.
    ///
    /// A setup BLOCK (Bend/Union not assigned) needs a fix; a mismatch WARNING is
    /// informational and never blocks the rebuild.
    /// </summary>
    public sealed class PreflightGuideModel
    {
        public bool HighlightBend;
        public bool HighlightUnion;

        /// <summary>True when the Bend highlight is a setup BLOCK (not just a mismatch warning).</summary>
        public bool BendNeedsSetup;

        /// <summary>True when the Union highlight is a setup BLOCK (not just a mismatch warning).</summary>
        public bool UnionNeedsSetup;

        /// <summary>A genuinely unacquirable required coupling — rebuild cannot proceed and the
        /// user must load the coupling or source link. Never about Bend/Union type mismatch.</summary>
        public bool CouplingUnavailable;

        /// <summary>The recorded couplings the route needs that are not in this
        /// project, for the shortfall expander. Empty when nothing is unavailable.</summary>
        public List<string> CouplingNames = new List<string>();

        /// <summary>Recorded → current labels for the change-recorded-vs-current card.</summary>
        public string RecordedBend;

        public string RecordedUnion;
        public string CurrentBend;
        public string CurrentUnion;

        /// <summary>True when the Bend pane is highlighted only for a mismatch warning.</summary>
        public bool BendInformationalOnly
            => HighlightBend && !BendNeedsSetup;

        /// <summary>True when the Union pane is highlighted only for a mismatch warning.</summary>
        public bool UnionInformationalOnly
            => HighlightUnion && !UnionNeedsSetup;

        public bool AnyHighlight => HighlightBend || HighlightUnion;

        /// <summary>First unavailable coupling's name, for the single-name highlight line.</summary>
        public string CouplingName => CouplingNames.Count > 0 ? CouplingNames[0] : null;

        /// <summary>Whether the guide has anything meaningful to show at all.</summary>
        public bool HasContent => AnyHighlight || CouplingUnavailable;

        /// <summary>Whether any pane represents a genuine setup the user must do.</summary>
        public bool AnySetup => BendNeedsSetup || UnionNeedsSetup;

        /// <summary>
        /// Fold <paramref name="other"/> in (union of panes/coupling, prefer the first non-empty
        /// label), so neither state is lost.
        /// </summary>
        public void Merge(PreflightGuideModel other)
        {
            if (other == null) return;
            // Flags are ORed, so a highlight or setup block from either model is kept.
            HighlightBend |= other.HighlightBend;
            HighlightUnion |= other.HighlightUnion;
            BendNeedsSetup |= other.BendNeedsSetup;
            UnionNeedsSetup |= other.UnionNeedsSetup;
            CouplingUnavailable |= other.CouplingUnavailable;

            // Null and empty both count as missing, so the first non-empty label wins and later
            // ones never replace it.
            if (string.IsNullOrEmpty(RecordedBend)) RecordedBend = other.RecordedBend;
            if (string.IsNullOrEmpty(RecordedUnion)) RecordedUnion = other.RecordedUnion;
            if (string.IsNullOrEmpty(CurrentBend)) CurrentBend = other.CurrentBend;
            if (string.IsNullOrEmpty(CurrentUnion)) CurrentUnion = other.CurrentUnion;

            if (other.CouplingNames != null)
            {
                // Goes through AddCoupling, so names differing only by case collapse to the first
                // spelling seen.
                foreach (var n in other.CouplingNames) AddCoupling(n);
            }
        }

        /// <summary>Add a coupling name if it is not already present (case-insensitive).</summary>
        public void AddCoupling(string name)
        {
            // Null or empty names are ignored. The linear scan keeps insertion order, which
            // CouplingName relies on for "first".
            if (string.IsNullOrEmpty(name)) return;
            foreach (var existing in CouplingNames)
            {
                if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            CouplingNames.Add(name);
        }
    }

    /// <summary>Projects preflight issues into the guide model (no UI / Revit).</summary>
    public static class PreflightGuide
    {
        /// <summary>Build the guide model from the issues a preflight produced and the
        /// recorded-vs-current labels the change panel shows.</summary>
        public static PreflightGuideModel FromIssues(
            IEnumerable<PreflightIssue> issues,
            string recordedBend,
            string recordedUnion,
            string currentBend,
            string currentUnion)
        {
            var model = new PreflightGuideModel
            {
                RecordedBend = recordedBend,
                RecordedUnion = recordedUnion,
                CurrentBend = currentBend,
                CurrentUnion = currentUnion,
            };

            // A null issue list still returns the labels, with no highlights and no coupling.
            if (issues == null) return model;

            foreach (var issue in issues)
            {
                if (issue == null) continue;
                bool blocking = issue.Severity == PreflightSeverity.Blocking;
                // A Bend/Union warning highlights the pane without setting NeedsSetup, which makes
                // it InformationalOnly. Coupling warnings are ignored. PreflightFitting.None
                // issues, such as the unknown-source warning, never highlight anything.
                switch (issue.Fitting)
                {
                    case PreflightFitting.Bend:
                        model.HighlightBend = true;
                        if (blocking) model.BendNeedsSetup = true;
                        break;
                    case PreflightFitting.Union:
                        model.HighlightUnion = true;
                        if (blocking) model.UnionNeedsSetup = true;
                        break;
                    case PreflightFitting.Coupling:
                        if (blocking)
                        {
                            model.CouplingUnavailable = true;
                            // The "Required" slot carries the unavailable coupling's text; keep each
                            // distinct recorded coupling so the shortfall expander can list them all.
                            model.AddCoupling(issue.Required);
                        }
                        break;
                }
            }

            return model;
        }

        /// <summary>Convenience: project a classified result directly.</summary>
        public static PreflightGuideModel FromResult(
            PreflightResult result,
            string recordedBend,
            string recordedUnion,
            string currentBend,
            string currentUnion)
        {
            return FromIssues(result?.Issues, recordedBend, recordedUnion, currentBend, currentUnion);
        }
    }

    /// <summary>
    /// The single "what is wrong and what to do" text shown at the top of the guide.
    /// Driven entirely by which fix panes it highlights, so its instructions never disagree
    /// with the guide it sits above.
    /// </summary>
    public sealed class PreflightPrimaryMessage
    {
        /// <summary>Non-empty so the guide renders even when the typed panes carry no highlight.</summary>
        public string Heading = "Conduit fittings need attention";

        /// <summary>Plain lines, driven by what is actually wrong. Step lines are numbered "1. ..", "2. ..".</summary>
        public List<string> Lines = new List<string>();

        /// <summary>True when the messaging talks about checking a Type Properties fitting
        /// setting (Bend / Union). False when only coupling availability is at stake.</summary>
        public bool MentionsTypeProperties;

        /// <summary>True when the messaging says a coupling needs loading.</summary>
        public bool MentionsCoupling;
    }

    /// <summary>Builds the primary message from the highlighted offender panes.</summary>
    public static class PreflightPrimary
    {
        /// <summary>
        /// The four branches are mutually exclusive and each returns. For example, bend and union
        /// true with no coupling gives "a few fitting settings" and "Check the Bend and Union
        /// settings".
        /// </summary>
        public static PreflightPrimaryMessage Build(bool bendSetup, bool unionSetup, bool couplingUnavailable)
        {
            var result = new PreflightPrimaryMessage();
            bool typeSetup = bendSetup || unionSetup;

            result.MentionsTypeProperties = typeSetup;
            result.MentionsCoupling = couplingUnavailable;

            // Unacquirable coupling only: the user must load it (or the source link). Do not
            // guide the user to check Bend/Union settings in Type Properties.
            if (couplingUnavailable && !typeSetup)
            {
                result.Lines.Add("A coupling used by the recorded conduit isn't available in this Revit project.");
                result.Lines.Add("");
                result.Lines.Add("To fix this:");
                result.Lines.Add("  1.  Load these coupling families into this Revit project, or load the source Revit link(s) they came from.");
                result.Lines.Add("  2.  Then run Rebuild again.");
                return result;
            }

            // Bend/Union setup with no unavailable coupling: the only fix is the marked
            // Bend/Union type-property settings. Do not imply a coupling is missing.
            if (typeSetup && !couplingUnavailable)
            {
                bool both = bendSetup && unionSetup;
                var what = both ? "Bend and Union settings" : (bendSetup ? "Bend setting" : "Union setting");

                result.Lines.Add($"The conduit type selected for this rebuild needs {(both ? "a few fitting settings" : "a fitting setting")} checked before ConduitRouteIQ can continue.");
                result.Lines.Add("");
                result.Lines.Add("To fix this:");
                result.Lines.Add("  1.  Open the conduit Type Properties.");
                result.Lines.Add("  2.  Find the Fittings section.");
                result.Lines.Add($"  3.  Check the {what} shown in the guide.");
                result.Lines.Add("  4.  Click OK in Revit, then try Rebuild again.");
                return result;
            }

            // Mixed: an unavailable coupling AND a Bend/Union setup. Name both clearly.
            if (typeSetup && couplingUnavailable)
            {
                var what = bendSetup && unionSetup ? "Bend and Union" : (bendSetup ? "Bend" : "Union");

                result.Lines.Add("Some fittings need attention before ConduitRouteIQ can continue.");
                result.Lines.Add("");
                result.Lines.Add("To fix this:");
                result.Lines.Add("  1.  Load these coupling families into this Revit project, or load the source Revit link(s) they came from.");
                // The plural "s" is keyed on the exact text "Bend and Union", so the wording above
                // and this check must change together.
                result.Lines.Add($"  2.  In the conduit Type Properties → Fittings, check the highlighted {what} setting{(what == "Bend and Union" ? "s" : "")} shown in the guide.");
                result.Lines.Add("  3.  Click OK in Revit, then try Rebuild again.");
                return result;
            }

            // No pinpointed pane: keep a non-empty message so the guide frame still renders.
            result.Lines.Add("The conduit selected for this rebuild needs attention before ConduitRouteIQ can continue.");
            result.Lines.Add("");
            result.Lines.Add("To fix this:");
            result.Lines.Add("  1.  Open the guide to see what to change.");
            result.Lines.Add("  2.  Try Rebuild again.");
            return result;
        }
    }

    /// <summary>
    /// Counts of preview rows by preflight state, for the summary cards.
    /// </summary>
    public sealed class PreflightTypeCounts
    {
        public int Total;
        public int SetupRequired;

        /// <summary>Mismatch warnings only (never block).</summary>
        public int Warnings;

        public int Ready;

        /// <summary>
        /// Any severity other than Blocking or Warning counts as Ready, so Total always equals
        /// SetupRequired + Warnings + Ready.
        /// </summary>
        public void Add(PreflightSeverity severity)
        {
            Total++;
            if (severity == PreflightSeverity.Blocking) SetupRequired++;
            else if (severity == PreflightSeverity.Warning) Warnings++;
            else Ready++;
        }
    }
}
