/*
 * Works out the shapes of conduit runs from a panel to a device and routes one run in whichever
 * mode the form selects. ExecuteRunForCurrentMode picks the mode: zone routing first, then
 * parallel runs, then the single-run mode. The zone path uses static state shared across the
 * partial class: the resolved zones, the trade size, the rise and the source index. It solves
 * waypoints through the zones, builds conduits from those points and, on success, queues a route
 * record. Zone resolution turns checked ids into routing zones, either from the drawn-zone catalog
 * or from host Rooms/Spaces. The remaining helpers build point lists on a plane above the
 * endpoints, then shift or plan-offset them into lanes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;

namespace ConduitRouteIQ.Commands
{
    public partial class PanelToDeviceConduitCommand : IExternalCommand
    {
        /// <summary>
        /// Turns the form's side choice into a sign that multiplies a sideways shift; with no form,
        /// left (-1) is the default.
        /// </summary>
        private static double GetRouteSideSign(PanelToDeviceRoutingForm form)
        {
            if (form == null)
                return -1.0;

            return form.RouteSideRight
                    ? 1.0
                    : -1.0;
        }
        /// <summary>
        /// Returns the first non-blank value, trimmed, from three sources in order: the
        /// _seco_Component_To parameter, then the built-in Mark, then the element name. It returns
        /// null when all three are blank. Example: a blank component parameter and a Mark of "D12 "
        /// give "D12".
        /// </summary>
        private static string GetDeviceValue(Element device)
        {
            if (device == null)
                return null;

            // 🔥 PRIMARY: Component_To
            Parameter p = device.LookupParameter("_seco_Component_To");
            if (p != null && p.HasValue)
            {
                string val = p.AsString();
                // Blank or whitespace-only text falls through to the next source instead of being
                // returned.
                if (!string.IsNullOrWhiteSpace(val))
                    return val.Trim();
            }

            // 🔥 FALLBACK: Mark
            p = device.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (p != null && p.HasValue)
            {
                string val = p.AsString();
                if (!string.IsNullOrWhiteSpace(val))
                    return val.Trim();
            }

            // 🔥 LAST RESORT: element name
            if (!string.IsNullOrWhiteSpace(device.Name))
                return device.Name.Trim();

            return null;
        }
        /// <summary>
        /// Writes the value only when the conduit has a writable _seco_Component_To parameter; a
        /// null or empty value, or a missing parameter, silently leaves the conduit unchanged. Like
        /// any Revit parameter write, it needs an open transaction.
        /// </summary>
        private static void SetConduitToParam(Element conduit, string value)
        {
            if (conduit == null || string.IsNullOrEmpty(value))
                return;

            Parameter p = conduit.LookupParameter("_seco_Component_To");

            if (p != null && !p.IsReadOnly)
            {
                p.Set(value);
            }
        }

        /// <summary>
        /// Gives how many conduits one run creates: always 1 unless parallel mode is on, where
        /// ParallelCount is floored at 1, so a count of 0 or below still gives one run.
        /// </summary>
        private static int GetCreatedRunCount(PanelToDeviceRoutingForm form)
        {
            if (form == null)
                return 1;

            return form.UseParallelConduits
                    ? Math.Max(1, form.ParallelCount)
                    : 1;
        }

        /// <summary>
        /// Returns the plan axis perpendicular to the run's dominant direction. Example: start
        /// (0,0) and end (3,10) give |Y|=10 ≥ |X|=3, so BasisX. An exact tie also gives BasisX, and
        /// a missing endpoint falls back to BasisX.
        /// </summary>
        private static XYZ GetPersistentBundleShiftAxis(XYZ start, XYZ end)
        {
            if (start == null || end == null)
                return XYZ.BasisX;

            XYZ d = end - start;

            // Pick the "other" plan axis:
            // - mostly-N/S run  -> shift EAST/WEST to straddle
            // - mostly-E/W run  -> shift NORTH/SOUTH to straddle
            return Math.Abs(d.Y) >= Math.Abs(d.X)
                    ? XYZ.BasisX
                    : XYZ.BasisY;
        }

        /// <summary>
        /// A comma inside any non-blank token marks that token as a group of several selections; a
        /// null or all-blank list counts as ungrouped.
        /// </summary>
        private static bool HasGroupedSelections(IEnumerable<string> selectedTokens)
        {
            return selectedTokens != null
                && selectedTokens.Any(t => !string.IsNullOrWhiteSpace(t) && t.IndexOf(',') >= 0);
        }

        /// <summary>
        /// Gives a group's lane offset, centred on zero across all groups. The step is at least two
        /// spacings and grows with parallelCount+1, so each lane has room for a whole bundle plus a
        /// gap. Example: 3 groups, parallelCount 2 and spacing 0.5 give step max(1.5, 1.0)=1.5 and
        /// centre 1, so offsets are -1.5, 0 and +1.5. A single group always sits at 0.
        /// </summary>
        private static double GetGroupLaneOffsetFeet(int groupIndex, int totalGroups, int parallelCount, double spacingFeet)
        {
            if (totalGroups <= 1)
                return 0.0;

            double groupStep = Math.Max(spacingFeet * Math.Max(2, parallelCount + 1), spacingFeet * 2.0);
            double center = (totalGroups - 1) * 0.5;
            return (groupIndex - center) * groupStep;
        }

        /// <summary>
        /// Routes one run and returns the chosen builder's success flag. Zone routing overrides
        /// every other option, and parallel mode overrides the single-run mode. With a null form,
        /// both checks are skipped and the null form reaches CreateConduitRunSelectedMode.
        /// createdSegmentKeys is handed down unchanged to whichever builder runs.
        /// </summary>
        private static bool ExecuteRunForCurrentMode(
            PanelToDeviceRoutingForm form,
            Document doc,
            View view,
            ConduitType conduitType,
            Level baseLevel,
            XYZ start,
            XYZ end,
            string comments,
            bool applyColor,
            Autodesk.Revit.DB.Color color,
            string fromValue,
            string circuitsValue,
            ParameterMappingService mapping,
            Element targetDevice,
            XYZ persistentBundleShiftAxis,
            HashSet<string> createdSegmentKeys)
        {
            // Zone route takes precedence — the solver's waypoint list IS the route.
            if (form != null && form.RouteThroughZones)
            {
                return ExecuteZoneRoute(doc, view, conduitType, baseLevel,
                    start, end, comments, applyColor, color,
                    fromValue, circuitsValue, mapping, targetDevice, createdSegmentKeys);
            }

            if (form != null && form.UseParallelConduits)
            {
                // Only the five-point branch passes LeftOption. A straight-90 shape crosses
                // directly between the points above each end, so it has no side corner to choose.
                if (form.UseStraight90)
                {
                    return CreateParallelConduitRunsStraight90(
                        doc, view, conduitType, baseLevel,
                        start, end,
                        form.OffsetFeet, form.ParallelCount, form.ParallelSpacingFeet,
                        GetParallelSideMode(form),
                        comments, applyColor, color,
                        fromValue, circuitsValue, mapping,
                        form.RouteSideShiftFeet,
                        GetRouteSideSign(form),
                        targetDevice,
                        persistentBundleShiftAxis,
                        createdSegmentKeys);
                }
                else
                {
                    return CreateParallelConduitRuns5Point(
                        doc, view, conduitType, baseLevel,
                        start, end,
                        form.OffsetFeet, form.LeftOption, form.ParallelCount, form.ParallelSpacingFeet,
                        GetParallelSideMode(form),
                        comments, applyColor, color,
                        fromValue, circuitsValue, mapping,
                        form.RouteSideShiftFeet,
                        GetRouteSideSign(form),
                        targetDevice,
                        persistentBundleShiftAxis,
                        createdSegmentKeys);
                }
            }

            // Reached when the form is null or both zone and parallel routing are off.
            return CreateConduitRunSelectedMode(
                form,
                doc, view, conduitType, baseLevel,
                start, end,
                comments, applyColor, color,
                fromValue, circuitsValue, mapping,
                targetDevice,
                createdSegmentKeys);
        }

        // ── Zone route ─────────────────────────────────────────────────────

        // Clearances derived from the active trade size (one inch when none is set).
        private static ZoneRouteConstraints BuildZoneConstraints()
        {
            var size = _activeTradeSizeFeet > 0 ? _activeTradeSizeFeet : (1.0 / 12.0);
            // Bend radius is four diameters, floored at 0.25 ft; for example, one inch (0.0833 ft)
            // gives max(0.333, 0.25)=0.333 ft. The minimum straight length comes from the
            // five-point clearance, which reads the raw trade size. So with no trade size set it
            // is 0.5 ft, not a value derived from the one-inch fallback.
            return new ZoneRouteConstraints
            {
                MinStraightLengthFeet  = GetMinimumFivePointClearanceFeet(),
                BendRadiusFeet         = Math.Max(size * 4.0, 0.25),
                ConduitDiameterFeet    = size,
                MaxBendAngleDeg        = 90.0,
                // Cap vertical transitions at the chosen rise.
                MaxVerticalTransitionFeet = _lastRiseFeet,
                InteriorMarginFeet     = Math.Max(size, 1.0 / 12.0),
            };
        }

        /// <summary>
        /// Route one conduit run through the ordered zones. Solves the waypoints from start
        /// to end through the zones, creates the conduit segments along them and, on success,
        /// queues a route record with the zone provenance.
        /// </summary>
        private static bool ExecuteZoneRoute(
            Document doc,
            View view,
            ConduitType conduitType,
            Level baseLevel,
            XYZ start,
            XYZ end,
            string comments,
            bool applyColor,
            Autodesk.Revit.DB.Color color,
            string fromValue,
            string circuitsValue,
            ParameterMappingService mapping,
            Element targetDevice,
            HashSet<string> createdSegmentKeys)
        {
            // The ordered zones come from a static field filled earlier by zone resolution. A null
            // or empty list logs an issue and returns false without creating anything.
            var zones = _zoneRouteOrderedZones;
            if (zones == null || zones.Count == 0)
            {
                RunLogger.Issue("Route Through Zones: no zones resolved — run skipped.", null);
                return false;
            }

            // Each zone becomes a Required waypoint, kept in the resolved order. The stored source
            // index is cast straight to ZoneSource, so its numbers must line up with that enum's
            // values.
            var result = ZoneRouteSolver.Solve(new ZoneRouteRequest
            {
                Source = ZoneGeometryAdapter.ToVec3(start),
                Dest = ZoneGeometryAdapter.ToVec3(end),
                Zones = zones.Select(z => new ZoneWaypoint(z, ZoneWaypointMode.Required)).ToList(),
                Constraints = BuildZoneConstraints(),
                SourceKind = (ZoneSource)_lastZoneSourceIndex,
            });

            // On NoRoute, only Error-severity diagnostics are logged, tagged with the from value
            // or "?". ValidWithWarnings logs every diagnostic as a warning and still builds the
            // route; any other status goes straight to creation.
            if (result.Status == RouteStatus.NoRoute)
            {
                foreach (var d in result.Diagnostics)
                    if (d.Severity == RouteSeverity.Error)
                        RunLogger.Issue("Zone route to '" + (fromValue ?? "?") + "': " + d, null);
                return false;
            }
            if (result.Status == RouteStatus.ValidWithWarnings)
                foreach (var d in result.Diagnostics)
                    RunLogger.Warn("Zone route warning: " + d);

            // The solved waypoints are converted back to Revit points, and the whole polyline,
            // endpoints included, is drawn as conduit.
            var points = ZoneGeometryAdapter.ToXyzArray(result.Waypoints);

            bool ok = CreateConduitRouteFromPoints(
                doc, view, conduitType, baseLevel, points,
                comments, applyColor, color,
                fromValue, circuitsValue, mapping, targetDevice,
                createdSegmentKeys);

            // A record is queued only after conduits were created. Each record gets a new
            // 32-hex-digit id without hyphens ("N" format) and a round-trip UTC timestamp ("o"
            // format).
            if (ok)
            {
                // Record the zones and source this run was routed through.
                var prov = RouteProvenance.ForZoneRoute(
                    (ZoneSource)_lastZoneSourceIndex, zones, fromValue, DescribeElementIdentity(targetDevice));

                _pendingZoneRouteRecords.Add(new RouteRecord
                {
                    RunId = Guid.NewGuid().ToString("N"),
                    Provenance = prov,
                    CreatedUtc = DateTime.UtcNow.ToString("o"),
                });
            }

            return ok;
        }

        /// <summary>
        /// Gives "id:" plus the numeric ElementId value, "id:?" for a null element, or plain "?" if
        /// reading the id throws.
        /// </summary>
        private static string DescribeElementIdentity(Element e)
        {
            try { return "id:" + (e == null ? "?" : e.Id.Value.ToString()); }
            catch { return "?"; }
        }

        /// <summary>
        /// Resolve the checked zone ids against the chosen source, in route order.
        /// Reads drawn volumes from the catalog and Rooms/Spaces from the host doc. Ids that
        /// no longer resolve are reported; an error is returned only when none are usable.
        /// </summary>
        private static List<RoutingZone> ResolveOrderedZones(
            Document hostDoc,
            int sourceIndex,
            IReadOnlyList<string> orderedIds,
            ZoneCatalog catalog,
            out string error)
        {
            // Returns zones in the same order as the ids, skipping unusable ones. sourceIndex 1
            // means Rooms/Spaces; any other value means drawn volumes. An empty id list gives an
            // error at once. Per-id problems are collected, and they become the error only when no
            // zone survives.
            error = null;
            var result = new List<RoutingZone>();
            if (orderedIds == null || orderedIds.Count == 0)
            {
                error = "Select at least one zone to route through.";
                return result;
            }

            var problems = new List<string>();
            foreach (var id in orderedIds)
            {
                if (sourceIndex == 1) // Rooms/Spaces
                {
                    var z = ResolveRoomZone(hostDoc, id, problems);
                    if (z != null) result.Add(z);
                }
                else // Drawn volumes
                {
                    // A null catalog makes every drawn id report as no longer existing.
                    var z = catalog != null ? catalog.FindZone(id) : null;
                    if (z == null)
                    {
                        problems.Add("Drawn zone '" + id + "' no longer exists.");
                        continue;
                    }
                    // A zone that fails IsValid at tolerance 1e-9 is reported by its name, or by
                    // its id when it has no name.
                    if (!z.IsValid(1e-9))
                    {
                        problems.Add("Zone '" + (z.Name ?? id) + "' has an invalid volume.");
                        continue;
                    }
                    result.Add(z);
                }
            }

            // Example: three ids with one missing return two zones, a null error and a single
            // warning listing the missing one. If all three fail, the error text lists every
            // problem on its own line.
            if (result.Count == 0)
                error = "No selected zones are usable." + (problems.Count > 0 ? "\n\n" + string.Join("\n", problems) : "");
            else if (problems.Count > 0)
                RunLogger.Warn("Some zones were skipped: " + string.Join(" | ", problems));

            return result;
        }

        /// <summary>
        /// The id must split on '|' into exactly three parts. The first part is ignored, the second
        /// must equal "host" ignoring case, and the third must parse as a long. Each failure,
        /// including any thrown exception, adds a message to problems and returns null. A null id
        /// becomes "", which is one part and so reported as unrecognized.
        /// </summary>
        private static RoutingZone ResolveRoomZone(Document hostDoc, string stableId, List<string> problems)
        {
            try
            {
                // id format: three '|'-separated parts, the second naming host or linked, the third the element id
                var parts = (stableId ?? "").Split('|');
                if (parts.Length != 3)
                {
                    problems.Add("Unrecognized zone id '" + stableId + "'.");
                    return null;
                }

                // Only Rooms/Spaces of the host document are supported.
                if (!string.Equals(parts[1], "host", StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add("Linked Room/Space '" + stableId + "' is not supported in this version.");
                    return null;
                }

                if (!long.TryParse(parts[2], out long id))
                { problems.Add("Bad zone id '" + stableId + "'."); return null; }

                // An element that is not a SpatialElement is reported the same way as a deleted
                // one.
                var elem = hostDoc.GetElement(new ElementId(id)) as SpatialElement;
                if (elem == null)
                {
                    problems.Add("Room/Space " + id + " no longer exists.");
                    return null;
                }

                // An identity transform is passed because only host-document elements reach this
                // point, and their coordinates need no link transform.
                var room = ZoneGeometryAdapter.ToRoomVolume(elem, Transform.Identity, null);
                var validation = room.Validate(0.01);
                if (!validation.IsUsable)
                {
                    // Every validation reason is described and joined with "; ", so one problem
                    // line explains every way the room failed.
                    var reasons = string.Join("; ",
                        validation.Reasons.Select(RoomVolumeValidation.Describe));
                    problems.Add("'" + (room.SourceName ?? "Room " + id) + "': " + reasons);
                    return null;
                }

                // The zone is keyed by the room volume's own StableId, not by the incoming id
                // string.
                return room.ToRoutingZone(room.StableId());
            }
            catch (Exception ex)
            {
                problems.Add("Failed to read zone '" + stableId + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Drawn zones are read and handed to the form at once. Rooms/Spaces are not scanned here:
        /// the provider closure captures hostDoc and scans only when the form invokes it.
        /// </summary>
        private static void SeedZoneSources(Document hostDoc, PanelToDeviceRoutingForm form)
        {
            // Load drawn volumes from the host document's zone catalog
            var catalog = RoutingZoneStore.ReadCatalog(hostDoc);
            form.SetAvailableDrawnZones(catalog.DrawnZones);

            // Room/Space zones: accessed on demand (lazy) when the user switches source
            form.RoomZoneProvider = () => EnumerateRoomZones(hostDoc);

            RunLogger.Info("[Zones] seeded " + catalog.DrawnZones.Count + " drawn zone(s); Rooms/Spaces load on demand.");
        }

        /// <summary>
        /// Scans the host document for Rooms and Spaces and converts usable ones to RoutingZones.
        /// Called lazily only when the user selects Source = Rooms/Spaces.
        /// </summary>
        private static List<RoutingZone> EnumerateRoomZones(Document hostDoc)
        {
            var result = new List<RoutingZone>();
            int skipped = 0;

            foreach (var bic in new[] { BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MEPSpaces })
            {
                try
                {
                    var elements = new FilteredElementCollector(hostDoc)
                        .OfCategory(bic).WhereElementIsNotElementType();
                    foreach (var elem in elements)
                    {
                        if (!(elem is SpatialElement spatial)) continue;
                        var rv = ZoneGeometryAdapter.ToRoomVolume(spatial, Transform.Identity, null);
                        if (rv == null) continue;
                        var validation = rv.Validate(0.01);
                        if (validation.IsUsable)
                            result.Add(rv.ToRoutingZone(rv.StableId()));
                        else
                            skipped++;
                    }
                }
                catch (Exception ex)
                {
                    RunLogger.Warn("[Zones] room scan (" + bic + ") failed: " + ex.Message);
                }
            }

            RunLogger.Info("[Zones] " + result.Count + " usable Room/Space(s)" + (skipped > 0 ? " (" + skipped + " unusable skipped)" : ""));
            return result;
        }

        /// <summary>
        /// Index 1 is AllRight and 2 is AllLeft; every other value, including unexpected ones,
        /// gives Centered. The form must not be null; the only shown callers check this first.
        /// </summary>
        private static ParallelSideMode GetParallelSideMode(PanelToDeviceRoutingForm form)
        {
            switch (form.ParallelSideModeIndex)
            {
                case 1:
                    return ParallelSideMode.AllRight;

                case 2:
                    return ParallelSideMode.AllLeft;

                default:
                    return ParallelSideMode.Centered;
            }
        }

        /// <summary>
        /// The crossing plane sits upOffset above the higher endpoint. Example: endpoint Z values
        /// of 3 and 10 with upOffset 2 give planeZ 12.
        /// </summary>
        internal static XYZ[] BuildBaseRectangleRoute(
            XYZ paHost,
            XYZ pbHost,
            double upOffset,
            bool leftOption)
        {
            if (paHost == null || pbHost == null)
                return null;

            // Plane derived from endpoint max-Z + upOffset.
            double planeZ = Math.Max(paHost.Z, pbHost.Z) + upOffset;
            return BuildBaseRectangleRouteAtPlane(paHost, pbHost, planeZ, leftOption);
        }

        /// <summary>
        /// Five-point route at an explicit plane elevation: up from the start, across
        /// the plane via a side corner, then down to the end.
        /// </summary>
        internal static XYZ[] BuildBaseRectangleRouteAtPlane(
            XYZ paHost,
            XYZ pbHost,
            double planeZ,
            bool leftOption)
        {
            if (paHost == null || pbHost == null)
                return null;

            XYZ p1 = paHost;
            XYZ p2 = new XYZ(paHost.X, paHost.Y, planeZ);
            XYZ p3 = new XYZ(pbHost.X, pbHost.Y, planeZ);
            XYZ p4 = pbHost;

            XYZ p3Side = leftOption
                    ? new XYZ(paHost.X, pbHost.Y, planeZ)
                    : new XYZ(pbHost.X, paHost.Y, planeZ);

            return new[] { p1, p2, p3Side, p3, p4 };
        }

        /// <summary>
        /// Same plane rule as the five-point shape.
        /// </summary>
        private static XYZ[] BuildAdaptiveFourPointRoute(
            XYZ paHost,
            XYZ pbHost,
            double upOffset,
            bool leftOption)
        {
            if (paHost == null || pbHost == null)
                return null;

            double planeZ = Math.Max(paHost.Z, pbHost.Z) + upOffset;
            return BuildAdaptiveFourPointRouteAtPlane(paHost, pbHost, planeZ, leftOption);
        }

        /// <summary>
        /// Uses the same side corner as the five-point shape but drops the point above the end, so
        /// the last leg runs from the corner straight to the end point.
        /// </summary>
        private static XYZ[] BuildAdaptiveFourPointRouteAtPlane(
            XYZ paHost,
            XYZ pbHost,
            double planeZ,
            bool leftOption)
        {
            if (paHost == null || pbHost == null)
                return null;

            XYZ p1 = paHost;
            XYZ p2 = new XYZ(paHost.X, paHost.Y, planeZ);

            XYZ p3 = leftOption
                    ? new XYZ(paHost.X, pbHost.Y, planeZ)
                    : new XYZ(pbHost.X, paHost.Y, planeZ);

            XYZ p4 = pbHost;

            return new[] { p1, p2, p3, p4 };
        }

        /// <summary>
        /// Example: a 0.25 ft trade size gives max(0.5, 0.625)=0.625 ft; with no trade size the
        /// floor of 0.5 ft applies.
        /// </summary>
        private static double GetMinimumFivePointClearanceFeet()
        {
            return Math.Max(0.5, _activeTradeSizeFeet * 2.5);
        }

        /// <summary>
        /// Too tight when the plan X gap, the plan Y gap, the rise, or either horizontal leg
        /// (points 1→2 and 2→3) is under the minimum. A null endpoint or a route with fewer than
        /// five points also counts as too tight. Example: dx 10 and dy 0.3 against a 0.5 minimum
        /// gives true.
        /// </summary>
        private static bool IsFivePointRouteTooTight(
            XYZ paHost,
            XYZ pbHost,
            XYZ[] fivePointRoute,
            double minClearanceFeet,
            double upOffset)
        {
            if (paHost == null || pbHost == null ||
                fivePointRoute == null || fivePointRoute.Length < 5)
            {
                return true;
            }

            double deltaX = Math.Abs(pbHost.X - paHost.X);
            double deltaY = Math.Abs(pbHost.Y - paHost.Y);
            double deltaZ = Math.Abs(upOffset);

            double secondSegment = fivePointRoute[1].DistanceTo(fivePointRoute[2]);
            double thirdSegment = fivePointRoute[2].DistanceTo(fivePointRoute[3]);

            return deltaX < minClearanceFeet
                || deltaY < minClearanceFeet
                || deltaZ < minClearanceFeet
                || secondSegment < minClearanceFeet
                || thirdSegment < minClearanceFeet;
        }

        /// <summary>
        /// Same plane rule as the rectangle shapes: upOffset above the higher endpoint.
        /// </summary>
        internal static XYZ[] BuildStraight90Route(
            XYZ paHost,
            XYZ pbHost,
            double upOffset)
        {
            if (paHost == null || pbHost == null)
                return null;

            double planeZ = Math.Max(paHost.Z, pbHost.Z) + upOffset;
            return BuildStraight90RouteAtPlane(paHost, pbHost, planeZ);
        }

        /// <summary>
        /// Rises, crosses in one straight leg between the points above each end, then drops. That
        /// leg is diagonal in plan whenever both X and Y differ.
        /// </summary>
        internal static XYZ[] BuildStraight90RouteAtPlane(
            XYZ paHost,
            XYZ pbHost,
            double planeZ)
        {
            if (paHost == null || pbHost == null)
                return null;

            XYZ p1 = paHost;
            XYZ p2 = new XYZ(paHost.X, paHost.Y, planeZ);
            XYZ p3 = new XYZ(pbHost.X, pbHost.Y, planeZ);
            XYZ p4 = pbHost;

            return new[] { p1, p2, p3, p4 };
        }

        // ============================================================
        // OFFSET + LANE ASSIGNMENT HELPERS
        // ============================================================

        private static XYZ[] OffsetRoute(
            XYZ[] pts,
            XYZ shift)
        {
            if (pts == null || shift == null)
                return pts;

            var result = new XYZ[pts.Length];

            for (int i = 0; i < pts.Length; i++)
            {
                result[i] = pts[i] == null
                        ? null
                        : pts[i] + shift;
            }

            return result;
        }

        /// <summary>
        /// Shifts every point of the route sideways, perpendicular to the dominant plan direction.
        /// </summary>
        private static XYZ[] ApplySideOffset(XYZ[] pts, XYZ start, XYZ end, double offsetFeet, double sideSign)
        {
            if (pts == null || pts.Length == 0 || offsetFeet <= 0)
                return pts;

            XYZ d = end - start;
            bool isWestEast = Math.Abs(d.X) > Math.Abs(d.Y);
            XYZ axis = isWestEast ? XYZ.BasisY : XYZ.BasisX;
            XYZ shift = axis * (offsetFeet * sideSign);

            return OffsetRoute(pts, shift);
        }

        /// <summary>
        /// Unlike ApplySideOffset, an exact tie counts as west–east here and so shifts along Y. The
        /// base route is copied, and StartLineCoord is the first point's X for west–east runs and
        /// its Y otherwise.
        /// </summary>
        private static BundleDatum BuildBundleDatum(XYZ[] baseRoute, XYZ start, XYZ end)
        {
            if (baseRoute == null || baseRoute.Length < 2 || start == null || end == null)
                return null;

            XYZ d = end - start;
            double ax = Math.Abs(d.X), ay = Math.Abs(d.Y);
            bool isWestEast = ax >= ay;

            return new BundleDatum
            {
                IsWestEast = isWestEast,
                BaseRoute = baseRoute.ToArray(),
                ShiftAxis = isWestEast ? XYZ.BasisY : XYZ.BasisX,
                StartLineCoord = isWestEast ? baseRoute[0].X : baseRoute[0].Y
            };
        }

        /// <summary>
        /// Plan-constrained analytical offset polyline.
        /// Keeps each point's height and offsets it horizontally along the segment normals.
        /// </summary>
        private static XYZ[] OffsetRouteAsPlanPolyline(XYZ[] pts, double offsetFeet)
        {
            if (pts == null || pts.Length == 0)
                return pts;

            if (Math.Abs(offsetFeet) < 1e-9)
                return pts.ToArray();

            if (pts.Length == 1)
                return pts.ToArray();

            int count = pts.Length;
            // A vertical or null segment has no plan length, so its direction and normal stay null
            // until seeded below.
            var segDirs = new XYZ[count - 1];
            var normals = new XYZ[count - 1];

            // Calculate segment directions and normals
            for (int i = 0; i < count - 1; i++)
            {
                XYZ p1 = pts[i];
                XYZ p2 = pts[i + 1];

                if (p1 == null || p2 == null)
                    continue;

                XYZ d = new XYZ(p2.X - p1.X, p2.Y - p1.Y, 0.0);
                if (d.GetLength() < 1e-9)
                    continue;

                XYZ dir = d.Normalize();
                segDirs[i] = dir;
                normals[i] = new XYZ(-dir.Y, dir.X, 0.0).Normalize();
            }

            // Seed any missing normals
            for (int i = 0; i < normals.Length; i++)
            {
                if (normals[i] == null)
                {
                    XYZ seed = null;
                    for (int j = i + 1; j < normals.Length && seed == null; j++) seed = normals[j];
                    for (int j = i - 1; j >= 0 && seed == null; j--) seed = normals[j];
                    normals[i] = seed ?? XYZ.BasisX;
                }
            }

            var result = new XYZ[count];

            for (int i = 0; i < count; i++)
            {
                XYZ original = pts[i];
                if (original == null)
                {
                    result[i] = null;
                    continue;
                }

                // The end points have only one adjacent segment, so each is pushed straight out
                // along that segment's normal.
                if (i == 0)
                {
                    // Offset the start point along the first segment's normal
                    XYZ prevNormal = (normals.Length > 0) ? normals[0] : XYZ.BasisX;
                    result[i] = original + (prevNormal * offsetFeet);
                }
                else if (i == count - 1)
                {
                    // Offset the end point along the last segment's normal
                    XYZ nextNormal = (normals.Length > 0) ? normals[normals.Length - 1] : XYZ.BasisX;
                    result[i] = original + (nextNormal * offsetFeet);
                }
                else
                {
                    // Attempt exact mitered intersection of adjacent offset lines
                    XYZ prevDir = segDirs[i - 1];
                    XYZ currDir = segDirs[i];
                    XYZ prevN = normals[i - 1];
                    XYZ currN = normals[i];

                    // At the top of a riser, one side has no plan direction, so the point moves
                    // along the other side's normal. That keeps the riser directly under the
                    // offset horizontal leg.
                    bool hasPrev = prevDir != null && prevDir.GetLength() > 1e-9;
                    bool hasCurr = currDir != null && currDir.GetLength() > 1e-9;

                    if (hasPrev && hasCurr)
                    {
                        XYZ PrevOffsetOrigin = original + (prevN * offsetFeet);
                        XYZ CurrOffsetOrigin = original + (currN * offsetFeet);

                        // Evaluate the 2D plan intersection of the two offset lines
                        if (TryIntersectPlanLines(
                                PrevOffsetOrigin, prevDir,
                                CurrOffsetOrigin, currDir,
                                original.Z,
                                out XYZ miter))
                        {
                            result[i] = miter;
                        }
                        else
                        {
                            // Parallel line fallback: offset along the averaged normal
                            XYZ biNormal = AveragePlanNormals(prevN, currN);
                            result[i] = original + (biNormal * offsetFeet);
                        }
                    }
                    else if (hasPrev)
                    {
                        result[i] = original + (prevN * offsetFeet);
                    }
                    else if (hasCurr)
                    {
                        result[i] = original + (currN * offsetFeet);
                    }
                    else
                    {
                        XYZ fallback = prevN ?? currN ?? XYZ.BasisX;
                        result[i] = original + (fallback * offsetFeet);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the plan parts of the two normals and normalizes the sum, dropping Z. A null input
        /// yields the other normal, and a near-zero sum returns a.
        /// </summary>
        private static XYZ AveragePlanNormals(XYZ a, XYZ b)
        {
            if (a == null)
                return b ?? XYZ.BasisX;

            if (b == null)
                return a;

            XYZ sum = new XYZ(a.X + b.X, a.Y + b.Y, 0);
            if (sum.GetLength() < 1e-9)
                return a;

            return sum.Normalize();
        }

        /// <summary>
        /// Solves p1 + t·d1 = p2 + s·d2 in plan with t = cross(p2−p1, d2) / cross(d1, d2); Z comes
        /// from the argument. Directions need not be unit length. Near-parallel lines, where
        /// |cross| is under 1e-9, return false.
        /// </summary>
        private static bool TryIntersectPlanLines(XYZ p1, XYZ d1, XYZ p2, XYZ d2, double z, out XYZ result)
        {
            result = null;
            if (p1 == null || p2 == null || d1 == null || d2 == null)
                return false;

            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-9)
                return false; // Parallel

            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;

            double t = (dx * d2.Y - dy * d2.X) / cross;

            result = new XYZ(
                p1.X + d1.X * t,
                p1.Y + d1.Y * t,
                z);

            return true;
        }
    }
}
