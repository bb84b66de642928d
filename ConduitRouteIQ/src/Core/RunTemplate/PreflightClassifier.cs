/*
 * Decides whether a planned conduit rebuild can go ahead with the destination conduit type's
 * fittings. RunFittingNeeds.Analyze walks the plan's fittings to find whether elbows, the
 * destination's default Union, or specific recorded couplings are needed. RecordedSourceConfig
 * reads the fittings recorded with the route from a template. PreflightClassifier.Classify
 * combines both with the destination config and a coupling-availability map into PreflightIssues.
 * The resulting PreflightResult carries the highest issue severity and a status label.
 */
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// The source conduit type and its Bend/Union fittings as recorded with a route.
    /// <see cref="Known"/> is false for routes recorded before these details were captured.
    /// </summary>
    public sealed class RecordedSourceConfig
    {
        /// <summary>
        /// False leaves every other field at its default; Classify uses this flag to choose between
        /// comparing recorded and destination fittings and raising the single unknown-source
        /// warning.
        /// </summary>
        public bool Known;
        public string SystemFamily;
        public string ConduitTypeName;
        /// <summary>
        /// Set from FittingFidelity.HasRecordedType, not from BendFamily being non-null; Classify
        /// compares Bends only when this is true.
        /// </summary>
        public bool HasBend;
        public string BendFamily;
        public string BendType;
        public bool HasUnion;
        public string UnionFamily;
        public string UnionType;

        /// <summary>
        /// Recorded and destination labels both go through ConduitFittingConfig.FitDisplay, so they
        /// share one format.
        /// </summary>
        public string BendDisplay => ConduitFittingConfig.FitDisplay(HasBend, BendFamily, BendType);

        public string UnionDisplay => ConduitFittingConfig.FitDisplay(HasUnion, UnionFamily, UnionType);

        /// <summary>"Family : Type", whichever part is present alone, or "(unknown)".</summary>
        public string TypeDisplay
        {
            get
            {
                // Whitespace-only parts count as absent and present parts are trimmed. For
                // example, family " Conduit " with a null type gives "Conduit", and both blank
                // gives "(unknown)".
                string family = string.IsNullOrWhiteSpace(SystemFamily) ? "" : SystemFamily.Trim();
                string type = string.IsNullOrWhiteSpace(ConduitTypeName) ? "" : ConduitTypeName.Trim();
                if (family.Length == 0)
                    return type.Length != 0 ? type : "(unknown)";
                if (type.Length == 0)
                    return family;
                return family + " : " + type;
            }
        }

        /// <summary>Read the recorded source configuration from a template (unknown when none was recorded).</summary>
        public static RecordedSourceConfig FromTemplate(ConduitRunTemplate t)
        {
            var config = new RecordedSourceConfig();
            // A null template, or one without source config, yields Known false with all strings
            // null; Classify then reports an unknown source instead of comparing.
            if (t == null || !t.HasSourceConfig) return config;

            config.Known = true;
            config.SystemFamily = t.SourceSystemFamily;
            config.ConduitTypeName = t.ConduitTypeName;
            // HasBend and HasUnion come from the recorded family/type pair. The raw strings are
            // still copied, so a recorded family can be kept even when HasBend is false.
            config.HasBend = FittingFidelity.HasRecordedType(t.SourceBendFamily, t.SourceBendType);
            config.BendFamily = t.SourceBendFamily;
            config.BendType = t.SourceBendType;
            config.HasUnion = FittingFidelity.HasRecordedType(t.SourceUnionFamily, t.SourceUnionType);
            config.UnionFamily = t.SourceUnionFamily;
            config.UnionType = t.SourceUnionType;
            return config;
        }
    }

    /// <summary>What fittings a planned rebuild needs from the destination conduit type and project.</summary>
    public sealed class RunFittingNeeds
    {
        /// <summary>Largest gap, in feet, between collinear segments that still counts as joined.</summary>
        private const double JoinedGapFeet = 1.0 / 24.0;

        /// <summary>True when the plan places at least one elbow (needs the type's Bend).</summary>
        public bool NeedsElbow;

        /// <summary>True when a coupling must come from the destination type's Union.</summary>
        public bool NeedsHostDefaultUnion;

        /// <summary>Distinct recorded couplings the plan must place as their own family/type.</summary>
        public List<FittingTypeKey> RequiredCouplings = new List<FittingTypeKey>();

        /// <summary>
        /// Only Elbow and Coupling fittings change the result; other kinds are skipped. A null plan
        /// or null Fittings list returns needs with nothing required.
        /// </summary>
        public static RunFittingNeeds Analyze(RunRebuildPlan plan)
        {
            var needs = new RunFittingNeeds();
            if (plan == null || plan.Fittings == null) return needs;

            // Index lookup for the segments on either side of a coupling. Null segments are
            // skipped, and on a duplicate Index the first segment seen wins.
            var segmentsByIndex = new Dictionary<int, PlannedSegment>();
            if (plan.Segments != null)
            {
                foreach (var segment in plan.Segments)
                {
                    if (segment != null && !segmentsByIndex.ContainsKey(segment.Index))
                        segmentsByIndex[segment.Index] = segment;
                }
            }

            // Deduplicates by FittingTypeKey equality, so RequiredCouplings lists each recorded
            // coupling once, in order of first appearance.
            var seenCouplings = new HashSet<FittingTypeKey>();
            foreach (var fitting in plan.Fittings)
            {
                if (fitting == null) continue;

                if (fitting.Kind == FittingKind.Elbow)
                {
                    needs.NeedsElbow = true;
                }
                else if (fitting.Kind == FittingKind.Coupling)
                {
                    var source = fitting.Source;
                    PlannedSegment before, after;
                    // A source union with a recorded type must be placed as that exact type. It
                    // goes to RequiredCouplings and does not by itself set NeedsHostDefaultUnion.
                    if (source != null && source.IsSourceUnion
                        && FittingFidelity.HasRecordedType(source.FamilyName, source.TypeName))
                    {
                        var key = new FittingTypeKey(source.FamilyName, source.TypeName);
                        if (seenCouplings.Add(key))
                            needs.RequiredCouplings.Add(key);
                    }
                    else if (segmentsByIndex.TryGetValue(fitting.AfterSegmentIndex, out before)
                        && segmentsByIndex.TryGetValue(fitting.AfterSegmentIndex + 1, out after)
                        && before != null && after != null)
                    {
                        // JoinedGapFeet is 1/24 ft, half an inch. A gap of 0.03 ft between the
                        // segment ends counts as joined and adds no Union need. A gap of 0.1 ft
                        // exceeds it and sets NeedsHostDefaultUnion.
                        if (before.End.DistanceTo(after.Start) > JoinedGapFeet)
                            needs.NeedsHostDefaultUnion = true;
                    }
                    else
                    {
                        // If either neighbouring segment (AfterSegmentIndex or the one after it)
                        // is not found, the coupling falls back to needing the destination's
                        // Union.
                        needs.NeedsHostDefaultUnion = true;
                    }
                }
            }

            return needs;
        }
    }

    /// <summary>One preflight finding: its state, severity, wording and recorded/current labels.</summary>
    public sealed class PreflightIssue
    {
        public PreflightState State;
        public PreflightSeverity Severity;
        public string Title;
        public string Detail;
        /// <summary>
        /// Required holds the recorded label and Current the destination label, either of which may
        /// be null. For coupling issues, Required is the coupling's text and Current is null;
        /// PreflightGuide later reads Required.
        /// </summary>
        public string Required;
        public string Current;
        /// <summary>
        /// Says which fitting pane the issue belongs to; PreflightGuide switches on this to choose
        /// highlights.
        /// </summary>
        public PreflightFitting Fitting;

        public PreflightIssue(
            PreflightState state,
            PreflightSeverity severity,
            string title,
            string detail,
            string @required,
            string current,
            PreflightFitting fitting = PreflightFitting.None)
        {
            State = state;
            Severity = severity;
            Title = title;
            Detail = detail;
            Required = @required;
            Current = current;
            Fitting = fitting;
        }
    }

    /// <summary>The classified preflight: the issues found and the highest severity among them.</summary>
    public sealed class PreflightResult
    {
        /// <summary>
        /// Starts at the enum default and is raised by Classify to the largest issue severity,
        /// comparing by PreflightSeverity's numeric order.
        /// </summary>
        public PreflightSeverity Severity;
        public List<PreflightIssue> Issues = new List<PreflightIssue>();

        public bool IsBlocking => Severity == PreflightSeverity.Blocking;

        /// <summary>Short status: setup required wins, then a configuration difference, then unknown source.</summary>
        public string StatusLabel
        {
            get
            {
                // The first Blocking issue returns at once; otherwise "differs" outranks
                // "unknown". An empty issue list reads "Ready".
                bool differs = false;
                bool unknown = false;
                foreach (var issue in Issues)
                {
                    if (issue.Severity == PreflightSeverity.Blocking)
                        return "Fitting setup required";
                    if (issue.State == PreflightState.ConfigurationDiffers)
                        differs = true;
                    if (issue.State == PreflightState.SourceConfigurationUnknown)
                        unknown = true;
                }

                if (differs) return "Configuration differs";
                if (unknown) return "Source configuration unknown";
                return "Ready";
            }
        }
    }

    /// <summary>
    /// Compares what a rebuild needs with the destination conduit type's fittings and the
    /// availability of recorded couplings. Missing Bend/Union and unavailable couplings block;
    /// a fitting that differs from the recorded one, or an unknown source, is only a warning.
    /// </summary>
    public static class PreflightClassifier
    {
        /// <summary>
        /// Issues are added in a fixed order: Bend block, unavailable couplings, Union block, then
        /// warnings. Severity is computed last from all of them.
        /// </summary>
        public static PreflightResult Classify(
            RunFittingNeeds needs,
            ConduitFittingConfig dest,
            IDictionary<FittingTypeKey, bool> couplingResolvable,
            RecordedSourceConfig recorded)
        {
            var result = new PreflightResult();
            // Null needs become an empty analysis, so nothing is raised. A null recorded config is
            // treated as unknown.
            if (needs == null) needs = new RunFittingNeeds();
            if (recorded == null) recorded = new RecordedSourceConfig();

            // With no destination config, no Bend/Union block and no differs warning can arise;
            // only coupling availability and the unknown-source warning apply.
            bool hasDest = dest != null;
            // These flags record that a fitting is already blocked, so the later differs check
            // does not also warn about the same fitting.
            bool bendBlocked = false;
            bool unionBlocked = false;

            if (needs.NeedsElbow && hasDest && !dest.BendAssigned)
            {
                bendBlocked = true;
                // The recorded Bend appears only when the source is known and a Bend was recorded.
                // Otherwise the message drops the "(recorded: ...)" clause and Required is null.
                string recordedBend = recorded.Known && recorded.HasBend ? recorded.BendDisplay : null;
                result.Issues.Add(new PreflightIssue(
                    PreflightState.BendNotAssigned,
                    PreflightSeverity.Blocking,
                    "Bend not assigned",
                    "The selected conduit type has no Bend (elbow) fitting assigned, so Revit cannot create the recorded elbows. In Revit: Edit Type → Fittings → Bend, assign the elbow fitting"
                        + (recordedBend != null ? " (recorded: " + recordedBend + ")" : "")
                        + ", then rebuild.",
                    recordedBend,
                    dest != null ? dest.BendDisplay : "(none)",
                    PreflightFitting.Bend));
            }

            if (needs.RequiredCouplings != null)
            {
                foreach (var coupling in needs.RequiredCouplings)
                {
                    // Only a coupling explicitly mapped to false blocks. A coupling missing from
                    // the map, or a null map, is treated as resolvable and raises nothing.
                    bool resolvable;
                    if (couplingResolvable != null
                        && couplingResolvable.TryGetValue(coupling, out resolvable)
                        && !resolvable)
                    {
                        result.Issues.Add(new PreflightIssue(
                            PreflightState.RequiredCouplingUnavailable,
                            PreflightSeverity.Blocking,
                            "Required coupling not available",
                            "The recorded coupling " + coupling.ToString()
                                + " is not loaded in this project and could not be acquired. Load that coupling family (or rebuild from the link that contains it), then rebuild. The tool will NOT substitute a different coupling.",
                            coupling.ToString(),
                            null,
                            PreflightFitting.Coupling));
                    }
                }
            }

            if (needs.NeedsHostDefaultUnion && hasDest && !dest.UnionAssigned)
            {
                unionBlocked = true;
                // Same rule as the Bend: the recorded Union label is used only when known and
                // recorded, otherwise null.
                string recordedUnion = recorded.Known && recorded.HasUnion ? recorded.UnionDisplay : null;
                result.Issues.Add(new PreflightIssue(
                    PreflightState.UnionNotAssigned,
                    PreflightSeverity.Blocking,
                    "Union not assigned",
                    "The selected conduit type has no Union (coupling) fitting assigned, so Revit cannot join the recorded collinear segments. In Revit: Edit Type → Fittings → Union, assign the coupling fitting"
                        + (recordedUnion != null ? " (recorded: " + recordedUnion + ")" : "")
                        + ", then rebuild.",
                    recordedUnion,
                    dest != null ? dest.UnionDisplay : "(none)",
                    PreflightFitting.Union));
            }

            // Mismatch warnings need both a known recording and a destination. A known source with
            // a null destination raises neither a differs nor an unknown warning.
            if (recorded.Known && hasDest)
            {
                // Warns only when the plan actually places elbows and the destination Bend is
                // assigned but fails FittingFidelity.TypeMatches against the recorded family/type.
                if (!bendBlocked && needs.NeedsElbow && dest.BendAssigned && recorded.HasBend
                    && !FittingFidelity.TypeMatches(recorded.BendFamily, recorded.BendType, dest.BendFamily, dest.BendType))
                {
                    result.Issues.Add(new PreflightIssue(
                        PreflightState.ConfigurationDiffers,
                        PreflightSeverity.Warning,
                        "Bend differs",
                        "The destination Bend (" + dest.BendDisplay + ") differs from the recorded Bend (" + recorded.BendDisplay + "). The run can still rebuild; review if the elbow family matters.",
                        recorded.BendDisplay,
                        dest.BendDisplay,
                        PreflightFitting.Bend));
                }

                // Mirrors the Bend check, but is tied to NeedsHostDefaultUnion, so couplings
                // placed as their own recorded type never trigger a Union differs warning.
                if (!unionBlocked && needs.NeedsHostDefaultUnion && dest.UnionAssigned && recorded.HasUnion
                    && !FittingFidelity.TypeMatches(recorded.UnionFamily, recorded.UnionType, dest.UnionFamily, dest.UnionType))
                {
                    result.Issues.Add(new PreflightIssue(
                        PreflightState.ConfigurationDiffers,
                        PreflightSeverity.Warning,
                        "Union differs",
                        "The destination Union (" + dest.UnionDisplay + ") differs from the recorded Union (" + recorded.UnionDisplay + "). The run can still rebuild; review if the coupling family matters.",
                        recorded.UnionDisplay,
                        dest.UnionDisplay,
                        PreflightFitting.Union));
                }
            }
            else if (!recorded.Known)
            {
                // Raised only when the plan needs some fitting. Current always carries the
                // destination Bend label, even when only a Union or coupling is needed.
                if (needs.NeedsElbow || needs.NeedsHostDefaultUnion
                    || (needs.RequiredCouplings != null && needs.RequiredCouplings.Count > 0))
                {
                    result.Issues.Add(new PreflightIssue(
                        PreflightState.SourceConfigurationUnknown,
                        PreflightSeverity.Warning,
                        "Source configuration unknown",
                        "This route was recorded before source fitting details were captured, so its recorded Bend/Union cannot be shown or compared. The run can still rebuild.",
                        null,
                        dest != null ? dest.BendDisplay : null,
                        PreflightFitting.None));
                }
            }

            // With no issues, Severity stays at its default, and StatusLabel reports "Ready".
            foreach (var issue in result.Issues)
            {
                if (issue.Severity > result.Severity)
                    result.Severity = issue.Severity;
            }

            return result;
        }
    }
}
