using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// Builds a zone-constrained route from the 5-point anchors.
    /// Pure Core: no Revit API types.
    ///
    /// Construction, in order:
    ///   [source conn] → (optional lead-out by bend radius) → Zone 1 entry … Zone n exit →
    ///   (optional lead-in) → [dest conn]
    ///
    /// Per-zone entry/exit points are placed via <see cref="AxisAlignedBox.ClosestInteriorPoint"/> and
    /// kept strictly inside each box (by <see cref="ZoneRouteConstraints.InteriorMarginFeet"/>); they
    /// are NEVER snapped down to the zone's bottom elevation, so a 5-foot-thick zone stays a route
    /// that travels horizontally rather than a plunge into the floor.
    /// </summary>
    public static class ZoneRouteSolver
    {
        // Diagnostic codes.
        public const string CodeInvalidElevation = "ZONE_ELEVATION_INVALID";
        /// <summary>
        /// A missing zone is also reported under this code.
        /// </summary>
        public const string CodeInvalidVolume = "ZONE_VOLUME_INVALID";
        public const string CodeNoEntry = "ZONE_NO_ENTRY";
        public const string CodeTightSegment = "SEGMENT_TOO_SHORT";
        public const string CodeBendRadius = "BEND_RADIUS_DOES_NOT_FIT";
        public const string CodeSharpBend = "BEND_ANGLE_EXCEEDED";
        public const string CodeVerticalTransition = "VERTICAL_TRANSITION_EXCEEDS_MAX";
        public const string CodeElevationVsConnector = "ZONE_ELEVATION_CONFLICTS_WITH_CONNECTOR";
        public const string CodeObstacle = "OBSTACLE_BLOCKS_PATH";
        public const string CodeNoZones = "NO_ZONES_SELECTED";

        private const string Deg = "°";

        public static ZoneRouteResult Solve(ZoneRouteRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A null Constraints falls back to the defaults, so later reads of c never see null.
            var c = request.Constraints ?? ZoneRouteConstraints.Default();
            var diags = new List<ZoneRouteDiagnostic>();
            var zones = request.Zones ?? new ZoneWaypoint[0];

            if (zones.Count == 0)
            {
                diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Error, -1, CodeNoZones,
                    "No zones are selected. Add at least one zone to route through."));
                // Even a failed result records whether obstacles were supplied.
                return Fail(diags, request, ObstacleCheckRan(request));
            }

            // Revalidate every zone at solve time (elevation/volume).
            bool zoneInputError = false;
            for (int i = 0; i < zones.Count; i++)
            {
                var z = zones[i]?.Zone;
                if (z == null)
                {
                    diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Error, i, CodeInvalidVolume,
                        $"Zone {i + 1} is missing."));
                    zoneInputError = true;
                    continue;
                }
                // Every reason for every zone is collected before failing, so all bad zones are
                // reported at once. Any reason other than InvalidElevation is reported as a
                // degenerate footprint.
                foreach (var reason in z.Validate(1e-9))
                {
                    zoneInputError = true;
                    if (reason == ZoneInvalidReason.InvalidElevation)
                        diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Error, i, CodeInvalidElevation,
                            $"Zone '{Safe(z.Name)}' has an invalid elevation (top must be above bottom)."));
                    else
                        diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Error, i, CodeInvalidVolume,
                            $"Zone '{Safe(z.Name)}' has a degenerate footprint (zero width or depth)."));
                }
            }
            // This must stop here, before placement, because placement reads Zone.Box and
            // Zone.Center without null checks.
            if (zoneInputError) return Fail(diags, request, ObstacleCheckRan(request));

            // A negative margin is treated as 0.
            double margin = Math.Max(c.InteriorMarginFeet, 0.0);
            // The stub is the longer of the two values. With min straight 2 ft and radius 3 ft, a
            // source at Z=10 pointing up gets a lead-out point at Z=13.
            double lead = Math.Max(c.MinStraightLengthFeet, c.BendRadiusFeet);

            // ---- build the polyline: source conn → zones (entry..exit) → dest conn ----
            var poly = new List<Vec3> { request.Source };

            // Lead-out off the source connector.
            Vec3 srcDir = request.SourceDirection.Normalized();
            if (lead > 0 && !srcDir.IsAlmostZero()) poly.Add(request.Source + srcDir * lead);

            // Lead-in into the destination connector.
            Vec3 dstDir = request.DestDirection.Normalized();
            // This is computed before the zone loop because the last zone aims at it.
            // DestDirection points out of the connector, so the lead-in point lies beyond Dest
            // along it.
            Vec3 beforeDest = (!dstDir.IsAlmostZero() && lead > 0) ? request.Dest + dstDir * lead : request.Dest;

            // The first zone is approached from the lead-out end if one was added, otherwise from
            // Source.
            Vec3 prev = poly[poly.Count - 1];
            var zonePts = new Vec3[zones.Count];
            for (int i = 0; i < zones.Count; i++)
            {
                // Each zone gets one point. It aims at the next zone's center, and the last zone
                // aims at beforeDest.
                Vec3 entry = ZoneRouteSolver.ChooseZonePoint(zones[i].Zone.Box, prev,
                    i + 1 < zones.Count ? zones[i + 1].Zone.Center : beforeDest, margin);
                zonePts[i] = entry;
                poly.Add(entry);
                prev = entry;
            }
            if (!dstDir.IsAlmostZero() && lead > 0) poly.Add(beforeDest);
            poly.Add(request.Dest);

            // zonePts stays indexed by zone, while Collapse may drop vertices and shift indices in
            // the polyline.
            var collapsed = Collapse(poly, c.CoincidentToleranceFeet);

            // Verify every planned zone point is actually inside its box.
            for (int i = 0; i < zones.Count; i++)
            {
                // The check uses zero margin and 1e-9 slack, so a point on the box face still
                // passes.
                if (!zones[i].Zone.Box.Contains(zonePts[i], 0.0, 1e-9))
                    diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Error, i, CodeNoEntry,
                        $"No valid entry point could be placed inside Zone {i + 1} ('{Safe(zones[i].Zone.Name)}')."));
            }

            // This is captured before the geometry checks. The final status recomputes errors from
            // all diagnostics anyway.
            bool hardError = diags.Exists(d => d.Severity == RouteSeverity.Error);

            // ---- geometry diagnostics over the built polyline ----
            ValidateSegments(collapsed, zones, c, diags);
            ValidateElevationVsConnector(request, zones, c, diags);

            bool obstacleChecked = ObstacleCheckRan(request);
            // A null Obstacles list skips detection. An empty list counts as checked.
            if (obstacleChecked)
                DetectObstacles(collapsed, zones, request.Obstacles, diags);

            var result = new ZoneRouteResult
            {
                Waypoints = collapsed,
                Diagnostics = diags,
                ObstacleChecked = obstacleChecked,
                ZonesFingerprint = FingerprintZones(zones)
            };
            FillMetrics(result, collapsed, c);

            bool anyError = hardError || diags.Exists(d => d.Severity == RouteSeverity.Error);
            bool anyWarn = diags.Exists(d => d.Severity == RouteSeverity.Warning);
            // Any Error gives NoRoute, but the waypoints and metrics are still returned.
            result.Status = anyError ? RouteStatus.NoRoute : anyWarn ? RouteStatus.ValidWithWarnings : RouteStatus.Valid;
            return result;
        }

        // ------------------------------------------------------------------
        // Placement
        // ------------------------------------------------------------------

        /// <summary>
        /// Places a point inside <paramref name="box"/> that is both close to <paramref name="from"/>
        /// (the inbound approach) and pointed at <paramref name="aim"/> (the next waypoint), while
        /// staying strictly inside the box horizontally AND vertically.
        ///
        /// Naively choosing the boundary point nearest to a far-outside <paramref name="from"/> can
        /// collapse the point onto the zone's bottom (or top) elevation plane and then snap it onto an
        /// edge — which puts the route's fittings/termination on the floor for a thick-enough zone.
        /// This picker instead evaluates a few candidates (toward-from, toward-aim, midpoint, center),
        /// clamps each to the interior, and keeps the one whose clamped total distance is smallest.
        /// </summary>
        internal static Vec3 ChooseZonePoint(AxisAlignedBox box, Vec3 from, Vec3 aim, double margin)
        {
            // Every candidate lies inside the box. Center is the fallback when the clamped points
            // score worse.
            var candidates = new[]
            {
                box.ClosestInteriorPoint(from, margin),
                box.ClosestInteriorPoint(aim, margin),
                box.ClosestInteriorPoint((from + aim) * 0.5, margin),
                box.Center
            };
            // Ties keep the earlier candidate, since a later one must improve by more than 1e-12.
            // Example: from x=0, aim x=10, box x 4..6 on that line. All candidates score 10, so
            // the toward-from point is kept.
            Vec3 best = candidates[0];
            double bestScore = from.DistanceTo(best) + best.DistanceTo(aim);
            for (int i = 1; i < candidates.Length; i++)
            {
                var p = candidates[i];
                double score = from.DistanceTo(p) + p.DistanceTo(aim);
                if (score < bestScore - 1e-12) { best = p; bestScore = score; }
            }
            return best;
        }

        // ------------------------------------------------------------------
        // Diagnostics
        // ------------------------------------------------------------------

        private static void ValidateSegments(IReadOnlyList<Vec3> poly, IReadOnlyList<ZoneWaypoint> zones,
                                             ZoneRouteConstraints c, List<ZoneRouteDiagnostic> diags)
        {
            // Tight segments / vertical transitions per leg.
            for (int i = 0; i + 1 < poly.Count; i++)
            {
                double len = poly[i].DistanceTo(poly[i + 1]);
                // The 1e-9 slack stops a leg exactly at the minimum length from warning.
                if (len + 1e-9 < c.MinStraightLengthFeet)
                {
                    // The warning is attributed to the zone nearest the leg's end vertex.
                    int zi = NearestZoneForVertex(i + 1, poly, zones);
                    diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Warning, zi, CodeTightSegment,
                        $"A segment is shorter than the minimum straight length ({F(len)} ft < {F(c.MinStraightLengthFeet)} ft)."));
                }
                double dz = Math.Abs(poly[i + 1].Z - poly[i].Z);
                // A negative configured maximum is used by its magnitude.
                if (dz > Math.Abs(c.MaxVerticalTransitionFeet) + 1e-9)
                {
                    int zi = NearestZoneForVertex(i + 1, poly, zones);
                    diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Warning, zi, CodeVerticalTransition,
                        $"A vertical transition of {F(dz)} ft exceeds the maximum ({F(Math.Abs(c.MaxVerticalTransitionFeet))} ft)."));
                }
            }

            // Interior bends: angle + bend-radius fit.
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                var inDir = (poly[i] - poly[i - 1]).Normalized();
                var outDir = (poly[i + 1] - poly[i]).Normalized();
                if (inDir.IsAlmostZero() || outDir.IsAlmostZero()) continue;
                double deflection = DeflectionDeg(inDir, outDir);
                // FillMetrics applies the same threshold, so BendCount matches the bends checked
                // here.
                if (deflection <= c.StraightThresholdDeg) continue; // collinear, not a bend

                int zi = NearestZoneForVertex(i, poly, zones);
                if (deflection > c.MaxBendAngleDeg + 1e-6)
                    diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Warning, zi, CodeSharpBend,
                        $"A bend of {F(deflection)}{Deg} exceeds the maximum bend angle ({F(c.MaxBendAngleDeg)}{Deg})."));

                double theta = deflection * Math.PI / 180.0 / 2.0; // half-bend
                // Tangent length is R·tan(deflection/2). A 90° bend with R=1.5 ft needs 1.5 ft on
                // each leg. The 1.55 rad cap (about 88.8°) keeps near-reversals finite, at about
                // 48·R.
                double tangent = c.BendRadiusFeet * Math.Tan(Math.Min(theta, 1.55)); // guard tan(90°+)
                double alongPrev = poly[i].DistanceTo(poly[i - 1]);
                double alongNext = poly[i].DistanceTo(poly[i + 1]);
                // Each leg is compared with this bend's tangent alone. A leg between two bends is
                // not checked against both tangents together.
                if (tangent > 1e-9 && (alongPrev + 1e-9 < tangent || alongNext + 1e-9 < tangent))
                {
                    diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Warning, zi, CodeBendRadius,
                        $"The required bend radius ({F(c.BendRadiusFeet)} ft) does not fit: a leg is shorter than the {F(tangent)} ft tangent a {F(deflection)}{Deg} bend needs."));
                }
            }
        }

        private static void ValidateElevationVsConnector(ZoneRouteRequest request, IReadOnlyList<ZoneWaypoint> zones,
                                                         ZoneRouteConstraints c, List<ZoneRouteDiagnostic> diags)
        {
            // Only meaningful when the source wire's lead-out is strongly vertical while the chosen
            // zone is entirely on the opposite vertical side of the source Z.
            var srcDir = request.SourceDirection.Normalized();
            if (srcDir.IsAlmostZero() || zones.Count == 0) return;
            double horiz = Math.Sqrt(srcDir.X * srcDir.X + srcDir.Y * srcDir.Y);
            // This counts as vertical only when the Z component exceeds the horizontal magnitude,
            // i.e. more than 45° out of the plane.
            if (Math.Abs(srcDir.Z) <= horiz) return; // lead-out is mostly in-plane; no conflict

            // Approx. position of the first zone entry: lead-out end.
            double lead = Math.Max(c.MinStraightLengthFeet, c.BendRadiusFeet);
            // The lead-out end Z stands in for the entry. Example: source Z=10, pointing up, lead
            // 3 gives 13. A zone with top 12 then gets the warning.
            double leadZ = request.Source.Z + srcDir.Z * lead;
            var z0 = zones[0].Zone;
            bool conflicts = (srcDir.Z > 0 && leadZ > z0.TopElevation + 1e-9)
                          || (srcDir.Z < 0 && leadZ < z0.BottomElevation - 1e-9);
            if (conflicts)
                diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Warning, 0, CodeElevationVsConnector,
                    $"Zone 1 ('{Safe(z0.Name)}') elevation conflicts with the source connector direction: the lead-out points away from the zone's vertical band."));
        }

        private static void DetectObstacles(IReadOnlyList<Vec3> poly, IReadOnlyList<ZoneWaypoint> zones,
                                            IReadOnlyList<AxisAlignedBox> obstacles, List<ZoneRouteDiagnostic> diags)
        {
            for (int i = 0; i + 1 < poly.Count; i++)
            {
                for (int o = 0; o < obstacles.Count; o++)
                {
                    if (obstacles[o].IntersectsSegment(poly[i], poly[i + 1], 1e-9))
                    {
                        int zi = NearestZoneForVertex(i + 1, poly, zones);
                        diags.Add(new ZoneRouteDiagnostic(RouteSeverity.Error, zi, CodeObstacle,
                            "An obstacle blocks the route near " + (zi >= 0 ? $"Zone {zi + 1}" : "a segment") + "."));
                        // Only one diagnostic is added per segment, even when several obstacles
                        // cross it.
                        break;
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        // Geometry helpers
        // ------------------------------------------------------------------

        /// <summary>Deflection angle (degrees) between two unit directions: 0 = same direction, 180 = reversal.</summary>
        internal static double DeflectionDeg(Vec3 inDir, Vec3 outDir)
        {
            double dot = inDir.Dot(outDir);
            if (dot > 1.0) dot = 1.0;
            if (dot < -1.0) dot = -1.0;
            return Math.Acos(dot) * 180.0 / Math.PI;
        }

        /// <summary>Drops consecutive near-duplicate vertices so downstream geometry never sees a zero-length leg.</summary>
        private static List<Vec3> Collapse(List<Vec3> pts, double tol)
        {
            var outPts = new List<Vec3>();
            foreach (var p in pts)
            {
                // The distance is measured from the last kept point, not the previous input. A run
                // of small steps is dropped until it drifts more than tol away.
                if (outPts.Count == 0 || outPts[outPts.Count - 1].DistanceTo(p) > tol)
                    outPts.Add(p);
            }
            if (outPts.Count == 0 && pts.Count > 0) outPts.Add(pts[0]);
            return outPts;
        }

        private static void FillMetrics(ZoneRouteResult result, IReadOnlyList<Vec3> poly, ZoneRouteConstraints c)
        {
            double total = 0;
            for (int i = 0; i + 1 < poly.Count; i++) total += poly[i].DistanceTo(poly[i + 1]);
            result.TotalLengthFeet = total;
            // A single-point polyline has 0 segments, not -1.
            result.SegmentCount = Math.Max(0, poly.Count - 1);

            int bends = 0;
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                var inDir = (poly[i] - poly[i - 1]).Normalized();
                var outDir = (poly[i + 1] - poly[i]).Normalized();
                if (inDir.IsAlmostZero() || outDir.IsAlmostZero()) continue;
                if (DeflectionDeg(inDir, outDir) > c.StraightThresholdDeg) bends++;
            }
            result.BendCount = bends;
        }

        /// <summary>Index of the zone whose center is closest to <paramref name="poly"/>[vertexIndex], or <c>-1</c>.</summary>
        private static int NearestZoneForVertex(int vertexIndex, IReadOnlyList<Vec3> poly, IReadOnlyList<ZoneWaypoint> zones)
        {
            // Returns -1 for no zones or an out-of-range vertex. Ties keep the lowest zone index.
            if (zones.Count == 0 || vertexIndex < 0 || vertexIndex >= poly.Count) return -1;
            var p = poly[vertexIndex];
            int best = 0;
            double bestD = double.PositiveInfinity;
            for (int i = 0; i < zones.Count; i++)
            {
                double d = p.DistanceTo(zones[i].Zone.Center);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        private static string FingerprintZones(IReadOnlyList<ZoneWaypoint> zones)
        {
            var parts = new string[zones.Count];
            for (int i = 0; i < zones.Count; i++)
                parts[i] = zones[i]?.Zone == null ? "" : zones[i].Zone.Id + ":" + zones[i].Zone.GeometryFingerprint();
            return string.Join(";", parts);
        }

        private static bool ObstacleCheckRan(ZoneRouteRequest request) => request.Obstacles != null;

        private static ZoneRouteResult Fail(List<ZoneRouteDiagnostic> diags, ZoneRouteRequest request, bool obstacleChecked) =>
            new ZoneRouteResult
            {
                Status = RouteStatus.NoRoute,
                Waypoints = new Vec3[0],
                Diagnostics = diags,
                ObstacleChecked = obstacleChecked,
                ZonesFingerprint = request.Zones != null && request.Zones.Count > 0 ? FingerprintZones(request.Zones) : ""
            };

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in messages regardless of locale. At
        /// most three decimals, e.g. 1.5 prints as "1.5".
        /// </summary>
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static string Safe(string s) => string.IsNullOrEmpty(s) ? "(unnamed)" : s;
    }
}
