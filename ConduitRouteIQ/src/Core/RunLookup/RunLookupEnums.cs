/*
 * Holds the value types for the run inspector: length and basis, bend-limit review, section
 * analysis, and scope and member kinds.
 */
namespace ConduitRouteIQ.Core.RunLookup;

public enum BendEvalBasis { VerifiedSection, WholeRunScreening }

public enum LengthBasis { Unknown, NativeRun, SegmentSum, Mixed }

public struct LengthResult
{
    /// <summary>
    /// Nullable, so a run can have no known length while Basis still says how a length would be
    /// derived.
    /// </summary>
    public double? LengthFeet;
    public LengthBasis Basis;
}

/// <summary>
/// Carries one bend-limit result. Status, Over, the nullable remaining and excess degrees, and Text
/// are stored side by side, so whoever fills this struct has to keep them consistent.
/// </summary>
public struct LimitReview
{
    public LimitStatus Status;
    public double? MeasuredDeg;
    public double LimitDeg;
    public BendEvalBasis Basis;
    public bool SectionsVerified;
    public bool Over;
    public double? RemainingDeg;
    public double? ExcessDeg;
    public string Text;
}

public enum LimitStatus { NotEvaluated, WithinLimit, OverLimit, Review, Incomplete }

public enum LookupScope { SelectedElements, EntireRuns, AllConnected }

public enum MemberKind { Conduit, Elbow, Coupling, Union, OtherFitting, Boundary }

public enum MetricConfidence { Known, Incomplete }

/// <summary>
/// Summarises pull-point sections. MaxSectionKnownDeg is the largest known bend total in any
/// section, and AnyIncomplete flags sections whose bends are not all known.
/// </summary>
public struct SectionAnalysis
{
    public bool SectionsVerified;
    public double MaxSectionKnownDeg;
    public bool AnyIncomplete;
    public int PullPointCount;
    public string TopologyNote;
}
