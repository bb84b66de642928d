/*
 * ZoneRouteSolver is tested on a two-zone detour and on invalid or missing zones. Other tests
 * cover the reason lists from RoutingZone.Validate and how ZoneCatalog keeps and flags routes
 * whose zone is removed, including after a JSON round trip.
 */
using System.Linq;
using ConduitRouteIQ.Core.ZoneRouting;
using Xunit;

namespace ConduitRouteIQ.Tests.ZoneRouting
{
    public class ZoneRoutingTests
    {
        /// <summary>
        /// The id doubles as the name; arguments are footprint corners then bottom and top
        /// elevation.
        /// </summary>
        private static RoutingZone Zone(string id, double minX, double minY, double maxX, double maxY, double bottom, double top) =>
            new RoutingZone { Id = id, Name = id, MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY, BottomElevation = bottom, TopElevation = top };

        [Fact]
        public void SolveRoutesSourceThroughEachZoneInOrderToDest()
        {
            // Two zones off the straight source→dest line; the route must detour through both, in order.
            var z1 = Zone("z1", 10, 5, 20, 15, 8, 12);
            // Both zones span Y 5 to 15 while the straight line runs at Y 0, so neither contains
            // it; Z 10 already lies between 8 and 12.
            var z2 = Zone("z2", 30, 5, 40, 15, 8, 12);
            var request = new ZoneRouteRequest
            {
                Source = new Vec3(0, 0, 10),
                Dest = new Vec3(50, 0, 10),
                Zones = new[] { new ZoneWaypoint(z1), new ZoneWaypoint(z2) },
            };

            ZoneRouteResult result = ZoneRouteSolver.Solve(request);

            Assert.Equal(RouteStatus.Valid, result.Status);
            Assert.Empty(result.Diagnostics);
            // Source, one vertex per zone, dest: two zones plus two ends gives 4 points and 3
            // segments.
            Assert.Equal(4, result.Waypoints.Count);
            Assert.Equal(request.Source, result.Waypoints[0]);
            // The tolerance is one inch expressed in feet.
            Assert.True(z1.Box.Contains(result.Waypoints[1], 1.0 / 12.0), "1st interior vertex inside zone 1 (with margin)");
            Assert.True(z2.Box.Contains(result.Waypoints[2], 1.0 / 12.0), "2nd interior vertex inside zone 2 (with margin)");
            Assert.Equal(request.Dest, result.Waypoints[3]);
            Assert.Equal(3, result.SegmentCount);
            double length = 0;
            for (int i = 0; i + 1 < result.Waypoints.Count; i++) length += result.Waypoints[i].DistanceTo(result.Waypoints[i + 1]);
            // The reported length must equal the summed segment lengths to 9 decimal places.
            Assert.Equal(length, result.TotalLengthFeet, 9);
        }

        [Fact]
        public void InvalidZonesGiveNoRouteWithOneDiagnosticPerFault()
        {
            var upsideDown = Zone("bad-elev", 10, 5, 20, 15, 12, 8);   // top below bottom
            var flat = Zone("bad-footprint", 30, 5, 30, 15, 8, 12);    // zero width
            var request = new ZoneRouteRequest
            {
                Source = new Vec3(0, 0, 10),
                Dest = new Vec3(50, 0, 10),
                Zones = new[] { new ZoneWaypoint(upsideDown), new ZoneWaypoint(flat) },
            };

            ZoneRouteResult result = ZoneRouteSolver.Solve(request);

            Assert.Equal(RouteStatus.NoRoute, result.Status);
            Assert.False(result.CanCreate);
            Assert.Empty(result.Waypoints);
            // Diagnostics come one per faulty zone in zone order, each carrying its index; both
            // are errors, so nothing is created and no waypoints are returned.
            Assert.Collection(result.Diagnostics,
                d => { Assert.Equal(ZoneRouteSolver.CodeInvalidElevation, d.Code); Assert.Equal(0, d.ZoneIndex); Assert.Equal(RouteSeverity.Error, d.Severity); },
                d => { Assert.Equal(ZoneRouteSolver.CodeInvalidVolume, d.Code); Assert.Equal(1, d.ZoneIndex); Assert.Equal(RouteSeverity.Error, d.Severity); });

            // A request with no zones also gives NoRoute, with exactly one diagnostic, the
            // no-zones code.
            var none = ZoneRouteSolver.Solve(new ZoneRouteRequest { Source = request.Source, Dest = request.Dest });
            Assert.Equal(RouteStatus.NoRoute, none.Status);
            Assert.Equal(ZoneRouteSolver.CodeNoZones, Assert.Single(none.Diagnostics).Code);
        }

        [Fact]
        public void ValidateFlagsNonPositiveHeightAndFootprintSeparately()
        {
            Assert.Empty(Zone("ok", 0, 0, 1, 1, 0, 1).Validate());
            // Equal bottom and top (5, 5) already fails, so height must be strictly positive; a Y
            // extent of 3 to 3 fails only the footprint.
            Assert.Equal(new[] { ZoneInvalidReason.InvalidElevation }, Zone("flat-z", 0, 0, 1, 1, 5, 5).Validate());
            Assert.Equal(new[] { ZoneInvalidReason.DegenerateFootprint }, Zone("flat-y", 0, 3, 1, 3, 0, 1).Validate());
            // minX 2 above maxX 1 and top 0 below bottom 1 give both reasons, elevation listed
            // first.
            Assert.Equal(new[] { ZoneInvalidReason.InvalidElevation, ZoneInvalidReason.DegenerateFootprint },
                Zone("both", 2, 0, 1, 1, 1, 0).Validate());
        }

        [Fact]
        public void DeletingAReferencedZoneKeepsTheRouteRecordAndFlagsItOutOfDate()
        {
            var a = Zone("A", 0, 0, 10, 10, 0, 10);
            var b = Zone("B", 20, 0, 30, 10, 0, 10);
            var catalog = new ZoneCatalog();
            catalog.UpsertZone(a);
            catalog.UpsertZone(b);
            // run-ab references zones A and B, run-b only B.
            catalog.Routes.Add(new RouteRecord { RunId = "run-ab", Provenance = RouteProvenance.ForZoneRoute(ZoneSource.DrawnZones, new[] { a, b }, "P1", "id:7") });
            catalog.Routes.Add(new RouteRecord { RunId = "run-b", Provenance = RouteProvenance.ForZoneRoute(ZoneSource.DrawnZones, new[] { b }, "P1", "id:8") });
            Assert.Equal(new[] { "run-ab" }, catalog.RoutesReferencing("A"));
            // Right after the routes are recorded, their fingerprints match the catalog, so
            // nothing is out of date.
            Assert.False(catalog.Routes[0].Provenance.IsOutOfDate(catalog.ZoneFingerprints()));

            Assert.True(catalog.RemoveZone("A"));
            // The second removal returns false because A is already gone.
            Assert.False(catalog.RemoveZone("A"));

            // The ToJson/FromJson round trip shows the route record and its provenance outlive the
            // zone they reference.
            ZoneCatalog saved = ZoneCatalog.FromJson(catalog.ToJson());
            Assert.Null(saved.FindZone("A"));
            Assert.Equal(new[] { "B" }, saved.DrawnZones.Select(z => z.Id));
            Assert.Equal(new[] { "run-ab" }, saved.RoutesReferencing("A"));
            // Only the route whose provenance includes A goes out of date; run-b, built on B
            // alone, stays current.
            Assert.True(saved.Routes.Single(r => r.RunId == "run-ab").Provenance.IsOutOfDate(saved.ZoneFingerprints()));
            Assert.False(saved.Routes.Single(r => r.RunId == "run-b").Provenance.IsOutOfDate(saved.ZoneFingerprints()));
        }
    }
}
