/*
 * Serializable parts of a run template: points, captured parameters and segments. A segment stores
 * its direction, length, size, type, level and elevations as captured. It also stores chain-local
 * start and end points, which StartDelta and EndDelta expose as Vec3 values for geometry code such
 * as BendPullAnalyzer. The Order values fix each member's position in the data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    [DataContract]
    public sealed class TemplatePoint
    {
        [DataMember(Order = 0)] public double X { get; set; }
        [DataMember(Order = 1)] public double Y { get; set; }
        [DataMember(Order = 2)] public double Z { get; set; }

        public TemplatePoint()
        {
        }

        public TemplatePoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    [DataContract]
    public sealed class TemplateParameter
    {
        [DataMember(Order = 0)] public string Name { get; set; }
        // (StorageType)int value, so the JSON is robust to enum renames.
        [DataMember(Order = 1)] public int StorageType { get; set; }
        /// <summary>
        /// Held as text whatever StorageType says, so reading it as a typed value depends on
        /// StorageType.
        /// </summary>
        [DataMember(Order = 2)] public string Value { get; set; }
        [DataMember(Order = 3)] public string BuiltInName { get; set; }
        [DataMember(Order = 4)] public bool IsShared { get; set; }
    }

    [DataContract]
    public sealed class TemplateSegment
    {
        [DataMember(Order = 0)] public int Index { get; set; }
        [DataMember(Order = 1)] public int FromPointIndex { get; set; }
        [DataMember(Order = 2)] public int ToPointIndex { get; set; }
        [DataMember(Order = 3)] public double DirX { get; set; }
        [DataMember(Order = 4)] public double DirY { get; set; }
        [DataMember(Order = 5)] public double DirZ { get; set; }
        [DataMember(Order = 6)] public double LengthFeet { get; set; }
        [DataMember(Order = 7)] public SegmentOrientation Orientation { get; set; }
        [DataMember(Order = 8)] public double DiameterFeet { get; set; }
        [DataMember(Order = 9)] public string ConduitTypeName { get; set; }
        [DataMember(Order = 10)] public string LevelName { get; set; }
        [DataMember(Order = 11)] public double StartElevationFeet { get; set; }
        [DataMember(Order = 12)] public double EndElevationFeet { get; set; }
        [DataMember(Order = 13)] public List<TemplateParameter> Parameters { get; set; }
        [DataMember(Order = 14)] public long OriginalElementId { get; set; }

        // Chain-local endpoint deltas, relative to the anchor. Appended to the contract, so
        // files written without them read back as zero.
        [DataMember(Order = 15)] public double StartX { get; set; }
        [DataMember(Order = 16)] public double StartY { get; set; }
        [DataMember(Order = 17)] public double StartZ { get; set; }
        [DataMember(Order = 18)] public double EndX { get; set; }
        [DataMember(Order = 19)] public double EndY { get; set; }
        [DataMember(Order = 20)] public double EndZ { get; set; }

        // Provenance only — the endpoint's connector id from the capture, or null.
        [DataMember(Order = 21)] public string StartConnectorId { get; set; }
        [DataMember(Order = 22)] public string EndConnectorId { get; set; }

        /// <summary>
        /// The data-contract serializer does not run this constructor, so a file without a
        /// parameter list reads back with Parameters null.
        /// </summary>
        public TemplateSegment()
        {
            Parameters = new List<TemplateParameter>();
        }

        /// <summary>
        /// A new Vec3 is built from the stored coordinates on each read, so changes to StartX and
        /// the other coordinates show up at once.
        /// </summary>
        public Vec3 StartDelta => new Vec3(StartX, StartY, StartZ);
        public Vec3 EndDelta => new Vec3(EndX, EndY, EndZ);
    }
}
