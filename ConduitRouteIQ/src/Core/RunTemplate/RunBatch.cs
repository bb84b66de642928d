using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>
/// One row of the review's run batch — a loaded run template paired with its mapping, conflict and plan.
///
/// <para>A batch can carry a route group: the item is then one of a group's member templates, its
/// <see cref="SourceLabel"/> names the project file it was loaded from, and <see cref="GroupId"/> links it
/// back to its <see cref="ConduitRouteGroup"/>.</para>
/// </summary>
public sealed class RunBatchItem
{
    public ConduitRunTemplate Template;

    /// <summary>Where this template came from (a project file name) — shown when a batch mixes project files.</summary>
    public string SourceLabel;

    /// <summary>The group this item is a member of, or null for a standalone batch item.</summary>
    public string GroupId;

    /// <summary>The owning group's name, for display.</summary>
    public string GroupName;

    /// <summary>True when this item belongs to a loaded route group.</summary>
    public bool InGroup { get { return !string.IsNullOrEmpty(GroupId); } }

    public MappingRequest Mapping;
    public ConflictResult Conflict;
    public RunRebuildPlan Plan;

    /// <summary>Human notes about this item (validation warnings, skipped members, …) for the review row.</summary>
    public string Notes;

    /// <summary>
    /// The Revit element ids of the source conduits this item was taken from; empty when there are none.
    /// </summary>
    public List<long> SourceElementIds = new List<long>();

    /// <summary>Diagnostics recorded for this item.</summary>
    public List<RunDiagnostic> Diagnostics = new List<RunDiagnostic>();

    /// <summary>True when this item stays selected for build (the checkbox).</summary>
    public bool Selected = true;

    /// <summary>The run's display name — the template's, or <see cref="DisplayName"/> when there is no template.</summary>
    public string Name
    {
        // A template with a null name still yields null; DisplayName applies only when Template
        // itself is null.
        get { return Template != null ? Template.Name : DisplayName; }
    }

    /// <summary>
    /// Display-name fallback used only when <see cref="Template"/> is missing.
    /// </summary>
    public string DisplayName;

    /// <summary>Conduit segments in the run.</summary>
    public int Conduits { get { return Template == null || Template.Segments == null ? 0 : Template.Segments.Count; } }
    /// <summary>Elbows in the run.</summary>
    public int Elbows { get { return Template == null ? 0 : Template.ElbowCount; } }
    /// <summary>Couplings in the run.</summary>
    public int Couplings { get { return Template == null ? 0 : Template.CouplingCount; } }
    /// <summary>The run's conduit diameter, in feet.</summary>
    public double DiameterFeet { get { return Template == null ? 0.0 : Template.DiameterFeet; } }
    /// <summary>The run's conduit type name (<c>null</c> when there is no template).</summary>
    public string TypeName { get { return Template == null ? null : Template.ConduitTypeName; } }
    /// <summary>The total run length, in feet.</summary>
    public double TotalLengthFeet { get { return Template == null ? 0.0 : Template.TotalLengthFeet; } }
    /// <summary>Starting-end elevation, in feet.</summary>
    public double StartElevationFeet { get { return Template == null ? 0.0 : Template.StartElevationFeet; } }
    /// <summary>Ending-end elevation, in feet.</summary>
    public double EndElevationFeet { get { return Template == null ? 0.0 : Template.EndElevationFeet; } }

    /// <summary>This item's lifecycle status under the current conflict behaviour.</summary>
    public RunReviewStatus Status(ConflictBehavior behavior)
    {
        // Computed afresh on every call, so it follows later changes to Mapping, Conflict or Plan.
        return BatchStatus.Compute(this, behavior);
    }
}

/// <summary>
/// Pure status computation for a <see cref="RunBatchItem"/>. No Revit dependency.
/// </summary>
public static class BatchStatus
{
    /// <summary>
    /// Classifies a batch item. A template that is not rebuildable is LEGACY (or UNSUPPORTED if it holds
    /// unsupported content); any required mapping or conflict holds it out of <see cref="RunReviewStatus.Ready"/>,
    /// and a plan with warnings needs review.
    /// </summary>
    public static RunReviewStatus Compute(RunBatchItem it, ConflictBehavior behavior)
    {
        // Checks run in order and the first match wins. A missing template is Unsupported, and a
        // non-rebuildable template is Legacy even when it also holds unsupported content.
        var t = it != null ? it.Template : null;
        if (t == null) return RunReviewStatus.Unsupported;

        if (!t.IsRebuildable) return RunReviewStatus.Legacy;
        if (t.ContainsUnsupported) return RunReviewStatus.Unsupported;

        // An item needing both mappings reports type mapping first. A null Mapping or Conflict
        // counts as nothing required.
        if (it.Mapping != null && it.Mapping.NeedsTypeMapping) return RunReviewStatus.TypeMappingRequired;
        if (it.Mapping != null && it.Mapping.NeedsLevelMapping) return RunReviewStatus.LevelMappingRequired;

        if (it.Conflict != null && it.Conflict.HasConflict)
        {
            switch (behavior)
            {
                case ConflictBehavior.CreateAnyway:
                    break;                                            // build regardless of the conflict
                case ConflictBehavior.ReplaceOwnOnly:
                    // Passes only when all conflicts are own ones; any other conflict blocks.
                    if (!it.Conflict.AllConflictsAreOwn) return RunReviewStatus.ExistingConflict;
                    break;
                // Any other behaviour value blocks on a conflict.
                default:
                    return RunReviewStatus.ExistingConflict;
            }
        }

        // A plan that cannot build outranks warnings; a null plan falls through to Ready.
        if (it.Plan != null && !it.Plan.CanBuild) return RunReviewStatus.Unsupported;
        if (it.Plan != null && it.Plan.WarningCount > 0) return RunReviewStatus.ReviewRequired;
        return RunReviewStatus.Ready;
    }

    /// <summary>True when a status permits the Build Selected action.</summary>
    public static bool IsBuildable(RunReviewStatus s)
    {
        // ReviewRequired is excluded; only Ready builds.
        return s == RunReviewStatus.Ready;
    }
}
