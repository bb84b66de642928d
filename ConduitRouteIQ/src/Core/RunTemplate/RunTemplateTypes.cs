/*
 * Holds the enums for recording and rebuilding conduit runs: batch commit and transform choices,
 * placement and conflict handling, preflight and review states, and the status codes for the
 * rolling offset and kick-90 geometry solvers.
 */
namespace ConduitRouteIQ.Core.RunTemplate;

public enum AdvisorySeverity { Info, Review, Confirmed }

public enum AngleMode { Any, Increment, Specific }

public enum BankArrangement { Horizontal, Vertical }

/// <summary>
/// ApproveSummary, AllOrNothing and ContinueOnFailure decide how a batch with failed runs is
/// committed. BatchFinalAction then records whether everything was rolled back or committed.
/// </summary>
public enum BatchCommitPolicy { ApproveSummary, AllOrNothing, ContinueOnFailure }

public enum BatchFinalAction { RollBackAll, Commit }

public enum BatchTransformMode { PerRun, WholeBatch }

/// <summary>
/// Names the two bend operations offered as the Rolling Offset and Kick 90 ribbon commands.
/// </summary>
public enum BendOperation { RollingOffset, Kick90 }

public enum CapturedSeverity { Warning, Error, DocumentCorruption }

public enum ComparisonStatus
{
    MatchesTemplate,
    Modified,
    Disconnected,
    MissingElements,
    TemplateChanged,
    ReviewRequired,
}

public enum ConflictBehavior { SkipExisting, ReplaceOwnOnly, CreateAnyway }

public enum FailureAction { Continue, DeleteWarningsAndContinue, Rollback }

public enum FailureCategory { Configuration, Geometry, Other }

public enum FieldPointKind { Start, End, Bend, RiseDrop, PullPoint, Coupling }

public enum FittingKind { Elbow, Coupling, Unsupported }

public enum ImportConflictMode { RenameToCopy, Skip }

public enum InsertionAnchor { OriginalStart, OriginalEnd }

/// <summary>
/// Ok is the only success value. The other members name the single check that stopped a kick-90
/// solution, such as parallel conduits, an out-of-range angle, or a segment that is too short.
/// </summary>
public enum Kick90Status
{
    Ok,
    DegenerateConduit,
    AngleOutOfRange,
    ConduitsParallel,
    NoKickSolution,
    GeometryNotSolvable,
    ConnectingTooShort,
    Conduit1TooShort,
    Conduit2TooShort,
}

public enum KickDirection { Auto, Up, Down }

/// <summary>
/// OriginalXyz, PickStartPoint and OffsetFromOriginal match the three placement choices: original
/// coordinates, a picked start point, or an offset.
/// </summary>
public enum PlacementMode { OriginalXyz, PickStartPoint, OffsetFromOriginal }

public enum PreflightFitting { None, Bend, Union, Coupling }

public enum PreflightSeverity { Ready, Warning, Blocking }

public enum PreflightState
{
    Ready,
    BendNotAssigned,
    UnionNotAssigned,
    RequiredCouplingUnavailable,
    ConfigurationDiffers,
    SourceConfigurationUnknown,
}

public enum ProvisionStatus { AlreadyLoaded, Acquired, Failed }

/// <summary>
/// Ok is the only success value. NotParallel and EndsNotFacing reject the input pair before any
/// trimming, and the TooShort members report segments that would end up too short.
/// </summary>
public enum RollingOffsetStatus
{
    Ok,
    DegenerateConduit,
    NotParallel,
    EndsNotFacing,
    AngleOutOfRange,
    NoLateralOffset,
    ConnectingTooShort,
    Conduit1TooShort,
    Conduit2TooShort,
}

public enum RouteDiffKind
{
    MovedPoint,
    ChangedLength,
    ChangedType,
    ChangedDiameter,
    ChangedElevation,
    MissingConduit,
    MissingFitting,
    BrokenConnector,
    AddedSegment,
    UnsupportedModification,
    TemplateVersionMismatch,
}

public enum RunDiagnosticSeverity { Info, Warning, Error }

public enum RunEndKind { Open, Equipment }

public enum RunFeasibility { Ok, OkWithWarnings, Unsupported }

/// <summary>
/// The states a scanned run can show in review. The mapping-required states cover runs from links
/// whose type or level still needs mapping.
/// </summary>
public enum RunReviewStatus
{
    Ready,
    ReviewRequired,
    Unsupported,
    TypeMappingRequired,
    LevelMappingRequired,
    ExistingConflict,
    Legacy,
}

public enum RunScope { Selected, ActiveView, Project }

public enum RunSourceKind { Host, Link }

public enum SegmentOrientation { Horizontal, Vertical, Sloped }

/// <summary>
/// The reasons a run cannot be rebuilt, mostly topology (branch, cross, loop, star) and element
/// kinds it does not support.
/// </summary>
public enum UnsupportedReason
{
    Branch,
    Cross,
    Loop,
    Disconnected,
    UnsupportedFitting,
    FabricationPart,
    LinkedModel,
    NotEditable,
    InvalidConnector,
    StarConnection,
}
