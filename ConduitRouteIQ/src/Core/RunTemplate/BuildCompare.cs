/*
 * Data types for comparing an as-built conduit run with an expected rebuild plan. They cover the
 * captured segments and their placement, the tolerances used, and the list of differences found. A
 * result with no differences counts as a match.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class RouteDiff
    {
        public RouteDiffKind Kind;
        public string Message;
        /// <summary>
        /// -1 when the difference is not tied to one segment.
        /// </summary>
        public int SegmentIndex = -1;

        public RouteDiff(RouteDiffKind kind, string message, int segmentIndex = -1)
        {
            Kind = kind;
            Message = message;
            SegmentIndex = segmentIndex;
        }
    }

    public sealed class AsBuiltSegment
    {
        public Vec3 Start = Vec3.Zero;
        public Vec3 End = Vec3.Zero;
        public double DiameterFeet;
        public string TypeName;
        public string LevelName;
        public long ElementId;
        /// <summary>
        /// Both default to true, so a segment built without connection data counts as connected at
        /// each end.
        /// </summary>
        public bool StartConnected = true;
        public bool EndConnected = true;
    }

    public sealed class AsBuiltSnapshot
    {
        public string TemplateId;
        public string RunInstanceId;
        public string BankInstanceId;
        public string GeneratedTemplateVersion; // the version string that produced this instance
        public List<AsBuiltSegment> Segments = new List<AsBuiltSegment>();
        public List<double> FittingBendAnglesDeg;
        public double RotationDeg;
        public bool Mirror;
        public bool Reverse;
        public InsertionAnchor Anchor;
        public Vec3 InsertionWorld = Vec3.Zero;
        public string OverrideTypeName;          // non-null when a size override drove the rebuild
        public double OverrideDiameterFeet;
    }

    public sealed class ComparisonSettings
    {
        /// <summary>
        /// Values are in feet and degrees: 1/96 ft is 1/8 inch for moves and lengths, and 1/192 ft
        /// is 1/16 inch for diameter.
        /// </summary>
        public double MoveToleranceFeet = 1.0 / 96.0;
        public double LengthToleranceFeet = 1.0 / 96.0;
        public double DiameterToleranceFeet = 1.0 / 192.0;
        public double AngleToleranceDeg = 1.0;
    }

    public sealed class ComparisonResult
    {
        public ComparisonStatus Status;
        public List<RouteDiff> Diffs = new List<RouteDiff>();
        public RunRebuildPlan Expected;
        public int ExpectedCount;
        public int ActualCount;

        /// <summary>
        /// Depends only on Diffs; Status is set separately and is not consulted.
        /// </summary>
        public bool Matches { get { return Diffs.Count == 0; } }

        /// <summary>
        /// Linear scans over Diffs; CountOf returns 0 when the kind is absent.
        /// </summary>
        public bool Has(RouteDiffKind kind)
        {
            foreach (var d in Diffs) if (d.Kind == kind) return true;
            return false;
        }

        public int CountOf(RouteDiffKind kind)
        {
            int n = 0;
            foreach (var d in Diffs) if (d.Kind == kind) n++;
            return n;
        }
    }
}
