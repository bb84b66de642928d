/*
 * Refreshes the routing dialog for the current panel selection and device-category settings. When
 * automatic detection is on and no category resolves, it clears the circuits, reports diagnostics
 * and a zero count, then returns early. Otherwise it rebuilds or revalidates the static device
 * cache and gathers the cached devices for each selected panel. It then lists their circuits,
 * filters them by the chosen circuit tokens, and reports skip counts and matches. Every step after
 * the cache stage reads only the cache fields that BuildDeviceCache fills, so the cache must be
 * current before matching begins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.CircuitRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;

namespace ConduitRouteIQ.Commands;

public partial class PanelToDeviceConduitCommand : IExternalCommand
{
    // Fills the dialog from the device cache: category detection, circuit list, diagnostics and match count.
    private static void RefreshForProfile(PanelToDeviceRoutingForm form, Document sourceDoc, ParameterMappingService mapping,
        bool rebuildCache, bool updateCircuitList, Stopwatch? refreshTimer)
    {
        // The selection is read once here and reused for category detection, device matching and
        // the hint condition, so all three see the same panel list.
        var panelNamesForRefresh = form.SelectedPanelNames;

        if (form.AutoDetectCircuitEnabled)
        {
            if (rebuildCache)
            {
                // With no panels selected, detection gives NotDetected without querying the
                // document. Detection only reruns when rebuildCache is set; otherwise the form
                // keeps its previous detection result.
                var detection = panelNamesForRefresh.Count == 0
                    ? new DeviceCategoryResult { Outcome = DeviceCategoryOutcome.NotDetected }
                    : ResolvePanelDeviceCategoryFromConnectedDevices(sourceDoc, mapping, panelNamesForRefresh);
                form.SetDeviceCategoryDetection(ToDeviceCategoryView(detection, autoEnabled: true));
            }

            // Without a resolved category: empty the circuit list and stop before the
            // device cache work.
            if (!form.CanCreateRoutes)
            {
                if (updateCircuitList) form.SetCircuits(Array.Empty<string>());
                // No single category is known here, so CategoriesScanned reports the length of the
                // full supported-category list.
                form.SetDiagnostics(new RoutingRefreshDiagnostics
                {
                    PanelsFound = _lastScopePanelCount,
                    CategoriesScanned = SupportedDeviceCategoriesByIndex.Length,
                    CacheStatus = "Skipped (no resolved category)",
                    RefreshDuration = refreshTimer?.Elapsed
                });
                form.SetMatchCount(0, "Automatic detection could not resolve a Device Category — uncheck automatic detection to choose one.");
                return;
            }
        }
        else
        {
            // In manual mode the form gets an empty detection result flagged as not automatic.
            form.SetDeviceCategoryDetection(ToDeviceCategoryView(new DeviceCategoryResult(), autoEnabled: false));
        }
        var analysisDeviceCategory = ResolveEffectiveCategory(form);
        bool deviceCacheMissed = false;
        // This records whether the cache was built during this call, so the diagnostics show the
        // build status instead of "Hit (valid)".
        bool newDeviceCache = rebuildCache;
        if (rebuildCache)
        {
            BuildDeviceCache(sourceDoc, analysisDeviceCategory, mapping, form.UseNativeParams, form.UseCompanySharedParams, "refresh", form.SetLiveStatus);
        }
        else if (!IsDeviceCacheValid(sourceDoc, analysisDeviceCategory, form.UseNativeParams, form.UseCompanySharedParams))
        {
            // The cache is checked against the document, the category and both parameter flags; a
            // mismatch forces a rebuild, which is then counted as a miss.
            BuildDeviceCache(sourceDoc, analysisDeviceCategory, mapping, form.UseNativeParams, form.UseCompanySharedParams, "validity stamp mismatch", form.SetLiveStatus);
            deviceCacheMissed = true;
            newDeviceCache = true;
        }

        form.SetLiveStatus("Matching devices…");

        // Everything below works only from the cache.
        var panelNames = panelNamesForRefresh;
        var allMatching = new List<FamilyInstance>();
        foreach (var panelName in panelNames)
        {
            // A panel with a null or empty cache entry adds no devices.
            var forPanel = GetCachedDevices(panelName);
            if (forPanel != null && forPanel.Count > 0)
                allMatching.AddRange(forPanel);
        }

        if (!rebuildCache)
        {
            // Hits and misses are counted for the whole refresh, not per panel: with a stale
            // cache, 3 panels log 0 hits and 3 misses. The log is skipped when the rebuild was
            // forced.
            int hits = deviceCacheMissed ? 0 : panelNames.Count;
            int misses = deviceCacheMissed ? panelNames.Count : 0;
            RunLogger.Info($"Device cache: {hits} panel hit(s), {misses} panel miss(es).");
        }

        // This count is taken before circuit filtering, so the skip reasons can tell panel
        // mismatches apart from circuit-filter removals.
        var matchCountBeforeCircuitFilter = allMatching.Count;

        if (updateCircuitList)
        {
            // Devices with no cached circuit or a blank circuit are dropped, and values differing
            // only in case collapse to the first spelling seen.
            var circuitValues = allMatching
                .Select(fi => _circuitByDeviceCache.TryGetValue(fi.Id, out var v) ? v : null)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            form.SetCircuits(circuitValues!);
        }

        form.SetLiveStatus("Applying filters…");

        var chosenCircuitTokens = form.SelectedCircuits;
        // When no circuits are chosen, every panel-matched device is kept.
        if (chosenCircuitTokens.Count > 0)
        {
            var fullBoatMode = form.FullBoat;
            allMatching = allMatching
                .Where(fi =>
                {
                    _circuitByDeviceCache.TryGetValue(fi.Id, out var circuitValue);
                    // A device stays if any chosen token matches its circuit under the current
                    // FullBoat mode; a missing circuit is matched as an empty string.
                    return chosenCircuitTokens.Any(tok =>
                        TokenMatchesForMode(tok, circuitValue ?? "", fullBoatMode));
                })
                .ToList();
        }

        // Example: 100 cached devices, 30 panel matches and 10 with no panel value give 60 devices
        // assigned elsewhere; Math.Max keeps the result at zero or above.
        var skippedAssignedElsewhere = Math.Max(0, _deviceCacheDeviceCount - matchCountBeforeCircuitFilter - _deviceCacheNoPanelValue);
        var skippedByCircuitFilter = chosenCircuitTokens.Count > 0
            ? Math.Max(0, matchCountBeforeCircuitFilter - allMatching.Count)
            : 0;
        // When no clamp fires, the total equals the sum of the three reasons: 10 + 60 + (30 −
        // final) = 100 − final.
        var skippedTotal = Math.Max(0, _deviceCacheDeviceCount - allMatching.Count);
        var skippedReasonCounts = new List<KeyValuePair<string, int>>();
        // Only reasons with a nonzero count are added.
        if (_deviceCacheNoPanelValue > 0) skippedReasonCounts.Add(new KeyValuePair<string, int>("No panel/supply value", _deviceCacheNoPanelValue));
        if (skippedAssignedElsewhere > 0) skippedReasonCounts.Add(new KeyValuePair<string, int>("Assigned to non-selected panels", skippedAssignedElsewhere));
        if (skippedByCircuitFilter > 0) skippedReasonCounts.Add(new KeyValuePair<string, int>("Filtered by circuit selection", skippedByCircuitFilter));

        // CategoriesScanned is 1 because the cache covers only the single effective category.
        form.SetDiagnostics(new RoutingRefreshDiagnostics
        {
            ParameterName = _deviceCacheParamNames,
            PanelsFound = _lastScopePanelCount,
            CategoriesScanned = 1,
            VisibleDevicesScanned = _deviceCacheDeviceCount,
            CategoriesWithParameter = _deviceCacheDevicesWithParam > 0 ? 1 : 0,
            DevicesWithParameter = _deviceCacheDevicesWithParam,
            MatchingDevices = allMatching.Count,
            CacheStatus = newDeviceCache ? _deviceCacheStatus : "Hit (valid)",
            CacheBuildTime = _deviceCacheBuildTime,
            RefreshDuration = refreshTimer?.Elapsed,
            NativeParameterDeviceCount = _deviceCacheNativeParamCount,
            SharedParameterDeviceCount = _deviceCacheSharedParamCount,
            SkippedDevices = skippedTotal,
            CategoryMatchCounts = new List<KeyValuePair<string, int>> { new(CategoryDisplayName(analysisDeviceCategory), allMatching.Count) },
            SkippedReasonCounts = skippedReasonCounts
        });
        // The hint appears only when panels are selected but none of their devices matched before
        // circuit filtering; if the circuit filter alone empties the list, no hint is shown.
        form.SetMatchCount(allMatching.Count, panelNames.Count > 0 && matchCountBeforeCircuitFilter == 0 ? NoMatchingDevicesHint : null);
    }

    private enum PanelRunOutcome
    {
        Succeeded,
        Skipped,
        Failed,
        Canceled
    }

    internal enum ParallelSideMode
    {
        Centered,
        AllRight,
        AllLeft
    }

    private enum RouteOrientationMode
    {
        Straight90,
        RightOption,
        LeftOption
    }
}
