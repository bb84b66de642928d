using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.CircuitRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;

namespace ConduitRouteIQ.Commands;

public partial class PanelToDeviceConduitCommand : IExternalCommand
{
    private sealed partial class ea
    {
        internal void RefreshForProfile(Document sourceDoc, bool rebuildCache, bool updateCircuitList, Stopwatch? refreshTimer)
        {
            var panelNamesForRefresh = ads.form.SelectedPanelNames;

            if (ads.form.AutoDetectCircuitEnabled)
            {
                if (rebuildCache)
                {
                    var detection = panelNamesForRefresh.Count == 0
                        ? new DeviceCategoryResult { Outcome = DeviceCategoryOutcome.NotDetected }
                        : ResolvePanelDeviceCategoryFromConnectedDevices(sourceDoc, mapping, panelNamesForRefresh);
                    ads.form.SetDeviceCategoryDetection(ToDeviceCategoryView(detection, autoDetectEnabled: true));
                }

                // Without a resolved category: empty the circuit list and stop before the
                // device cache work.
                if (!ads.form.CanCreateRoutes)
                {
                    if (updateCircuitList) ads.form.SetCircuits(Array.Empty<string>());
                    ads.form.SetDiagnostics(new RoutingRefreshDiagnostics
                    {
                        PanelsFound = ads.ado.lastScopePanelCount,
                        CategoriesScanned = SupportedDeviceCategoriesByIndex.Length,
                        CacheStatus = "Skipped (no resolved category)",
                        RefreshDuration = refreshTimer?.Elapsed
                    });
                    ads.form.SetMatchCount(0, "Automatic detection could not resolve a Device Category — uncheck automatic detection to choose one.");
                    return;
                }
            }
            else
            {
                ads.form.SetDeviceCategoryDetection(ToDeviceCategoryView(new DeviceCategoryResult(), autoDetectEnabled: false));
            }
            var analysisDeviceCategory = ResolveEffectiveCategory(ads.form);
            bool deviceCacheHit = false;
            bool newDeviceCache = rebuildCache;
            if (rebuildCache)
            {
                ads.ado.acu(sourceDoc, analysisDeviceCategory, mapping, ads.form.UseNativeParams, ads.form.UseCompanySharedParams, "refresh", ads.form.SetLiveStatus);
            }
            else if (!ads.ado.act(sourceDoc, analysisDeviceCategory, ads.form.UseNativeParams, ads.form.UseCompanySharedParams))
            {
                ads.ado.acu(sourceDoc, analysisDeviceCategory, mapping, ads.form.UseNativeParams, ads.form.UseCompanySharedParams, "validity stamp mismatch", ads.form.SetLiveStatus);
                deviceCacheHit = true;
                newDeviceCache = true;
            }

            ads.form.SetLiveStatus("Matching devices…");

            // Everything below works only from the cache.
            var panelNames = panelNamesForRefresh;
            var allMatching = new List<FamilyInstance>();
            foreach (var panelName in panelNames)
            {
                var forPanel = ads.ado.acv(panelName);
                if (forPanel != null && forPanel.Count > 0)
                    allMatching.AddRange(forPanel);
            }

            if (!rebuildCache)
            {
                int hits = deviceCacheHit ? 0 : panelNames.Count;
                int misses = deviceCacheHit ? panelNames.Count : 0;
                RunLogger.Info($"Device cache: {hits} panel hit(s), {misses} panel miss(es).");
            }

            var matchCountBeforeCircuitFilter = allMatching.Count;

            if (updateCircuitList)
            {
                var circuitValues = allMatching
                    .Select(fi => ads.ado.circuitByDeviceCache.TryGetValue(fi.Id, out var v) ? v : null)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                ads.form.SetCircuits(circuitValues!);
            }

            ads.form.SetLiveStatus("Applying filters…");

            var chosenCircuitTokens = ads.form.SelectedCircuits;
            if (chosenCircuitTokens.Count > 0)
            {
                var fullBoatMode = ads.form.FullBoat;
                allMatching = allMatching
                    .Where(fi =>
                    {
                        ads.ado.circuitByDeviceCache.TryGetValue(fi.Id, out var circuitValue);
                        return chosenCircuitTokens.Any(tok =>
                            TokenMatchesForMode(tok, circuitValue ?? "", fullBoatMode));
                    })
                    .ToList();
            }

            var skippedAssignedElsewhere = Math.Max(0, ads.ado.deviceCacheDeviceCount - matchCountBeforeCircuitFilter - ads.ado.deviceCacheNoPanelValue);
            var skippedByCircuitFilter = chosenCircuitTokens.Count > 0
                ? Math.Max(0, matchCountBeforeCircuitFilter - allMatching.Count)
                : 0;
            var skippedNoPanelValue = Math.Max(0, ads.ado.deviceCacheDeviceCount - allMatching.Count);
            var skippedReasonCounts = new List<KeyValuePair<string, int>>();
            if (ads.ado.deviceCacheNoPanelValue > 0) skippedReasonCounts.Add(new KeyValuePair<string, int>("No panel/supply value", ads.ado.deviceCacheNoPanelValue));
            if (skippedAssignedElsewhere > 0) skippedReasonCounts.Add(new KeyValuePair<string, int>("Assigned to non-selected panels", skippedAssignedElsewhere));
            if (skippedByCircuitFilter > 0) skippedReasonCounts.Add(new KeyValuePair<string, int>("Filtered by circuit selection", skippedByCircuitFilter));

            ads.form.SetDiagnostics(new RoutingRefreshDiagnostics
            {
                ParameterName = ads.ado.deviceCacheParamNames,
                PanelsFound = ads.ado.lastScopePanelCount,
                CategoriesScanned = 1,
                VisibleDevicesScanned = ads.ado.deviceCacheDeviceCount,
                CategoriesWithParameter = ads.ado.deviceCacheDevicesWithParam > 0 ? 1 : 0,
                DevicesWithParameter = ads.ado.deviceCacheDevicesWithParam,
                MatchingDevices = allMatching.Count,
                CacheStatus = newDeviceCache ? ads.ado.deviceCacheStatus : "Hit (valid)",
                CacheBuildTime = ads.ado.deviceCacheBuildTime,
                RefreshDuration = refreshTimer?.Elapsed,
                NativeParameterDeviceCount = ads.ado.deviceCacheNativeParamCount,
                SharedParameterDeviceCount = ads.ado.deviceCacheSharedParamCount,
                SkippedDevices = skippedNoPanelValue,
                CategoryMatchCounts = new List<KeyValuePair<string, int>> { new(CategoryDisplayName(analysisDeviceCategory), allMatching.Count) },
                SkippedReasonCounts = skippedReasonCounts
            });
            ads.form.SetMatchCount(allMatching.Count, panelNames.Count > 0 && matchCountBeforeCircuitFilter == 0 ? NoMatchingDevicesHint : null);
        }

        // Refresh: re-scan panels and rebuild the device cache now.
        internal void OnRefreshClicked(object sender, EventArgs e)
        {
            if (refreshing) return;
            refreshing = true;
            try
            {
                var refreshTimer = Stopwatch.StartNew();
                mapping = CreateMapper(ads.form);
                var sourceDocForRefresh = ads.adp();
                ads.form.SetLiveStatus("Scanning panels…");
                var panelElements = ads.ado.acx(sourceDocForRefresh, mapping, ads.form);
                ads.ado.lastScopePanelCount = panelElements.Count;
                var panelDictRefresh = BuildPanelNameMap(panelElements, mapping);
                ads.form.SetPanelNames(panelDictRefresh.Keys);
                RefreshForProfile(sourceDocForRefresh, rebuildCache: true, updateCircuitList: true, refreshTimer);
            }
            finally
            {
                refreshing = false;
            }
        }

        // "Update Counts": re-filter against the cache without rebuilding the circuit list.
        internal void OnUpdateCountsClicked(object sender, EventArgs e)
        {
            if (refreshing) return;
            RefreshForProfile(ads.adp(), rebuildCache: false, updateCircuitList: false, Stopwatch.StartNew());
        }

        internal bool IsSelectedConduitType(ConduitType t)
        {
            return string.Equals(t.Name, selectedConduitTypeName, StringComparison.CurrentCultureIgnoreCase);
        }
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
