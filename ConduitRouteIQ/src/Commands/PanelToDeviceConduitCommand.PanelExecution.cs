using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ConduitRouteIQ.Commands
{
    public partial class PanelToDeviceConduitCommand : IExternalCommand
    {
        // Returns the list of sizes per conduit type (Conduit Size list from the Conduit Type) + map of values
        private static Dictionary<string, List<string>> BuildConduitTradeSizeCatalog(
            Document doc,
            IList<ConduitType> conduitTypes,
            IList<string> fallbackSizes,
            out Dictionary<string, Dictionary<string, double>> sizeValuesByTypeName)
        {
            // Both maps use case-insensitive keys, so type names that differ only in case collapse
            // into one entry.
            var result = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
            sizeValuesByTypeName = new Dictionary<string, Dictionary<string, double>>(StringComparer.CurrentCultureIgnoreCase);
            // With no conduit types, both outputs are returned empty.
            if (conduitTypes == null) return result;

            var distinctSizeListsBySettingName =
                new Dictionary<string, List<ConduitSize>>(StringComparer.CurrentCultureIgnoreCase);

            try
            {
                var settings = ConduitSizeSettings.GetConduitSizeSettings(doc);
                if (settings != null)
                {
                    foreach (var kvp in settings)
                    {
                        var name = kvp.Key;
                        var sizes = kvp.Value;
                        if (string.IsNullOrWhiteSpace(name) || sizes == null) continue;

                        var filtered = new List<ConduitSize>();
                        foreach (var s in sizes)
                        {
                            if (s == null) continue;
                            // Only sizes flagged for size lists with a positive diameter become
                            // picker entries.
                            if (!s.UsedInSizeLists) continue;
                            if (s.NominalDiameter <= 0) continue;
                            filtered.Add(s);
                        }

                        // A list with no usable sizes is not stored, so types bound to it get
                        // fallbackSizes.
                        if (filtered.Count == 0) continue;

                        // Sizes are sorted by ascending diameter, so the picker lists the smallest
                        // size first.
                        filtered.Sort((a, b) => a.NominalDiameter.CompareTo(b.NominalDiameter));
                        distinctSizeListsBySettingName[name] = filtered;
                    }
                }
            }
            catch
            {
                // ConduitSizeSettings is not always available; fall back below if we can't read it.
                distinctSizeListsBySettingName.Clear();
            }

            // Units are read once for all types. If they can't be read, every label uses the inch
            // fallback below.
            Autodesk.Revit.DB.Units? units = null;
            try
            {
                units = doc?.GetUnits();
            }
            catch
            {
                units = null;
            }

            foreach (var ct in conduitTypes)
            {
                var typeName = ct?.Name;
                if (string.IsNullOrWhiteSpace(typeName)) continue;
                // Names compare case-insensitively, so the first conduit type with a given name
                // wins and later ones are skipped.
                if (result.ContainsKey(typeName)) continue;

                List<ConduitSize>? boundSizeList = null;
                try
                {
                    // Bind to the Conduit Size list name from the Conduit Type parameter.
                    // If the type parameter is missing/empty, fall back to the main ConduitSizeSettings list.
                    var p = ct.get_Parameter(BuiltInParameter.CONDUIT_SIZE);

                    string? sizeListName = null;
                    // The name is tried as a string first and then as a formatted value, so either
                    // storage form of the parameter yields a list name.
                    try { sizeListName = p?.AsString(); } catch { sizeListName = null; }
                    if (string.IsNullOrWhiteSpace(sizeListName))
                    {
                        try { sizeListName = p?.AsValueString(); } catch { sizeListName = null; }
                    }

                    if (!string.IsNullOrWhiteSpace(sizeListName))
                    {
                        // A name that matches no filtered list leaves boundSizeList null, and the
                        // type falls back.
                        distinctSizeListsBySettingName.TryGetValue(sizeListName!, out boundSizeList);
                    }
                }
                catch
                {
                    boundSizeList = null;
                }

                if (boundSizeList == null || boundSizeList.Count == 0)
                {
                    // Each type gets its own copy of fallbackSizes, so changing one type's list
                    // cannot alter another's.
                    result[typeName] = new List<string>(fallbackSizes);
                    continue;
                }

                // Prefer formatted strings, but dedupe by label so the same formatted
                // size doesn't produce multiple picker entries.

                var labels = new List<string>(boundSizeList.Count);
                var valuesByLabel = new Dictionary<string, double>(StringComparer.CurrentCultureIgnoreCase);

                foreach (var s in boundSizeList)
                {
                    string? label = null;

                    if (units != null)
                    {
                        try
                        {
                            label = Autodesk.Revit.DB.UnitFormatUtils.Format(units, SpecTypeId.ConduitSize, s.NominalDiameter, false);
                        }
                        catch
                        {
                            label = null;
                        }
                    }

                    // For example, 0.0625 ft × 12 = 0.75, which gives the label 0.75".
                    if (string.IsNullOrWhiteSpace(label))
                    {
                        // Fallback: convert feet -> inches quickly for display.
                        label = (s.NominalDiameter * 12.0).ToString("0.###") + "\"";
                    }

                    label = label.Trim();
                    // The list is sorted by ascending diameter, so when two sizes format to the
                    // same label, the smaller diameter is the one kept in the value map.
                    if (valuesByLabel.ContainsKey(label)) continue;

                    labels.Add(label);
                    valuesByLabel[label] = s.NominalDiameter;
                }

                if (labels.Count == 0)
                {
                    result[typeName] = new List<string>(fallbackSizes);
                }
                else
                {
                    result[typeName] = labels;
                    // A value map is stored only for types bound to a real size list. Types that
                    // got fallbackSizes have no entry here, so callers must allow for a missing
                    // key.
                    sizeValuesByTypeName[typeName] = valuesByLabel;
                }
            }

            return result;
        }

        internal static double ParseTradeSizeToFeet(string? text)
            => ConduitRouteIQ.Core.RoutingLogicCore.ParseTradeSizeToFeet(text);

        private static void ApplyTradeSizeToConduit(Conduit conduit)
        {
            if (conduit == null) return;
            // A non-positive active size means none was chosen, and the conduit keeps the diameter
            // it was created with.
            if (_activeTradeSizeFeet <= 0) return;

            var p = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            // A missing or read-only diameter parameter is skipped without error.
            if (p != null && !p.IsReadOnly)
                p.Set(_activeTradeSizeFeet);
        }

        // =========================
        // PER-PANEL RUNNER
        // =========================
        private static PanelRunOutcome RunPanelExecution(
            PanelWorkItem job,
            PanelToDeviceRoutingForm form,
            Document doc,
            Autodesk.Revit.DB.View? view,
            ConduitType conduitType,
            ParameterMappingService mapping,
            List<string> chosenCircuits,
            ProgressForm progress,
            int selectedPanelIndex,
            int totalSelectedPanels,
            ref int placedCompleted,
            int totalSegmentsPlanned,
            Dictionary<string, int> duplicateRunTracker,
            HashSet<string> createdSegmentKeys)
        {
            // With nothing ordered or no base level there is nothing to place, so the panel is
            // skipped rather than failed.
            if (job == null || job.Ordered == null || job.Ordered.Count == 0 || job.BaseLevel == null)
                return PanelRunOutcome.Skipped;

            // Strict Full Boat mode can fall back to the legacy strict-phase pairing path.
            // Build group lists only when at least one selected circuit token can bind to a physical
            // circuit group: a two-pole compo run like "1,3", a three-pole/three-phase run like
            // "1,3,5", or an explicit slash boat like "1/7" / "35/37/39".
            bool strictFullBoat = form.FullBoat;
            // Boat groups are used only when strict mode is on and at least one selected token
            // describes a grouped circuit. Otherwise strict mode uses the phase-alternation path
            // below.
            bool useBoatGroups = strictFullBoat && HasGroupedSelections(chosenCircuits);

            // NON-GROUPED (Strict Full Boat OFF): single-branch daisy chain with existing duplicate offset behavior.
            if (!strictFullBoat)
            {
                var first = job.Ordered[0];
                var colFirst = ColorForDevice(first.Fi, form.Use277Palette, mapping);
                // The label comes from the chosen circuit tokens first, then from the device's
                // circuit parameter.
                string? cktFirst = ComputeCircuitLabelFor(first.Fi, chosenCircuits, false, mapping)
                                   ?? SafeGetCircuitParam(first.Fi, mapping);
                string commentFirst = BuildComment(job.PanelName, cktFirst);

                int nextAbsFirst = placedCompleted + 1;
                // If PreRun returns false, the run is treated as canceled before any geometry is
                // created for it.
                if (!progress.PreRun(nextAbsFirst, placedCompleted, totalSegmentsPlanned,
                    $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Creating run {nextAbsFirst}/{totalSegmentsPlanned}…"))
                    return PanelRunOutcome.Canceled;

                var startPtFirst = job.PanelPointHost;
                var endPtFirst = first.HostPt;

                // Duplicate offsets apply only when parallel conduits are off.
                if (!form.UseParallelConduits && form.AutoOffsetDuplicateRuns)
                {
                    var runKeyFirst = BuildRunKey(startPtFirst, endPtFirst, 0.01);
                    int priorCountFirst = 0;
                    duplicateRunTracker.TryGetValue(runKeyFirst, out priorCountFirst);
                    // The count is stored before the offset is applied, so the first run with a
                    // key sees 0, the second sees 1, and so on. The tracker is passed in from
                    // outside, so counts carry across panels.
                    duplicateRunTracker[runKeyFirst] = priorCountFirst + 1;
                    ApplyDuplicateRunOffset(ref startPtFirst, ref endPtFirst, priorCountFirst, form.DuplicateOffsetFeet);
                }

                if (!ExecuteRunForCurrentMode(
                    form, doc, view, conduitType,
                    job.BaseLevel, // <-- PANEL LEVEL USED
                    startPtFirst, endPtFirst,
                    commentFirst, form.ColorByCircuit, colFirst,
                    job.PanelName, cktFirst, mapping, first.Fi,
                    job.PersistentBundleShiftAxis, createdSegmentKeys))
                    return PanelRunOutcome.Failed;

                // The counter advances by the number of runs the current mode creates, not by one.
                // It is passed by ref, so the caller's total stays in step across panels.
                placedCompleted += GetCreatedRunCount(form);
                progress.PostRun(nextAbsFirst, placedCompleted, totalSegmentsPlanned,
                    $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Done {placedCompleted}/{totalSegmentsPlanned}");

                // This is a daisy chain: each later device is fed from the one before it, so n
                // devices produce n runs.
                for (int i = 0; i < job.Ordered.Count - 1; i++)
                {
                    // Cancellation is checked between runs. Runs already created remain in the
                    // document.
                    if (progress.IsCanceled) return PanelRunOutcome.Canceled;

                    int nextAbs = placedCompleted + 1;
                    var from = job.Ordered[i];
                    var to = job.Ordered[i + 1];

                    var color = ColorForDevice(to.Fi, form.Use277Palette, mapping);
                    string? ckt = ComputeCircuitLabelFor(to.Fi, chosenCircuits, false, mapping)
                                  ?? SafeGetCircuitParam(to.Fi, mapping);
                    string comment = BuildComment(job.PanelName, ckt);

                    if (!progress.PreRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                        $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Creating run {nextAbs}/{totalSegmentsPlanned}…"))
                        return PanelRunOutcome.Canceled;

                    var startPt = from.HostPt;
                    var endPt = to.HostPt;

                    if (!form.UseParallelConduits && form.AutoOffsetDuplicateRuns)
                    {
                        var runKey = BuildRunKey(startPt, endPt, 0.01);
                        int priorCount = 0;
                        duplicateRunTracker.TryGetValue(runKey, out priorCount);
                        duplicateRunTracker[runKey] = priorCount + 1;
                        ApplyDuplicateRunOffset(ref startPt, ref endPt, priorCount, form.DuplicateOffsetFeet);
                    }

                    if (!ExecuteRunForCurrentMode(
                        form, doc, view, conduitType,
                        job.BaseLevel, // <-- PANEL LEVEL USED
                        startPt, endPt,
                        comment, form.ColorByCircuit, color,
                        job.PanelName, ckt, mapping, to.Fi,
                        job.PersistentBundleShiftAxis, createdSegmentKeys))
                        return PanelRunOutcome.Failed;

                    placedCompleted += GetCreatedRunCount(form);
                    progress.PostRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                        $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Done {placedCompleted}/{totalSegmentsPlanned}");
                }
            }
            else if (useBoatGroups)
            {
                // ---------------------------------------------------------------
                // SNAKE / BOAT GROUP PATH (Strict Full Boat ON, boat-group tokens present)
                // ---------------------------------------------------------------
                var boatGroups = ParseBoatGroups(chosenCircuits);

                // Groups with no valid numbers are kept, not removed, so group indices stay
                // aligned with groupIndexLists.
                foreach (var group in boatGroups)
                {
                    if (group.IgnoredTokens.Count > 0)
                        RunLogger.Warn($"Panel '{job.PanelName}': boat group '{group.Token}' ignored token(s): {string.Join(", ", group.IgnoredTokens)}");

                    if (group.Numbers.Count == 0)
                        RunLogger.Warn($"Panel '{job.PanelName}': boat group '{group.Token}' has no valid circuit numbers and will match nothing.");
                }

                for (int a = 0; a < boatGroups.Count; a++)
                    for (int b = a + 1; b < boatGroups.Count; b++)
                        if (boatGroups[a].Numbers.Overlaps(boatGroups[b].Numbers))
                            RunLogger.Warn($"Panel '{job.PanelName}': boat groups '{boatGroups[a].Token}' and '{boatGroups[b].Token}' overlap — first group wins.");

                // This holds one entry per device in job.Ordered order, with an empty string when
                // the circuit parameter can't be read, so partition indices map straight back into
                // job.Ordered.
                var eligibleCircuitNumbers = new List<string>(job.Ordered.Count);
                foreach (var dev in job.Ordered)
                    eligibleCircuitNumbers.Add(SafeGetCircuitParam(dev.Fi, mapping) ?? string.Empty);

                PartitionByBoatGroups(eligibleCircuitNumbers, boatGroups, out var groupIndexLists, out var ungroupedIndices);

                var groupSizes = new List<string>();
                foreach (var g in groupIndexLists) groupSizes.Add(g.Count.ToString());
                RunLogger.Info($"Panel '{job.PanelName}': boat groups={boatGroups.Count} (sizes: {string.Join(",", groupSizes)}), ungrouped={ungroupedIndices.Count}");

                // PLAN-VIEW CROSSING CHECK + DEFAULT LANE REASSIGNMENT.
                // Computes the polylines that will be drawn (base route + optional
                // per-group lane offset) and flags segments that would visibly cross.
                // Read-only: no Revit document changes.
                int[]? laneMapping = null;
                // Any exception here leaves laneMapping null, and each group then takes its group
                // index as its lane. Routing still goes ahead.
                try
                {
                    // Passing null for the lane mapping plans each group in its default lane.
                    var plannedCheck = BuildPlannedGroupPolylines(
                        form, job.PanelPointHost, job.Ordered, groupIndexLists,
                        boatGroups.Count, job.PersistentBundleShiftAxis, null);

                    var crossings = FindPlanCrossings(plannedCheck);

                    RunLogger.Info(
                        $"Panel '{job.PanelName}': crossing check (plan-view, base-route approximation" +
                        $"{(form.UseParallelConduits ? "; parallel offsets not modeled" : "")}): " +
                        $"{crossings.Count} crossing pair(s).");

                    int occupiedCount = 0;
                    foreach (var list in groupIndexLists)
                        if (list.Count > 0) occupiedCount++;

                    var activeCrossings = crossings;
                    // Lanes are only reassigned when crossings exist and at least two groups hold
                    // devices. A single occupied group has nothing to reorder against.
                    if (crossings.Count > 0 && occupiedCount >= 2)
                    {
                        var axisForLanes = job.PersistentBundleShiftAxis;
                        // Without a persistent axis, the direction from the panel to the first
                        // device of the first non-empty group is used.
                        if (axisForLanes == null)
                        {
                            for (int gi = 0; gi < groupIndexLists.Count && axisForLanes == null; gi++)
                            {
                                if (groupIndexLists[gi].Count > 0)
                                    axisForLanes = GetPersistentBundleShiftAxis(
                                        job.PanelPointHost,
                                        job.Ordered[groupIndexLists[gi][0]].HostPt);
                            }
                        }

                        // This has one entry per boat group, with null for empty groups or a
                        // missing axis, so list positions stay aligned with group indices.
                        var signedProgression = new List<double?>(boatGroups.Count);
                        for (int gi = 0; gi < groupIndexLists.Count; gi++)
                        {
                            var indices = groupIndexLists[gi];
                            if (indices.Count == 0 || axisForLanes == null)
                            {
                                signedProgression.Add(null);
                                continue;
                            }

                            double sumX = 0.0, sumY = 0.0, sumZ = 0.0;
                            foreach (int idx in indices)
                            {
                                var p = job.Ordered[idx].HostPt;
                                sumX += p.X; sumY += p.Y; sumZ += p.Z;
                            }

                            int count = indices.Count;
                            var centerpoint = new XYZ(sumX / count, sumY / count, sumZ / count);
                            // This is the signed distance of the group's centroid along the axis.
                            // For example, a centroid 10 ft ahead of the panel gives 10, and one 4
                            // ft behind gives -4.
                            double progression = (centerpoint - job.PanelPointHost)
                                .DotProduct(axisForLanes);

                            signedProgression.Add(progression);
                        }

                        int[] naturalLanes = ConduitRouteIQ.Core.RoutingLogicCore.ComputeNestingLaneOrder(
                            signedProgression);

                        // Each candidate lane order rebuilds every planned polyline and recounts
                        // crossings from scratch.
                        int evalCrossings(int[] candidateLane)
                        {
                            var planned = BuildPlannedGroupPolylines(
                                form, job.PanelPointHost, job.Ordered, groupIndexLists,
                                boatGroups.Count, job.PersistentBundleShiftAxis,
                                candidateLane);
                            return FindPlanCrossings(planned).Count;
                        }

                        int[] refinedLanes = ConduitRouteIQ.Core.RoutingLogicCore.RefineLaneAssignment(
                            naturalLanes, crossings.Count, evalCrossings);

                        bool lanesChanged = false;
                        // The default lane for group gi is gi, so any difference from the identity
                        // order means the refinement changed something.
                        for (int li = 0; li < refinedLanes.Length; li++)
                            if (refinedLanes[li] != li) { lanesChanged = true; break; }

                        if (lanesChanged)
                        {
                            laneMapping = refinedLanes;
                            // The crossing count after reassignment is only recomputed for the log
                            // message.
                            int crossingsAfter = evalCrossings(refinedLanes);

                            var laneList = new List<string>();
                            for (int gi = 0; gi < boatGroups.Count; gi++)
                            {
                                if (groupIndexLists[gi].Count == 0) continue;
                                laneList.Add($"'{boatGroups[gi].Token}'→lane {refinedLanes[gi]}");
                            }

                            RunLogger.Info(
                                $"Panel '{job.PanelName}': lane reassignment applied. Crossings: before={crossings.Count}, after={crossingsAfter}; lane order: {string.Join(", ", laneList)}.");

                            // Crossings are recomputed under the refined lanes so the warnings
                            // below describe the routes that will actually be drawn.
                            activeCrossings = FindPlanCrossings(BuildPlannedGroupPolylines(
                                form, job.PanelPointHost, job.Ordered, groupIndexLists,
                                boatGroups.Count, job.PersistentBundleShiftAxis, refinedLanes));
                        }
                        else
                        {
                            RunLogger.Info(
                                $"Panel '{job.PanelName}': lane order unchanged (no lane permutation reduces crossings; before={crossings.Count}).");
                        }
                    }

                    foreach (var crossing in activeCrossings)
                    {
                        // crossing.Key and crossing.Value are boat-group indices.
                        RunLogger.Warn(
                            $"Panel '{job.PanelName}': planned routes cross — groups '{boatGroups[crossing.Key].Token}' × '{boatGroups[crossing.Value].Token}'.");
                    }
                }
                catch (Exception crossEx)
                {
                    laneMapping = null;
                    RunLogger.Warn($"Crossing check/lane reassignment skipped: {crossEx.Message}");
                }

                for (int gi = 0; gi < boatGroups.Count; gi++)
                {
                    var indices = groupIndexLists[gi];
                    if (indices.Count == 0) continue;

                    // The lane index comes from the refined mapping when present, otherwise from
                    // the group index. Spacing is the parallel spacing, or 8/12 ft (0.667 ft) when
                    // parallel conduits are off.
                    double laneOffsetFeet = GetGroupLaneOffsetFeet(
                        laneMapping != null ? laneMapping[gi] : gi,
                        boatGroups.Count,
                        form.UseParallelConduits ? form.ParallelCount : 1,
                        form.UseParallelConduits ? form.ParallelSpacingFeet : 8.0 / 12.0);

                    XYZ groupShiftVector = XYZ.Zero;
                    // When the offset is zero, no axis is computed and the group routes on the
                    // base path.
                    if (Math.Abs(laneOffsetFeet) > 1e-9)
                    {
                        // Persistent bundle axis; when unset, fall back to this
                        // panel's own run direction.
                        var axis = job.PersistentBundleShiftAxis
                            ?? GetPersistentBundleShiftAxis(job.PanelPointHost, job.Ordered[indices[0]].HostPt);
                        // The same shift is added to both ends of every run in the group,
                        // including the leg that leaves the panel.
                        groupShiftVector = axis * laneOffsetFeet;
                    }

                    DevPt? lastInGroup = null;
                    foreach (int devIdx in indices)
                    {
                        if (progress.IsCanceled) return PanelRunOutcome.Canceled;

                        var dev = job.Ordered[devIdx];
                        int? devCkt = CircuitNum(dev.Fi, mapping);
                        string? ckt = ComputeCircuitLabelFor(dev.Fi, chosenCircuits, true, mapping)
                                      ?? SafeGetCircuitParam(dev.Fi, mapping);
                        string comment = BuildComment(job.PanelName, ckt);
                        // A device with no circuit number is colored as circuit 0.
                        var color = ColorForCircuit(devCkt.GetValueOrDefault(), form.Use277Palette);

                        int nextAbs = placedCompleted + 1;
                        if (!progress.PreRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                            $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Creating run {nextAbs}/{totalSegmentsPlanned}…"))
                            return PanelRunOutcome.Canceled;

                        XYZ startPt, endPt;
                        // The first device in a group is fed from the panel and each later one
                        // from the previous device, so the group snakes in partition order.
                        if (lastInGroup == null)
                        {
                            startPt = job.PanelPointHost + groupShiftVector;
                            endPt = dev.HostPt + groupShiftVector;
                        }
                        else
                        {
                            startPt = lastInGroup.Value.HostPt + groupShiftVector;
                            endPt = dev.HostPt + groupShiftVector;
                        }

                        // The duplicate-run key is built from the lane-shifted points, so runs in
                        // different lanes don't count as duplicates of each other.
                        if (!form.UseParallelConduits && form.AutoOffsetDuplicateRuns)
                        {
                            var runKey = BuildRunKey(startPt, endPt, 0.01);
                            int priorCount = 0;
                            duplicateRunTracker.TryGetValue(runKey, out priorCount);
                            duplicateRunTracker[runKey] = priorCount + 1;
                            ApplyDuplicateRunOffset(ref startPt, ref endPt, priorCount, form.DuplicateOffsetFeet);
                        }

                        if (!ExecuteRunForCurrentMode(
                            form, doc, view, conduitType,
                            job.BaseLevel,
                            startPt, endPt,
                            comment, form.ColorByCircuit, color,
                            job.PanelName, ckt, mapping, dev.Fi,
                            job.PersistentBundleShiftAxis, createdSegmentKeys))
                            return PanelRunOutcome.Failed;

                        placedCompleted += GetCreatedRunCount(form);
                        progress.PostRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                            $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Done {placedCompleted}/{totalSegmentsPlanned}");

                        lastInGroup = dev;
                    }
                }

                // Devices matching no boat group each get a separate run from the panel with no
                // lane shift.
                if (ungroupedIndices.Count > 0)
                {
                    RunLogger.Info($"Panel '{job.PanelName}': {ungroupedIndices.Count} ungrouped device(s) routed as independent home runs.");

                    foreach (int devIdx in ungroupedIndices)
                    {
                        if (progress.IsCanceled) return PanelRunOutcome.Canceled;

                        var dev = job.Ordered[devIdx];
                        int? devCkt = CircuitNum(dev.Fi, mapping);
                        string? ckt = ComputeCircuitLabelFor(dev.Fi, chosenCircuits, true, mapping)
                                      ?? SafeGetCircuitParam(dev.Fi, mapping);
                        string comment = BuildComment(job.PanelName, ckt);
                        var color = ColorForCircuit(devCkt.GetValueOrDefault(), form.Use277Palette);

                        int nextAbs = placedCompleted + 1;
                        if (!progress.PreRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                            $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Creating run {nextAbs}/{totalSegmentsPlanned}…"))
                            return PanelRunOutcome.Canceled;

                        var startPt = job.PanelPointHost;
                        var endPt = dev.HostPt;

                        if (!form.UseParallelConduits && form.AutoOffsetDuplicateRuns)
                        {
                            var runKey = BuildRunKey(startPt, endPt, 0.01);
                            int priorCount = 0;
                            duplicateRunTracker.TryGetValue(runKey, out priorCount);
                            duplicateRunTracker[runKey] = priorCount + 1;
                            ApplyDuplicateRunOffset(ref startPt, ref endPt, priorCount, form.DuplicateOffsetFeet);
                        }

                        if (!ExecuteRunForCurrentMode(
                            form, doc, view, conduitType,
                            job.BaseLevel,
                            startPt, endPt,
                            comment, form.ColorByCircuit, color,
                            job.PanelName, ckt, mapping, dev.Fi,
                            job.PersistentBundleShiftAxis, createdSegmentKeys))
                            return PanelRunOutcome.Failed;

                        placedCompleted += GetCreatedRunCount(form);
                        progress.PostRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                            $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Done {placedCompleted}/{totalSegmentsPlanned}");
                    }
                }
            }
            else
            {
                // STRICT FULL BOAT (legacy 1+2+3 phase alternation)
                var usedPhasesInCurrentRun = new HashSet<int>();
                bool startNewBoatRun = true;
                DevPt? lastDeviceInRun = null;

                for (int i = 0; i < job.Ordered.Count; i++)
                {
                    if (progress.IsCanceled) return PanelRunOutcome.Canceled;

                    var dev = job.Ordered[i];
                    int? devCkt = CircuitNum(dev.Fi, mapping);
                    int devPhase = devCkt.HasValue ? PhaseForCircuit(devCkt.Value) : -1;

                    // A new boat run starts when flagged, when the circuit number is missing
                    // (phase -1), when the phase already appears in this run, or when three phases
                    // are already used. For example, phases 0, 1, 0 give two runs, and the second
                    // 0 is fed from the panel again.
                    if (startNewBoatRun || devPhase < 0 || usedPhasesInCurrentRun.Contains(devPhase) || usedPhasesInCurrentRun.Count == 3)
                    {
                        usedPhasesInCurrentRun.Clear();
                        startNewBoatRun = false;
                        lastDeviceInRun = null;
                    }

                    // A device with no phase starts a fresh run but adds nothing to the set, so
                    // the next device chains from it instead of returning to the panel.
                    if (devPhase >= 0) usedPhasesInCurrentRun.Add(devPhase);

                    string? ckt = ComputeCircuitLabelFor(dev.Fi, chosenCircuits, true, mapping)
                                  ?? SafeGetCircuitParam(dev.Fi, mapping);
                    string comment = BuildComment(job.PanelName, ckt);
                    var color = ColorForCircuit(devCkt.GetValueOrDefault(), form.Use277Palette);

                    int nextAbs = placedCompleted + 1;
                    if (!progress.PreRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                        $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Creating run {nextAbs}/{totalSegmentsPlanned}…"))
                        return PanelRunOutcome.Canceled;

                    XYZ startPt, endPt;
                    if (lastDeviceInRun == null)
                    {
                        startPt = job.PanelPointHost;
                        endPt = dev.HostPt;
                    }
                    else
                    {
                        startPt = lastDeviceInRun.Value.HostPt;
                        endPt = dev.HostPt;
                    }

                    if (!form.UseParallelConduits && form.AutoOffsetDuplicateRuns)
                    {
                        var runKey = BuildRunKey(startPt, endPt, 0.01);
                        int priorCount = 0;
                        duplicateRunTracker.TryGetValue(runKey, out priorCount);
                        duplicateRunTracker[runKey] = priorCount + 1;
                        ApplyDuplicateRunOffset(ref startPt, ref endPt, priorCount, form.DuplicateOffsetFeet);
                    }

                    if (!ExecuteRunForCurrentMode(
                        form, doc, view, conduitType,
                        job.BaseLevel, // <-- PANEL LEVEL USED
                        startPt, endPt,
                        comment, form.ColorByCircuit, color,
                        job.PanelName, ckt, mapping, dev.Fi,
                        null, createdSegmentKeys))
                        return PanelRunOutcome.Failed;

                    placedCompleted += GetCreatedRunCount(form);
                    progress.PostRun(nextAbs, placedCompleted, totalSegmentsPlanned,
                        $"Panel {selectedPanelIndex}/{totalSelectedPanels} — {job.PanelName} — Done {placedCompleted}/{totalSegmentsPlanned}");

                    lastDeviceInRun = dev;

                    // After the third distinct phase the run is full, so the next device is fed
                    // from the panel.
                    if (usedPhasesInCurrentRun.Count >= 3) startNewBoatRun = true;
                }
            }

            // Succeeded is returned only when every planned run on this panel was created.
            return PanelRunOutcome.Succeeded;
        }
    }
}
