using System.Collections.Generic;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>One human-readable diagnostic about a zone route.</summary>
    public sealed class ZoneRouteDiagnostic
    {
        public RouteSeverity Severity { get; }
        /// <summary>The zone the diagnostic refers to, or <c>-1</c> if not zone-specific (e.g. a generic input error).</summary>
        public int ZoneIndex { get; }
        public string Code { get; }
        public string Message { get; }

        public ZoneRouteDiagnostic(RouteSeverity severity, int zoneIndex, string code, string message)
        {
            Severity = severity;
            ZoneIndex = zoneIndex;
            Code = code;
            Message = message;
        }

        /// <summary>
        /// ZoneIndex is zero-based but printed one-based, so index 0 shows "(Zone 1)". A negative
        /// index adds no zone suffix.
        /// </summary>
        public override string ToString() =>
            $"{Severity}: {Message}" + (ZoneIndex >= 0 ? $" (Zone {ZoneIndex + 1})" : "");
    }

    /// <summary>
    /// The full outcome of a zone-routing solve. Pure Core: no Revit API types.
    /// </summary>
    public sealed class ZoneRouteResult
    {
        public RouteStatus Status { get; set; }
        /// <summary>
        /// These start as empty arrays, not null, so the counters below work on a freshly created
        /// result.
        /// </summary>
        public IReadOnlyList<Vec3> Waypoints { get; set; } = new Vec3[0];
        public IReadOnlyList<ZoneRouteDiagnostic> Diagnostics { get; set; } = new ZoneRouteDiagnostic[0];

        /// <summary>
        /// <c>true</c> only when an obstacle check actually ran against the route. With no obstacle
        /// data this is <c>false</c> and the result is geometry-only, even though <see cref="Status"/>
        /// may still be Valid.
        /// </summary>
        public bool ObstacleChecked { get; set; }

        public double TotalLengthFeet { get; set; }
        public int SegmentCount { get; set; }
        public int BendCount { get; set; }

        /// <summary>Fingerprint of the zones this result was solved against.</summary>
        public string ZonesFingerprint { get; set; }

        /// <summary>
        /// This checks only Status. A result that has Error diagnostics can still be created unless
        /// its status is NoRoute.
        /// </summary>
        public bool CanCreate => Status != RouteStatus.NoRoute;

        /// <summary>
        /// This count and ErrorCount scan Diagnostics again on every read. Nothing is cached, so
        /// they always match the current list.
        /// </summary>
        public int WarningCount
        {
            get
            {
                int n = 0;
                foreach (var d in Diagnostics) if (d.Severity == RouteSeverity.Warning) n++;
                return n;
            }
        }

        public int ErrorCount
        {
            get
            {
                int n = 0;
                foreach (var d in Diagnostics) if (d.Severity == RouteSeverity.Error) n++;
                return n;
            }
        }
    }
}
