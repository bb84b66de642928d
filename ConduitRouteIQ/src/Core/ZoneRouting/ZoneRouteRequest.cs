using System.Collections.Generic;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>One zone with its ordering mode.</summary>
    public sealed class ZoneWaypoint
    {
        public RoutingZone Zone { get; }
        public ZoneWaypointMode Mode { get; }

        /// <summary>
        /// Mode defaults to Required when omitted.
        /// </summary>
        public ZoneWaypoint(RoutingZone zone, ZoneWaypointMode mode = ZoneWaypointMode.Required)
        {
            Zone = zone;
            Mode = mode;
        }
    }

    /// <summary>
    /// A zone-routing request. Pure Core: no Revit types. <see cref="Source"/>/<see cref="Dest"/>
    /// are the 5-point solve's anchor points (a preview endpoint, or the snapped source/destination
    /// connector origin); the zone-constrained geometry is computed from these + <see cref="Zones"/>.
    /// </summary>
    public sealed class ZoneRouteRequest
    {
        /// <summary>
        /// The solver uses Source and Dest unchanged as the first and last polyline points.
        /// </summary>
        public Vec3 Source;
        public Vec3 Dest;

        /// <summary>Outward direction of the source connector (used as a wire lead-out), or zero.</summary>
        public Vec3 SourceDirection = Vec3.Zero;
        /// <summary>Destination connector lead-in direction, or zero.</summary>
        public Vec3 DestDirection = Vec3.Zero;

        /// <summary>Zones to route through, in order. A single zone is a valid request.</summary>
        public IReadOnlyList<ZoneWaypoint> Zones = new ZoneWaypoint[0];

        /// <summary>Obstacles in the chosen model space, or <c>null</c> if unknown.</summary>
        public IReadOnlyList<AxisAlignedBox> Obstacles;

        public ZoneSource SourceKind;

        /// <summary>
        /// If this is set to null, Solve falls back to ZoneRouteConstraints.Default().
        /// </summary>
        public ZoneRouteConstraints Constraints = ZoneRouteConstraints.Default();
    }
}
