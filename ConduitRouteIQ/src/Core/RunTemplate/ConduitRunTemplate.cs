using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    // ------------------------------------------------------------------
    // A stable, Revit-independent template built from facts recorded at record time.
    //
    // A schema v2 template carries the segment layout, the fitting sequence (couplings
    // and bends, recorded positionally), the two endpoint kinds, the end-fitting
    // family/type, and an anchor world reference point. Legacy v1 templates still load
    // (see RunTemplateMigration) and are reported as not rebuildable.
    // ------------------------------------------------------------------

    /// <summary>
    /// One fitting, in recorded order. SequenceIndex preserves interleaving, so a
    /// recorded [coupling, elbow] and [elbow, coupling] run reconstruct as recorded.
    /// </summary>
    [DataContract]
    public sealed class TemplateFitting
    {
        [DataMember(Order = 0)] public int SequenceIndex { get; set; }
        [DataMember(Order = 1)] public FittingKind Kind { get; set; }

        /// <summary>DataMember Order 16 so it appends at the END of the layout and
        /// cannot shift any existing Order value.</summary>
        [DataMember(Order = 16)] public bool IsSourceUnion { get; set; }
        // v2 fields (all default to the inert value when absent, so a v1 JSON
        // still deserializes with Kind = Elbow, an empty family, and unknown geometry).
        [DataMember(Order = 2)] public double BendAngleDeg { get; set; }
        /// <summary>
        /// Indices of the segments this fitting joins; FromSegmentEnd and ToSegmentEnd say which
        /// end of each.
        /// </summary>
        [DataMember(Order = 3)] public int FromSegmentIndex { get; set; }
        [DataMember(Order = 4)] public int ToSegmentIndex { get; set; }
        [DataMember(Order = 5)] public string FamilyName { get; set; }
        [DataMember(Order = 6)] public string TypeName { get; set; }
        [DataMember(Order = 7)] public long OriginalElementId { get; set; }
        [DataMember(Order = 8)] public int FromSegmentEnd { get; set; }  // 0 = Start, 1 = End
        [DataMember(Order = 9)] public int ToSegmentEnd { get; set; }
        // Recorded connector endpoints A/B (world absolute). Zero when absent.
        [DataMember(Order = 10)] public double ConnAX { get; set; }
        [DataMember(Order = 11)] public double ConnAY { get; set; }
        [DataMember(Order = 12)] public double ConnAZ { get; set; }
        [DataMember(Order = 13)] public double ConnBX { get; set; }
        [DataMember(Order = 14)] public double ConnBY { get; set; }
        [DataMember(Order = 15)] public double ConnBZ { get; set; }
    }

    /// <summary>
    /// Serialized with DataContractJsonSerializer. Each member's Order fixes its place in the
    /// layout, so a new member takes the next unused Order rather than reusing one.
    /// </summary>
    [DataContract]
    public sealed class ConduitRunTemplate
    {
        /// <summary>
        /// The constructor stamps this only on newly created templates. A deserialized file keeps
        /// whatever version it stored, or 0 when the field is absent.
        /// </summary>
        public const int CurrentSchemaVersion = 2;

        [DataMember(Order = 0)] public int SchemaVersion { get; set; }
        [DataMember(Order = 1)] public string TemplateId { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public string Description { get; set; }
        /// <summary>ISO-8601 creation time, UTC, invariant. Diagnostic only.</summary>
        [DataMember(Order = 4)] public string CreatedUtc { get; set; }
        /// <summary>ISO-8601 save time, UTC, invariant. Diagnostic only.</summary>
        [DataMember(Order = 5)] public string ModifiedUtc { get; set; }
        /// <summary>e.g. "2025". Diagnostic only — never used as routing geometry.</summary>
        [DataMember(Order = 6)] public string SourceRevitVersion { get; set; }
        [DataMember(Order = 7)] public List<long> OriginalElementIds { get; set; }
        /// <summary>The recorded path, kept for preview and as a fallback only. Not used for placement.</summary>
        [DataMember(Order = 8)] public List<TemplatePoint> PathPoints { get; set; }
        /// <summary>
        /// Ordered conduit-run segments in the recorded run's own direction at record time.
        /// Empty on v1 templates.
        /// </summary>
        [DataMember(Order = 9)] public List<TemplateSegment> Segments { get; set; }

        /// <summary>
        /// Ordered fittings. On v2 they are the interleaved coupling/bend sequence,
        /// in SequenceIndex order.
        /// </summary>
        [DataMember(Order = 10)] public List<TemplateFitting> Fittings { get; set; }

        /// <summary>Required conduit type at the destination.</summary>
        [DataMember(Order = 11)] public string ConduitTypeName { get; set; }
        /// <summary>Recorded outer diameter, ACTUAL decimal feet (= inches x 1/12) — never a decoded trade string.</summary>
        [DataMember(Order = 12)] public double DiameterFeet { get; set; }
        /// <summary>Raw RBS_CONDUIT_DIAMETER_PARAM value string, diagnostic only. Do NOT decode as real trade feet.</summary>
        [DataMember(Order = 13)] public string TradeSizeText { get; set; }
        [DataMember(Order = 14)] public string LevelName { get; set; }
        [DataMember(Order = 15)] public double LevelElevationFeet { get; set; }

        [DataMember(Order = 16)] public double StartElevationFeet { get; set; }
        [DataMember(Order = 17)] public double EndElevationFeet { get; set; }

        /// <summary>End connector directions, unit vectors.</summary>
        [DataMember(Order = 18)] public double StartConnectorDirX { get; set; }
        [DataMember(Order = 19)] public double StartConnectorDirY { get; set; }
        [DataMember(Order = 20)] public double StartConnectorDirZ { get; set; }
        [DataMember(Order = 21)] public double EndConnectorDirX { get; set; }
        [DataMember(Order = 22)] public double EndConnectorDirY { get; set; }
        [DataMember(Order = 23)] public double EndConnectorDirZ { get; set; }

        /// <summary>v2: how the run ENDS at each end.</summary>
        [DataMember(Order = 24)] public RunEndKind StartEndKind { get; set; }
        [DataMember(Order = 25)] public RunEndKind EndEndKind { get; set; }

        /// <summary>
        /// v1-only flag preserved across migration so a legacy v1 template keeps the
        /// old vertical-stub fallback rule.
        /// </summary>
        [DataMember(Order = 26)] public bool VerticalFirstSegmentFallback { get; set; }

        [DataMember(Order = 27)] public int RiseCount { get; set; }
        [DataMember(Order = 28)] public int DropCount { get; set; }
        [DataMember(Order = 29)] public double TotalLengthFeet { get; set; }

        /// <summary>True when the recorded run contains configuration that is not supported.</summary>
        [DataMember(Order = 30)] public bool ContainsUnsupported { get; set; }
        /// <summary>One entry per distinct recorded configuration issue.</summary>
        [DataMember(Order = 31)] public List<string> UnsupportedNotes { get; set; }

        /// <summary>v2: what kind of thing this is (conduit run vs linked model).</summary>
        [DataMember(Order = 32)] public RunSourceKind SourceKind { get; set; }

        /// <summary>v2: for a RevitLinkInstance, the link's own source information.</summary>
        [DataMember(Order = 33)] public RunLinkSource LinkSource { get; set; }

        /// <summary>v2: the run's anchor point in WORLD ABSOLUTE coordinates —
        /// the single record-time reference every rebuilt point is derived from.</summary>
        [DataMember(Order = 34)] public double AnchorWorldX { get; set; }
        [DataMember(Order = 35)] public double AnchorWorldY { get; set; }
        [DataMember(Order = 36)] public double AnchorWorldZ { get; set; }
        [DataMember(Order = 37)] public bool HasAnchorWorld { get; set; }

        /// <summary>v2: whether the recorded source run could report its own
        /// type/diameter/level/routing configuration.</summary>
        [DataMember(Order = 38)] public bool HasSourceConfig { get; set; }

        /// <summary>v2 source-data audit fields recorded from the source run.
        /// Empty on legacy v1 templates.</summary>
        [DataMember(Order = 39)] public string SourceSystemFamily { get; set; }
        [DataMember(Order = 40)] public string SourceBendFamily { get; set; }
        [DataMember(Order = 41)] public string SourceBendType { get; set; }
        [DataMember(Order = 42)] public string SourceUnionFamily { get; set; }
        [DataMember(Order = 43)] public string SourceUnionType { get; set; }

        /// <summary>
        /// DataContractJsonSerializer does not run this constructor when reading, so members
        /// missing from a file stay null or zero. The null checks in the properties below exist for
        /// that case.
        /// </summary>
        public ConduitRunTemplate()
        {
            SchemaVersion = CurrentSchemaVersion;
            OriginalElementIds = new List<long>();
            PathPoints = new List<TemplatePoint>();
            Segments = new List<TemplateSegment>();
            Fittings = new List<TemplateFitting>();
            UnsupportedNotes = new List<string>();
        }

        /// <summary>
        /// A null list or null entries count as zero. Kinds other than Elbow and Coupling are
        /// counted by neither this property nor CouplingCount.
        /// </summary>
        public int ElbowCount
        {
            get
            {
                int n = 0;
                if (Fittings != null)
                {
                    foreach (TemplateFitting f in Fittings)
                    {
                        if (f != null && f.Kind == FittingKind.Elbow) { n++; }
                    }
                }
                return n;
            }
        }

        public int CouplingCount
        {
            get
            {
                int n = 0;
                if (Fittings != null)
                {
                    foreach (TemplateFitting f in Fittings)
                    {
                        if (f != null && f.Kind == FittingKind.Coupling) { n++; }
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// True only for a schema v2 template with a recorded segment chain.
        /// A v1 template reports false.
        /// </summary>
        public bool IsRebuildable
        {
            // Uses >= so a template with a higher schema version still qualifies. This must stay
            // in step with LegacyReason, which returns null exactly when this property is true.
            get { return SchemaVersion >= 2 && Segments != null && Segments.Count > 0; }
        }

        /// <summary>v2 only: the anchor as a Vec3.</summary>
        public Vec3 AnchorWorld
        {
            // Built from the three fields whether or not HasAnchorWorld is set, so check that flag
            // before using the result.
            get { return new Vec3(AnchorWorldX, AnchorWorldY, AnchorWorldZ); }
        }

        /// <summary>
        /// Reason this template cannot be rebuilt as recorded, or null when it can.
        /// </summary>
        public string LegacyReason
        {
            get
            {
                // The version is checked first, so a v1 template without segments reports the
                // legacy message rather than the no-segments one.
                if (SchemaVersion < 2)
                {
                    return "Legacy route (recorded by an older, incorrect coordinate system). Re-record it to rebuild.";
                }
                if (Segments == null || Segments.Count == 0)
                {
                    return "The route has no recorded conduit segments.";
                }
                return null;
            }
        }

        /// <summary>
        /// Writes every DataMember, including null lists, as UTF-8 JSON text.
        /// </summary>
        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(ConduitRunTemplate));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Deserializes, then runs RunTemplateMigration so a legacy v1 JSON file
        /// yields a v2-shaped object.
        /// </summary>
        public static ConduitRunTemplate FromJson(string json)
        {
            // Rejected before parsing so that an empty file gets its own message instead of a
            // parser error.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new RunTemplateFormatException("The route file is empty.");
            }

            ConduitRunTemplate t;
            try
            {
                // Any failure inside the read, whatever its type, is rethrown as
                // RunTemplateFormatException with the original as the inner exception.
                var ser = new DataContractJsonSerializer(typeof(ConduitRunTemplate));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // The cast can produce null, which is reported separately below.
                    t = ser.ReadObject(ms) as ConduitRunTemplate;
                }
            }
            catch (Exception ex)
            {
                throw new RunTemplateFormatException("The route file is not valid JSON: " + ex.Message, ex);
            }

            if (t == null)
            {
                throw new RunTemplateFormatException("The route file did not contain a route template.");
            }
            // Migration runs on every successfully parsed file, not only v1 ones. The returned
            // object is the same instance passed to Migrate.
            RunTemplateMigration.Migrate(t);
            return t;
        }
    }

    /// <summary>
    /// Every input check in FromJson throws this type, so callers can catch it to report an
    /// unreadable route file.
    /// </summary>
    public sealed class RunTemplateFormatException : Exception
    {
        public RunTemplateFormatException(string message) : base(message) { }
        public RunTemplateFormatException(string message, Exception inner) : base(message, inner) { }
    }
}
