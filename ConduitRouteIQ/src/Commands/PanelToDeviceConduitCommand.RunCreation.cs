using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Shared;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;

using Color = Autodesk.Revit.DB.Color;

namespace ConduitRouteIQ.Commands
{
    public partial class PanelToDeviceConduitCommand : IExternalCommand
    {
        private static List<double> NormalizePairOffsetsForOutsideBend(
            List<double> offsets,
            XYZ[] baseRoute,
            ParallelSideMode mode)
        {
            return offsets;
        }

        /// <summary>
        /// Sine of the first non-zero plan turn, taken from the unit directions of consecutive
        /// segments. East then north gives +1 (left turn); east then south gives -1. Null points
        /// and segments with no plan length are skipped, so a turn across a riser is still
        /// measured. Returns 0 for fewer than three points or a straight run.
        /// </summary>
        private static double GetFirstPlanTurnCross(XYZ[] pts)
        {
            if (pts == null || pts.Length < 3) return 0;

            XYZ last = null;
            for (int i = 0; i < pts.Length - 1; i++)
            {
                XYZ a = pts[i];
                XYZ b = pts[i + 1];
                if (a == null || b == null)
                    continue;

                XYZ d = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                if (d.GetLength() < 1e-9)
                    continue;

                XYZ u = d.Normalize();
                if (last != null)
                {
                    double cross = last.X * u.Y - last.Y * u.X;
                    if (Math.Abs(cross) > 1e-9)
                        return cross;
                }

                last = u;
            }

            return 0;
        }

        /// <summary>
        /// Shifts the base route by offsetFeet along ShiftAxis, then pins the line coordinate of
        /// the first two points to StartLineCoord so every member bends on the same line. The route
        /// from OffsetRoute must have at least two points.
        /// </summary>
        private static XYZ[] BuildBundleMemberRoute(BundleDatum datum, double offsetFeet)
        {
            if (datum == null || datum.BaseRoute == null)
                return null;

            XYZ shift = datum.ShiftAxis * offsetFeet;
            XYZ[] route = OffsetRoute(datum.BaseRoute, shift);

            // SAME BEND LINE for the whole bundle: only ONE coordinate on the shared line.
            // West/East run: X on line must match; Y is the free coordinate.
            // North/South run: Y on line must match; X is the free coordinate.
            if (datum.IsWestEast)
            {
                route[0] = new XYZ(datum.StartLineCoord, route[0].Y, route[0].Z);
                route[1] = new XYZ(datum.StartLineCoord, route[1].Y, route[1].Z);
            }
            else
            {
                route[0] = new XYZ(route[0].X, datum.StartLineCoord, route[0].Z);
                route[1] = new XYZ(route[1].X, datum.StartLineCoord, route[1].Z);
            }

            return route;
        }

        /// <summary>
        /// Works on a copy and leaves the input unchanged. Point 1 takes point 0's X for an
        /// X-dominant run (ties included), otherwise its Y. Routes with fewer than four points are
        /// returned as given.
        /// </summary>
        private static XYZ[] AlignParallelRouteToSharedDatum(XYZ[] pts, XYZ start, XYZ end)
        {
            if (pts == null || pts.Length < 4 || start == null || end == null)
                return pts;

            XYZ dir = end - start;
            double ax = Math.Abs(dir.X);
            double ay = Math.Abs(dir.Y);

            XYZ[] aligned = pts.ToArray();

            if (ax >= ay)
            {
                double sharedX = aligned[0].X;
                aligned[0] = new XYZ(sharedX, aligned[0].Y, aligned[0].Z);
                aligned[1] = new XYZ(sharedX, aligned[1].Y, aligned[1].Z);
            }
            else
            {
                double sharedY = aligned[0].Y;
                aligned[0] = new XYZ(aligned[0].X, sharedY, aligned[0].Z);
                aligned[1] = new XYZ(aligned[1].X, sharedY, aligned[1].Z);
            }

            return aligned;
        }

        internal static List<double> GetParallelOffsets(
            int parallelCount,
            double spacingFeet,
            PanelToDeviceConduitCommand.ParallelSideMode mode)
        {
            List<double> result = new List<double>();

            if (parallelCount <= 0)
                return result;

            // The two-member case returns before the spacing check, so even a zero or negative
            // spacing yields two offsets. For any other count, a non-positive spacing collapses
            // the bundle to a single offset of 0.
            if (parallelCount == 2)
            {
                if (mode == PanelToDeviceConduitCommand.ParallelSideMode.AllRight)
                {
                    result.Add(0);
                    result.Add(spacingFeet);
                }
                else if (mode == PanelToDeviceConduitCommand.ParallelSideMode.AllLeft)
                {
                    result.Add(0);
                    result.Add(-spacingFeet);
                }
                else
                {
                    result.Add(-0.5 * spacingFeet);
                    result.Add(0.5 * spacingFeet);
                }
                return result;
            }

            if (spacingFeet <= 0)
            {
                result.Add(0);
                return result;
            }

            // AllRight with count 3 at spacing 0.5 gives 0, 0.5, 1.0. AllLeft mirrors it as 0,
            // -0.5, -1.0.
            if (mode == PanelToDeviceConduitCommand.ParallelSideMode.AllRight)
            {
                for (int i = 0; i < parallelCount; i++)
                {
                    result.Add(i * spacingFeet);
                }
                return result;
            }

            if (mode == PanelToDeviceConduitCommand.ParallelSideMode.AllLeft)
            {
                for (int i = 0; i < parallelCount; i++)
                {
                    result.Add(-i * spacingFeet);
                }
                return result;
            }

            // Any mode other than AllRight or AllLeft centres the bundle on the base route. Count
            // 4 at spacing 0.5 gives mid 1.5 and offsets -0.75, -0.25, 0.25, 0.75; count 1 gives
            // [0].
            double mid = (parallelCount - 1) * 0.5;
            for (int i = 0; i < parallelCount; i++)
            {
                result.Add((i - mid) * spacingFeet);
            }
            return result;
        }
        /// <summary>
        /// Plan unit vector 90 degrees counter-clockwise from paHost to pbHost, which is left of
        /// travel: a run heading east gives (0,1,0). Null points or a purely vertical run fall back
        /// to BasisX.
        /// </summary>
        private static XYZ GetHorizontalPerpendicular(XYZ paHost, XYZ pbHost)
        {
            if (paHost == null || pbHost == null)
                return XYZ.BasisX;

            XYZ dir = pbHost - paHost;
            XYZ horiz = new XYZ(dir.X, dir.Y, 0);

            if (horiz.GetLength() < 1e-9)
                return XYZ.BasisX;

            horiz = horiz.Normalize();
            XYZ across = new XYZ(-horiz.Y, horiz.X, 0);

            if (across.GetLength() < 1e-9)
                return XYZ.BasisX;

            return across.Normalize();
        }

        private static bool CreateParallelConduitRunsStraight90(
     Document doc,
     View view,
     ConduitType conduitType,
     Level baseLevel,
     XYZ paHost,
     XYZ pbHost,
     double upOffset,
     int parallelCount,
     double spacingFeet,
     ParallelSideMode sideMode,
     string commentsForInstance,
     bool applyColor,
     Color color,
     string fromValue,
     string circuitsValue,
     ParameterMappingService mapping,
     double routeSideShiftFeet,
     double routeSideSign,
     Element targetDevice,
     XYZ persistentShiftAxis,
     HashSet<string> createdSegmentKeys)
        {
            try
            {
                if (doc == null || conduitType == null || baseLevel == null)
                    return false;

                if (paHost == null || pbHost == null)
                    return false;

                // A non-positive count still produces one run. A non-positive spacing becomes one
                // inch (1/12 ft).
                if (parallelCount <= 0)
                    parallelCount = 1;

                if (spacingFeet <= 0)
                    spacingFeet = 1.0 / 12.0;

                XYZ[] baseRoute = BuildStraight90Route(paHost, pbHost, upOffset);
                baseRoute = ApplySideOffset(baseRoute, paHost, pbHost, routeSideShiftFeet, routeSideSign);

                List<double> offsets = NormalizePairOffsetsForOutsideBend(
                    GetParallelOffsets(parallelCount, spacingFeet, sideMode),
                    baseRoute,
                    sideMode);

                // Each member runs in its own SubTransaction. The result is true if any member was
                // created, and failed members do not undo the others.
                bool anySuccess = false;

                foreach (double offset in offsets)
                {
                    // A null datum skips this member. It is built from the same arguments on every
                    // pass, so either every member is skipped or none is.
                    var datum = BuildBundleDatum(baseRoute, paHost, pbHost);
                    if (datum == null)
                        continue;

                    XYZ[] route = OffsetRouteAsPlanPolyline(baseRoute, offset);

                    if (TryCreateRouteWithRollback(
                        doc, view, conduitType, baseLevel, route,
                        commentsForInstance, applyColor, color,
                        fromValue, circuitsValue, mapping, targetDevice,
                        createdSegmentKeys, false))
                    {
                        anySuccess = true;
                    }
                }

                return anySuccess;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as false. Members committed before the
                // exception remain.
                RunLogger.Issue("Parallel straight-90 runs failed: " + ex.Message, ex);
                return false;
            }
        }

        private static bool CreateParallelConduitRuns5Point(
            Document doc,
            View view,
            ConduitType conduitType,
            Level baseLevel,
            XYZ paHost,
            XYZ pbHost,
            double upOffset,
            bool leftOption,
            int parallelCount,
            double spacingFeet,
            ParallelSideMode sideMode,
            string commentsForInstance,
            bool applyColor,
            Color color,
            string fromValue,
            string circuitsValue,
            ParameterMappingService mapping,
            double routeSideShiftFeet,
            double routeSideSign,
            Element targetDevice,
            XYZ persistentShiftAxis,
            HashSet<string> createdSegmentKeys)
        {
            try
            {
                if (doc == null || conduitType == null || baseLevel == null)
                    return false;

                if (paHost == null || pbHost == null)
                    return false;

                if (parallelCount <= 0)
                    parallelCount = 1;

                if (spacingFeet <= 0)
                    spacingFeet = 1.0 / 12.0;

                XYZ[] baseRoute = BuildBaseRectangleRoute(paHost, pbHost, upOffset, leftOption);
                XYZ[] adaptiveRoute = BuildAdaptiveFourPointRoute(paHost, pbHost, upOffset, leftOption);

                // Side shift and datum alignment are applied to both candidates before choosing,
                // so the fallback starts from the same adjusted geometry.
                baseRoute = ApplySideOffset(baseRoute, paHost, pbHost, routeSideShiftFeet, routeSideSign);
                adaptiveRoute = ApplySideOffset(adaptiveRoute, paHost, pbHost, routeSideShiftFeet, routeSideSign);
                baseRoute = AlignParallelRouteToSharedDatum(baseRoute, paHost, pbHost);
                adaptiveRoute = AlignParallelRouteToSharedDatum(adaptiveRoute, paHost, pbHost);

                double minClearanceFeet = GetMinimumFivePointClearanceFeet();
                // When the rectangle route leaves less than the minimum clearance, adaptive is
                // used from the start and the rectangle is never tried.
                bool useAdaptive = IsFivePointRouteTooTight(paHost, pbHost, baseRoute, minClearanceFeet, upOffset);

                List<double> offsets = NormalizePairOffsetsForOutsideBend(
                    GetParallelOffsets(parallelCount, spacingFeet, sideMode),
                    useAdaptive ? adaptiveRoute : baseRoute,
                    sideMode);

                bool anySuccess = false;

                foreach (double offset in offsets)
                {
                    var datum = BuildBundleDatum(
                        useAdaptive ? adaptiveRoute : baseRoute,
                        paHost,
                        pbHost);
                    if (datum == null)
                        continue;

                    bool ok;

                    if (useAdaptive)
                    {
                        XYZ[] adaptiveShifted = OffsetRouteAsPlanPolyline(adaptiveRoute, offset);
                        ok = TryCreateRouteWithRollback(
                            doc, view, conduitType, baseLevel, adaptiveShifted,
                            commentsForInstance, applyColor, color, fromValue, circuitsValue,
                            mapping, targetDevice, createdSegmentKeys, false);
                    }
                    else
                    {
                        XYZ[] baseShifted = OffsetRouteAsPlanPolyline(baseRoute, offset);
                        ok = TryCreateRouteWithRollback(
                            doc, view, conduitType, baseLevel, baseShifted,
                            commentsForInstance, applyColor, color, fromValue, circuitsValue,
                            mapping, targetDevice, createdSegmentKeys, false);

                        // Retried per member: if the rectangle route fails, the same offset is
                        // tried on the adaptive route, so members of one bundle can end up with
                        // different shapes. The failed attempt restored the ledger, so shared
                        // segments can be created again here.
                        if (!ok)
                        {
                            XYZ[] adaptiveShifted2 = OffsetRouteAsPlanPolyline(adaptiveRoute, offset);
                            ok = TryCreateRouteWithRollback(
                                doc, view, conduitType, baseLevel, adaptiveShifted2,
                                commentsForInstance, applyColor, color, fromValue, circuitsValue,
                                mapping, targetDevice, createdSegmentKeys, true);
                        }
                    }

                    if (ok)
                        anySuccess = true;
                }

                return anySuccess;
            }
            catch (Exception ex)
            {
                RunLogger.Issue("Parallel 5-point runs failed: " + ex.Message, ex);
                return false;
            }
        }

        private static ParameterMappingService CreateMapper(PanelToDeviceRoutingForm form)
        {
            // A null form selects CompanyShared mapping.
            var mode = (form != null && form.UseNativeParams)
                ? ParameterMapMode.NativeRevit
                : ParameterMapMode.CompanyShared;

            return new ParameterMappingService(mode);
        }

        private static bool TryCreateRouteWithRollback(
            Document doc,
            View view,
            ConduitType conduitType,
            Level baseLevel,
            XYZ[] route,
            string commentsForInstance,
            bool applyColor,
            Color color,
            string fromValue,
            string circuitsValue,
            ParameterMappingService mapping,
            Element targetDevice,
            HashSet<string> createdSegmentKeys,
            bool showErrorDialog)
        {
            if (doc == null)
                return false;

            // Copy the ledger before creating anything. CreateConduitRouteFromPoints adds a key as
            // soon as each conduit exists, so after a failure the set would hold keys for conduits
            // the rollback has just removed.
            HashSet<string> snapshot = createdSegmentKeys != null
                ? new HashSet<string>(createdSegmentKeys, StringComparer.Ordinal)
                : null;

            // SubTransaction can only start inside an open Transaction on doc, so callers must
            // already hold one. Only this route's elements are undone on failure; routes committed
            // earlier stay.
            using (var tx = new SubTransaction(doc))
            {
                tx.Start();

                bool ok = CreateConduitRouteFromPoints(
                    doc, view, conduitType, baseLevel, route,
                    commentsForInstance, applyColor, color,
                    fromValue, circuitsValue, mapping, targetDevice, createdSegmentKeys);

                // True here means at least one conduit was created, not that every elbow was, so a
                // partial route is committed as is.
                if (ok)
                {
                    tx.Commit();
                    return true;
                }

                tx.RollBack();

                // Roll back the shared-segment ledger as well. Without this, a failed route
                // would leave its segments recorded as 'already created', and the immediate
                // adaptive retry in the caller would skip those segments.
                if (createdSegmentKeys != null && snapshot != null)
                {
                    // Restore in place so the caller keeps the same set instance and its comparer.
                    createdSegmentKeys.Clear();
                    foreach (string key in snapshot)
                        createdSegmentKeys.Add(key);
                }

                return false;
            }
        }
        /// <summary>
        /// Plans only and creates no elements. Returns one entry per group in the same order, null
        /// where a group is empty or yields fewer than two points, so indices stay aligned with
        /// groupIndexLists. A given laneAssignment needs an entry for every group.
        /// </summary>
        private static List<XYZ[]> BuildPlannedGroupPolylines(
            PanelToDeviceRoutingForm form,
            XYZ panelPointHost,
            IList<DevPt> orderedDevices,
            List<List<int>> groupIndexLists,
            int totalGroups,
            XYZ persistentBundleShiftAxis,
            int[] laneAssignment = null)
        {
            List<XYZ[]> planned = new List<XYZ[]>(groupIndexLists.Count);

            double routeSideShiftFeet = form != null ? form.RouteSideShiftFeet : 0.0;
            double routeSideSign = GetRouteSideSign(form);
            bool useStraight90 = form != null && form.UseStraight90;
            bool leftOption = form != null && form.LeftOption;
            double upOffset = form != null ? form.OffsetFeet : 0.0;

            for (int gi = 0; gi < groupIndexLists.Count; gi++)
            {
                List<int> group = groupIndexLists[gi];
                if (group == null || group.Count == 0)
                {
                    planned.Add(null);
                    continue;
                }

                int lane = laneAssignment != null ? laneAssignment[gi] : gi;

                // Without parallel conduits, lanes use one conduit each at a default spacing of 8
                // inches (8/12 ft).
                double memberOffsetFeet = GetGroupLaneOffsetFeet(
                    lane,
                    totalGroups,
                    (form != null && form.UseParallelConduits) ? form.ParallelCount : 1,
                    (form != null && form.UseParallelConduits) ? form.ParallelSpacingFeet : 8.0 / 12.0);

                XYZ shiftVector = XYZ.Zero;
                if (Math.Abs(memberOffsetFeet) > 1e-9)
                {
                    // Without a persistent axis, each group derives its own from the panel to its
                    // first device.
                    XYZ axis = persistentBundleShiftAxis ??
                               GetPersistentBundleShiftAxis(panelPointHost, orderedDevices[group[0]].HostPt);
                    shiftVector = axis * memberOffsetFeet;
                }

                List<XYZ> pts = new List<XYZ>();
                XYZ branchStart = null;

                foreach (int idx in group)
                {
                    // Each later device branches from the previous device's unshifted host point,
                    // plus the group's lane vector, so the whole chain moves together.
                    XYZ localStart = (branchStart != null ? branchStart : panelPointHost) + shiftVector;
                    XYZ localEnd = orderedDevices[idx].HostPt + shiftVector;

                    XYZ[] segment = useStraight90
                        ? BuildStraight90Route(localStart, localEnd, upOffset)
                        : BuildBaseRectangleRoute(localStart, localEnd, upOffset, leftOption);

                    segment = ApplySideOffset(segment, localStart, localEnd, routeSideShiftFeet, routeSideSign);

                    // An unusable segment still advances the branch start, so the next device
                    // starts from this device rather than the last good one.
                    if (segment == null || segment.Length < 2)
                    {
                        branchStart = orderedDevices[idx].HostPt;
                        continue;
                    }

                    // After the first segment, point 0 is dropped as the join with the previous
                    // segment's end.
                    for (int k = (pts.Count > 0 ? 1 : 0); k < segment.Length; k++)
                        pts.Add(segment[k]);

                    branchStart = orderedDevices[idx].HostPt;
                }

                planned.Add(pts.Count >= 2 ? pts.ToArray() : null);
            }

            return planned;
        }
        private static bool CreateConduitRunSelectedMode(
            PanelToDeviceRoutingForm form,
            Document doc,
            View view,
            ConduitType conduitType,
            Level baseLevel,
            XYZ paHost,
            XYZ pbHost,
            string commentsForInstance,
            bool applyColor,
            Color color,
            string fromValue,
            string circuitsValue,
            ParameterMappingService mapping,
            Element targetDevice,
            HashSet<string> createdSegmentKeys)
        {
            double routeSideShiftFeet = form != null ? form.RouteSideShiftFeet : 0.0;
            double routeSideSign = GetRouteSideSign(form);
            bool useStraight90 = form != null && form.UseStraight90;
            bool leftOption = form != null && form.LeftOption;
            double upOffset = form != null ? form.OffsetFeet : 0.0;

            // A null host point counts as elevation 0 for the plane and riser values.
            double panelElevationFt = paHost != null ? paHost.Z : 0.0;
            double deviceElevationFt = pbHost != null ? pbHost.Z : 0.0;
            double horizontalPlaneZ = Core.RoutingLogicCore.ComputeHorizontalPlaneZ(panelElevationFt, upOffset);
            double deviceRiserHeight = Core.RoutingLogicCore.ComputeDeviceRiserHeight(horizontalPlaneZ, deviceElevationFt);

            // The riser cap is only logged and warned about. The route below is built whatever the
            // height.
            if (Math.Abs(deviceRiserHeight) > 1e-9)
            {
                double riseCap = (form != null) ? form.RiseFeet : 0.0;
                RunLogger.Info(
                    "Vertical transition (auto) — panel elev=" + panelElevationFt.ToString("0.###") +
                    " ft, device elev=" + deviceElevationFt.ToString("0.###") +
                    " ft, horizontal plane elev=" + horizontalPlaneZ.ToString("0.###") +
                    " ft (panel + " + upOffset.ToString("0.###") + " ft offset), device riser=" +
                    deviceRiserHeight.ToString("0.###") + " ft" +
                    (deviceRiserHeight > 0 ? " (rises to device)" : " (drops to device)") +
                    ", maximum vertical transition warning=" + riseCap.ToString("0.###") +
                    " ft, shape=" + (useStraight90 ? "Straight-90" : (leftOption ? "Left-L" : "Right-L")) + ".");

                if (form != null && Core.RoutingLogicCore.RiserExceedsCap(deviceRiserHeight, form.RiseFeet))
                {
                    RunLogger.Warn("Maximum vertical transition warning: device riser of " +
                        Math.Abs(deviceRiserHeight).ToString("0.###") +
                        " ft exceeds the maximum vertical transition of " +
                        form.RiseFeet.ToString("0.###") +
                        " ft (warning only — geometry still connects to the device).");
                }
            }

            // Conduits are created here with no SubTransaction of its own, so rolling back a
            // partial route is left to the caller.
            if (useStraight90)
            {
                XYZ[] baseRoute = BuildStraight90RouteAtPlane(paHost, pbHost, horizontalPlaneZ);
                XYZ[] route = ApplySideOffset(baseRoute, paHost, pbHost, routeSideShiftFeet, routeSideSign);

                return CreateConduitRouteFromPoints(
                    doc, view, conduitType, baseLevel, route,
                    commentsForInstance, applyColor, color,
                    fromValue, circuitsValue, mapping, targetDevice,
                    createdSegmentKeys);
            }
            else
            {
                XYZ[] baseRoute = BuildBaseRectangleRouteAtPlane(paHost, pbHost, horizontalPlaneZ, leftOption);
                XYZ[] route = ApplySideOffset(baseRoute, paHost, pbHost, routeSideShiftFeet, routeSideSign);

                return CreateConduitRouteFromPoints(
                    doc, view, conduitType, baseLevel, route,
                    commentsForInstance, applyColor, color,
                    fromValue, circuitsValue, mapping, targetDevice,
                    createdSegmentKeys);
            }
        }
        private static bool CreateConduitRouteFromPoints(
            Document doc,
            View view,
            ConduitType conduitType,
            Level baseLevel,
            XYZ[] pts,
            string commentsForInstance,
            bool applyColor,
            Color color,
            string fromValue,
            string circuitsValue,
            ParameterMappingService mapping,
            Element targetDevice,
            HashSet<string> createdSegmentKeys)
        {
            try
            {
                if (doc == null || conduitType == null || baseLevel == null || pts == null || pts.Length < 2)
                    return false;

                List<Tuple<Conduit, XYZ, XYZ>> segments = new List<Tuple<Conduit, XYZ, XYZ>>();

                for (int i = 0; i < pts.Length - 1; i++)
                {
                    XYZ a = pts[i];
                    XYZ b = pts[i + 1];

                    if (a == null || b == null || a.IsAlmostEqualTo(b))
                        continue;

                    // Keys ignore direction and use a 0.0001 ft grid, so a trunk segment shared by
                    // several runs is created once. Later runs skip it and place no conduit or
                    // elbow for it.
                    string segKey = BuildSegmentKey(a, b);
                    if (createdSegmentKeys != null && createdSegmentKeys.Contains(segKey))
                        continue;

                    Conduit c = Conduit.Create(doc, conduitType.Id, a, b, baseLevel.Id);
                    if (c == null)
                        continue;

                    ApplyTradeSizeToConduit(c);

                    // The key is recorded only after Conduit.Create returns a conduit, so a null
                    // result leaves the segment free for a later run.
                    if (createdSegmentKeys != null)
                        createdSegmentKeys.Add(segKey);

                    segments.Add(Tuple.Create(c, a, b));

                    SetStringParam(c, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, commentsForInstance);

                    SetStringParam(c, mapping, ParameterSemantic.ComponentFrom, fromValue);

                    // Circuit is written only when non-blank, whereas Comments and From are always
                    // written, even with a null or empty value.
                    if (!string.IsNullOrWhiteSpace(circuitsValue))
                    {
                        SetStringParam(c, mapping, ParameterSemantic.Circuit, circuitsValue);
                    }

                    SetConduitToParam(c, GetDeviceValue(targetDevice));

                    if (applyColor && view != null)
                    {
                        OverrideGraphicSettings o = new OverrideGraphicSettings();
                        o.SetProjectionLineColor(color);
                        o.SetCutLineColor(color);
                        view.SetElementOverrides(c.Id, o);
                    }
                }

                if (segments.Count == 0)
                    return false;

                // Connector match tolerance in feet, about 0.012 inch.
                double tol = 0.001;

                // Elbows join consecutive created conduits at the first one's end point. Where a
                // segment was skipped (zero length or already keyed), the neighbours may not meet
                // there, FindConnectorAt finds nothing, and no fitting is placed at that gap.
                for (int i = 0; i < segments.Count - 1; i++)
                {
                    Tuple<Conduit, XYZ, XYZ> s1 = segments[i];
                    Tuple<Conduit, XYZ, XYZ> s2 = segments[i + 1];

                    XYZ shared = s1.Item3;

                    Connector cn1 = FindConnectorAt(s1.Item1, shared, tol);
                    Connector cn2 = FindConnectorAt(s2.Item1, shared, tol);

                    if (cn1 != null && cn2 != null)
                    {
                        FamilyInstance fi = doc.Create.NewElbowFitting(cn1, cn2);
                        if (fi != null)
                        {
                            SetStringParam(fi, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, commentsForInstance);

                            SetStringParam(fi, mapping, ParameterSemantic.ComponentFrom, fromValue);

                            if (!string.IsNullOrWhiteSpace(circuitsValue))
                            {
                                SetStringParam(fi, mapping, ParameterSemantic.Circuit, circuitsValue);
                            }

                            if (applyColor && view != null)
                            {
                                OverrideGraphicSettings o = new OverrideGraphicSettings();
                                o.SetProjectionLineColor(color);
                                o.SetCutLineColor(color);
                                view.SetElementOverrides(fi.Id, o);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from NewElbowFitting, ends the whole route with
                // false. Conduits already created stay unless the caller rolls back.
                RunLogger.Issue("Conduit route creation failed: " + ex.Message, ex);
                return false;
            }
        }
        #region Utilities

        private static XYZ Mid(XYZ a, XYZ b)
        {
            return (a + b) * 0.5;
        }

        private static XYZ ToHost(XYZ p, Transform t)
        {
            if (t != null && !t.IsIdentity)
            {
                return t.OfPoint(p);
            }
            return p;
        }

        // Signed 2D cross product of (q-p) x (r-p); sign indicates turn direction.
        private static double PlanCross2(XYZ p, XYZ q, XYZ r)
        {
            // (0,0), (1,0), (1,1) gives +1, a left turn. The result is in square feet.
            return (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        }

        private static bool PlanCoincident(XYZ a, XYZ b, double tol)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return (dx * dx + dy * dy) <= tol * tol;
        }

        internal static bool PlanSegmentsCross(XYZ a1, XYZ a2, XYZ b1, XYZ b2, double tol = 1e-6)
        {
            if (a1 == null || a2 == null || b1 == null || b2 == null)
                return false;

            // Degenerate segments and shared endpoints don't count as a crossing.
            if (PlanCoincident(a1, a2, tol) || PlanCoincident(b1, b2, tol))
                return false;
            if (PlanCoincident(a1, b1, tol) || PlanCoincident(a1, b2, tol) ||
                PlanCoincident(a2, b1, tol) || PlanCoincident(a2, b2, tol))
                return false;

            // tol serves both as a distance above and here as a threshold on cross products in
            // square feet.
            double d1 = PlanCross2(b1, b2, a1);
            double d2 = PlanCross2(b1, b2, a2);
            double d3 = PlanCross2(a1, a2, b1);
            double d4 = PlanCross2(a1, a2, b2);

            // Both pairs must lie strictly on opposite sides by more than tol. Collinear overlaps
            // and T-touches, where an end lies on the other segment, are not crossings.
            bool properForward = (d1 > tol && d2 < -tol) || (d1 < -tol && d2 > tol);
            bool properReverse = (d3 > tol && d4 < -tol) || (d3 < -tol && d4 > tol);

            return properForward && properReverse;
        }

        // Returns every pair of routes whose plan segments properly intersect.
        internal static List<KeyValuePair<int, int>> FindPlanCrossings(IList<XYZ[]> routePolylines)
        {
            // Each pair (i, j) with i < j appears at most once and stops at its first crossing.
            // Indices are positions in routePolylines, null entries included. Z is ignored, so
            // routes at different elevations that overlap in plan are still reported.
            List<KeyValuePair<int, int>> crossings = new List<KeyValuePair<int, int>>();

            if (routePolylines == null || routePolylines.Count < 2)
                return crossings;

            for (int i = 0; i < routePolylines.Count - 1; i++)
            {
                XYZ[] rA = routePolylines[i];
                if (rA == null || rA.Length < 2) continue;

                for (int j = i + 1; j < routePolylines.Count; j++)
                {
                    XYZ[] rB = routePolylines[j];
                    if (rB == null || rB.Length < 2) continue;

                    bool found = false;
                    for (int a = 0; a < rA.Length - 1 && !found; a++)
                    {
                        for (int b = 0; b < rB.Length - 1 && !found; b++)
                        {
                            if (PlanSegmentsCross(rA[a], rA[a + 1], rB[b], rB[b + 1]))
                                found = true;
                        }
                    }

                    if (found)
                        crossings.Add(new KeyValuePair<int, int>(i, j));
                }
            }

            return crossings;
        }
        internal static string BuildRunKey(XYZ a, XYZ b, double tol = 1e-2)
        {
            string Q(XYZ p)
            {
                // Quantises to a 0.01 ft grid using Math.Round's default to-even midpoints, so
                // (1.234, 0, 0) becomes "123,0,0". Points closer than tol can still land in
                // different cells across a boundary.
                long x = (long)Math.Round(p.X / tol);
                long y = (long)Math.Round(p.Y / tol);
                long z = (long)Math.Round(p.Z / tol);
                return x + "," + y + "," + z;
            }

            string s1 = Q(a) + "|" + Q(b);
            string s2 = Q(b) + "|" + Q(a);
            // direction-agnostic
            return string.CompareOrdinal(s1, s2) <= 0 ? s1 : s2;
        }

        private static void ApplyDuplicateRunOffset(
            ref XYZ start,
            ref XYZ end,
            int duplicateIndex,
            double offsetFeet)
        {
            if (duplicateIndex <= 0 || offsetFeet <= 0)
                return;

            XYZ dir = end - start;
            XYZ horiz = new XYZ(dir.X, dir.Y, 0);

            if (horiz.GetLength() < 1e-9)
                return;

            horiz = horiz.Normalize();
            // Shifts both ends left of travel by duplicateIndex × offsetFeet with Z unchanged, so
            // index 2 at 0.25 ft moves the run 0.5 ft. Index 0 and runs with no plan length stay
            // in place.
            XYZ shift = new XYZ(-horiz.Y, horiz.X, 0);

            double amount = duplicateIndex * offsetFeet;
            start = start + (shift * amount);
            end = end + (shift * amount);
        }
        internal static string BuildSegmentKey(XYZ a, XYZ b)
        {
            string Q(XYZ p)
            {
                // Same scheme as BuildRunKey but on a 0.0001 ft grid: (1, 2, 0) becomes
                // "10000,20000,0".
                long x = (long)Math.Round(p.X / 0.0001);
                long y = (long)Math.Round(p.Y / 0.0001);
                long z = (long)Math.Round(p.Z / 0.0001);
                return x + "," + y + "," + z;
            }

            string s1 = Q(a);
            string s2 = Q(b);

            // Ordering the ends by ordinal string comparison makes A→B and B→A give the same key.
            // Only consistency matters, not numeric order.
            if (string.CompareOrdinal(s1, s2) <= 0)
                return s1 + "|" + s2;
            else
                return s2 + "|" + s1;
        }
        #endregion
    }
}
