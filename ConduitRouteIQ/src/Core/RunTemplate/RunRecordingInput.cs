using System.Collections.Generic;
using System.Linq;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>One recorded segment's connector pair at a joint. All world points are model world XYZ
/// (decimal feet, already transformed by the host).</summary>
public sealed class RecordedSegmentInput
{
    /// <summary>Connector world position at this segment's own start.</summary>
    public Vec3 StartWorld;
    /// <summary>Connector world position at this segment's own end.</summary>
    public Vec3 EndWorld;
    /// <summary>Outside diameter, feet.</summary>
    public double DiameterFeet;
    public string ConduitTypeName;
    public string LevelName;
    /// <summary>Recorded source element id. NEVER used to hunt for a host by number.</summary>
    public long ElementId;
    /// <summary>Connector ids on the source element.</summary>
    public string StartConnectorId;
    /// <summary>
    /// Like ElementId, connector ids only mean something in the source document.
    /// </summary>
    public string EndConnectorId;
    /// <summary>Connector geometry/axis is not a complete definition — the connector's
    /// own reference parameters (e.g. Nominal Diameter, Outside Diameter) are.</summary>
    public List<TemplateParameter> Parameters = new();
}

/// <summary>Recorded fitting between two <see cref="RecordedSegmentInput"/>s (by index).</summary>
public sealed class RecordedFittingInput
{
    public FittingKind Kind;
    /// <summary>
    /// These are positions in the owning recording's Segments list and must fall within its range.
    /// </summary>
    public int FromSegmentIndex;
    public int ToSegmentIndex;
    /// <summary>Recorded fitting family name.</summary>
    public string FamilyName;
    /// <summary>Recorded type name, paired with <see cref="FamilyName"/>.</summary>
    public string TypeName;
    /// <summary>Recorded fitting element id (for reporting/diagnostics only).</summary>
    public long ElementId;
    /// <summary>True when the source fitting is a union.</summary>
    public bool IsSourceUnion;
    /// <summary>Included bend angle (degrees) at this joint; -1 when unknown.</summary>
    public double BendAngleDeg = -1;
}

/// <summary>
/// Core-only (no Revit API) description of "what the recorder knows at save time". Keeping this
/// pure and Revit-free lets validation and round-trip logic run without a Revit host; the host
/// owns extraction.
/// </summary>
public sealed class RunRecordingInput
{
    // Identity / provenance
    /// <summary>Stable route identity. Not used as a host element identity.</summary>
    public string TemplateId;
    public string Name;
    public string Description;
    public string SourceRevitVersion;
    public string CreatedUtc;
    /// <summary>ISO-8601 UTC; refresh on every save.</summary>
    public string ModifiedUtc;

    /// <summary>
    /// These describe the two open ends of the whole route, not the per-segment connector ends.
    /// </summary>
    public RunEndKind StartEndKind, EndEndKind;

    // Defaults
    public string ConduitTypeName;
    /// <summary>Outside diameter in FEET — the canonical in-memory unit.</summary>
    public double DiameterFeet;
    /// <summary>The recorded conduit's nominal SIZE as text (e.g. &quot;1 1/4&quot;
    /// or &quot;32 mm&quot;), from the recorder; empty when unknown.</summary>
    public string TradeSizeText;
    public string LevelName;
    /// <summary>
    /// Given in feet, like the other lengths, and paired with LevelName.
    /// </summary>
    public double LevelElevationFeet;

    /// <summary>True when the recording contains any element that cannot be rebuilt (dominates, always Unsupported).</summary>
    public bool ContainsUnsupported;

    // Source metadata
    /// <summary>Kind of source the run was recorded from.</summary>
    public RunSourceKind SourceKind;
    /// <summary>Recorded link source of the run.</summary>
    public RunLinkSource LinkSource;
    /// <summary>False when there is no exact source config to replay.</summary>
    public bool HasSourceConfig;
    public string SourceSystemFamily;
    public string SourceBendFamily;
    public string SourceBendType;
    public string SourceUnionFamily;
    public string SourceUnionType;

    // Content
    public List<RecordedSegmentInput> Segments = new();
    /// <summary>
    /// Fittings refer to segments by position, so reordering or removing a segment changes what
    /// FromSegmentIndex and ToSegmentIndex point at.
    /// </summary>
    public List<RecordedFittingInput> Fittings = new();

    /// <summary>Unit world directions recorded for the route's open end connectors.
    /// Vec3.Zero = unknown.</summary>
    public Vec3 StartConnectorDirWorld = Vec3.Zero;
    /// <summary>
    /// Test for Vec3.Zero before normalising, because a zero vector has no direction to recover.
    /// </summary>
    public Vec3 EndConnectorDirWorld = Vec3.Zero;

    // Notes on unsupported content
    public List<string> UnsupportedNotes = new();
}
