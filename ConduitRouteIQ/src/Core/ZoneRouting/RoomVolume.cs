using System.Collections.Generic;
using System.Globalization;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>Why a Room/Space volume was rejected or should be warned about.</summary>
    public enum RoomRejectReason
    {
        Unplaced,          // no valid location
        NotEnclosed,       // boundary not closed
        InvalidHeight,     // top <= bottom (or zero-height)
        DegenerateBoundary,// fewer than 3 points or zero-area outline
    }

    public sealed class RoomVolumeValidation
    {
        public bool IsUsable => Reasons.Count == 0;
        public IReadOnlyList<RoomRejectReason> Reasons { get; }
        /// <summary>
        /// Null reasons become an empty array, so IsUsable is true.
        /// </summary>
        public RoomVolumeValidation(IReadOnlyList<RoomRejectReason> reasons) { Reasons = reasons ?? new RoomRejectReason[0]; }

        public static string Describe(RoomRejectReason r)
        {
            switch (r)
            {
                case RoomRejectReason.Unplaced: return "Room/Space is unplaced (no location).";
                case RoomRejectReason.NotEnclosed: return "Room/Space is not enclosed (open boundary).";
                case RoomRejectReason.InvalidHeight: return "Room/Space has an invalid or zero-height volume.";
                case RoomRejectReason.DegenerateBoundary: return "Room/Space boundary is degenerate (fewer than 3 points or zero area).";
                default: return "Room/Space is unusable.";
            }
        }
    }

    /// <summary>
    /// A constrained routing volume seeded from a Revit Room or Space (host or linked model). It captures
    /// the boundary loop + level band as plain data so it can be exercised without a Revit session, then
    /// converted to a <see cref="RoutingZone"/> for the existing zone pipeline.
    /// </summary>
    public sealed class RoomVolume
    {
        /// <summary>Source element name, used for Zone naming in the UI.</summary>
        public string SourceName;
        /// <summary>Source element id for traceability.</summary>
        public long SourceElementId;
        public string LevelName;
        public long LevelId;
        /// <summary>Closed boundary loop in XY (feet). First point need not coincide with last.</summary>
        public IReadOnlyList<Vec3> BoundaryLoop;
        public double BottomZ;
        public double TopZ;
        public bool IsPlaced;
        public bool IsEnclosed;
        /// <summary>Preferred classification for analysis/logging.</summary>
        public ZoneKind Kind;
        /// <summary>Optional linked-model name for fingerprint stability.</summary>
        public string SourceLinkName;

        public RoomVolumeValidation Validate(double minHeightFeet = 0.01)
        {
            var reasons = new List<RoomRejectReason>();
            // Checks are independent, so every failing reason is collected rather than only the
            // first.
            if (!IsPlaced) reasons.Add(RoomRejectReason.Unplaced);
            if (!IsEnclosed) reasons.Add(RoomRejectReason.NotEnclosed);
            // A null loop, fewer than three points, or a collinear outline with area at most 1e-6
            // sq ft all add one DegenerateBoundary reason.
            if ((BoundaryLoop?.Count ?? 0) < 3 || PlanArea() <= 1e-6) reasons.Add(RoomRejectReason.DegenerateBoundary);
            // The check is written negated so NaN elevations are rejected too. With the default
            // 0.01 ft, bottom 10 and top 10.005 fails.
            if (!(TopZ > BottomZ + minHeightFeet)) reasons.Add(RoomRejectReason.InvalidHeight);
            return new RoomVolumeValidation(reasons);
        }

        /// <summary>Absolute planar area via the shoelace formula (0 if degenerate).</summary>
        public double PlanArea()
        {
            var pts = BoundaryLoop;
            if (pts == null || pts.Count < 3) return 0.0;
            double sum = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i];
                // The modulo wraps the last point to the first, so the loop need not repeat its
                // start. If it does, that closing edge adds zero.
                var b = pts[(i + 1) % n];
                // Shoelace term. The square (0,0),(10,0),(10,10),(0,10) sums to 200, giving area
                // 100. Abs makes winding direction irrelevant.
                sum += a.X * b.Y - b.X * a.Y;
            }
            return System.Math.Abs(sum) * 0.5;
        }

        /// <summary>
        /// Convert to a routable <see cref="RoutingZone"/>. The boundary loop is approximated by its XY bbox.
        /// </summary>
        public RoutingZone ToRoutingZone(string id)
        {
            // A null or empty loop leaves the bounds at +/-infinity. RoutingZone.Validate then
            // reports DegenerateFootprint.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            if (BoundaryLoop != null)
                foreach (var p in BoundaryLoop)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }
            return new RoutingZone
            {
                Id = id,
                Name = SourceName,
                LevelName = LevelName,
                LevelId = LevelId,
                BottomElevation = BottomZ,
                TopElevation = TopZ,
                MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY,
                Kind = Kind,
                SourceElementId = SourceElementId,
                SourceLinkName = SourceLinkName
            };
        }

        /// <summary>Stable ID for a Room/Space element: "room|host|12345" or "space|LinkName|12345".</summary>
        public string StableId()
        {
            // Every kind other than Space gets the "room" prefix.
            var prefix = Kind == ZoneKind.Space ? "space" : "room";
            // A null or empty link name maps to "host", so host-model elements share one
            // namespace.
            var link = string.IsNullOrEmpty(SourceLinkName) ? "host" : SourceLinkName;
            return prefix + "|" + link + "|" + SourceElementId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
