/*
 * Runs a panel-to-device conduit batch from start to finish. It checks the license, loads the
 * saved routing settings once into the _last* fields, and resets the per-command caches. It then
 * gathers conduit types, trade sizes, loaded links and host panels to fill the routing form, and
 * wires the form's refresh events to the circuit-population helpers. After the dialog is accepted,
 * the choices are written back to the _last* fields and SettingsStore. It then resolves the
 * conduit type, trade size, zone list, source document and transform, and builds one PanelWorkItem
 * per usable panel. Conduit is placed panel by panel inside one TransactionGroup and Transaction,
 * with a SubTransaction per panel, and a summary dialog closes the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.Assignment;
using ConduitRouteIQ.Core.CircuitRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.Shared;
using ConduitRouteIQ.UI;

namespace ConduitRouteIQ.Commands
{
    public partial class PanelToDeviceConduitCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                // A false result from the license gate cancels before any document is read or any
                // log session begins.
                if (!ConduitRouteIQ.App.LicenseGate.Ensure("routing.execute", "Route Conduit")) return Result.Cancelled;

                UIDocument uidoc = data.Application.ActiveUIDocument;
                // With no open document, ActiveUIDocument is null, so the null-conditional leaves
                // hostDoc null and the check below fails the command with a message.
                Document hostDoc = uidoc?.Document;

                if (hostDoc == null)
                {
                    message = "No active document.";
                    return Result.Failed;
                }

                // The log session starts only after the document check, so every later Info, Warn
                // and Issue call in this run belongs to this session and its issue list.
                RunLogger.BeginSession("ConduitRouteIQ — Panel to Device Routing", "Doc: " + hostDoc.Title + " | Revit: " + data.Application.Application.VersionNumber);

                // Settings are read from the store only the first time this flag is false. Later
                // runs reuse the _last* values that the previous accepted dialog left behind,
                // instead of rereading the store.
                if (!_settingsLoaded)
                {
                    _settingsLoaded = true;
                    var s = ConduitRouteIQ.Services.SettingsStore.LoadOrDefaults();
                    _lastConduitTypeName = s.ConduitTypeName;
                    _lastTradeSizeText = s.TradeSizeText;
                    _lastUseStraight90 = s.UseStraight90;
                    _lastRightOption = s.RightOption;
                    _lastLeftOption = s.LeftOption;
                    _lastRouteSideLeft = s.RouteSideLeft;
                    _lastRouteSideRight = s.RouteSideRight;
                    _lastRouteSideShiftFeet = s.RouteSideShiftFeet;
                    _lastOffsetFeet = s.OffsetFeet;
                    _lastRiseFeet = s.RiseFeet;
                    _lastAutoOffsetDuplicateRuns = s.AutoOffsetDuplicateRuns;
                    _lastDuplicateOffsetFeet = s.DuplicateOffsetFeet;
                    _lastUseParallelConduits = s.UseParallelConduits;
                    _lastParallelCount = s.ParallelCount;
                    _lastParallelSpacingFeet = s.ParallelSpacingFeet;
                    _lastParallelSideModeIndex = s.ParallelSideModeIndex;
                    _lastColorByCircuit = s.ColorByCircuit;
                    _lastUse277Palette = s.Use277Palette;
                    _lastFullBoat = s.FullBoat;
                    _lastUseNativeParams = s.UseNativeParams;
                    _lastUseCompanySharedParams = s.UseCompanySharedParams;
                    _lastUseLinkedModel = s.UseLinkedModel;
                    _lastSelectedLinkName = s.SelectedLinkName;
                    _lastSortModeIndex = s.SortModeIndex;
                    _lastDeviceCategoryIndex = s.DeviceCategoryIndex;
                    _lastAutoDetectCircuit = s.AutoDetectCircuitAndCategory;
                    // A null rule-set list becomes an empty list, so the Save call after the
                    // dialog never writes null back.
                    _lastCircuitRuleSets = s.CircuitCategoryRuleSets ?? new List<ProjectRuleSet>();
                    _lastRouteMethodIndex = s.RouteMethodIndex;
                    _lastZoneSourceIndex = s.ZoneSourceIndex;
                }


                // Reset per-command caches (Transient ScriptRunners can reuse the same static assembly).
                _deviceCacheByPanelValue = new Dictionary<string, List<FamilyInstance>>(StringComparer.CurrentCultureIgnoreCase);
                // Each cache field below goes back to an empty or "Not built" state, so device
                // lists, counts and status from an earlier document or scope cannot leak into this
                // run.
                _circuitByDeviceCache = new Dictionary<ElementId, string>();
                _deviceCacheDoc = null;
                _deviceCacheCategory = BuiltInCategory.INVALID;
                _deviceCacheNativeMode = false;
                _deviceCacheSharedMode = false;
                _deviceCacheDeviceCount = 0;
                _deviceCacheDevicesWithParam = 0;
                _deviceCacheNativeParamCount = 0;
                _deviceCacheSharedParamCount = 0;
                _deviceCacheNoPanelValue = 0;
                _deviceCacheBuildTime = TimeSpan.Zero;
                _deviceCacheParamNames = string.Empty;
                _deviceCacheStatus = "Not built";
                _lastScopePanelCount = 0;

                // A null rooms-cache document forces the rooms cache to be rebuilt on first use in
                // this run.
                _roomsCacheDoc = null;
                _roomsCache = null;

                // Types are sorted by name without regard to case. The same list is later searched
                // by name to turn the form's choice into a ConduitType.
                var conduitTypes = new FilteredElementCollector(hostDoc)
                    .OfClass(typeof(ConduitType))
                    .Cast<ConduitType>()
                    .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                // With no conduit type in the project, there is nothing to place, so the command
                // cancels before the form is built.
                if (conduitTypes.Count == 0)
                {
                    TaskDialog.Show("PanelToDeviceConduit",
                        "No ConduitType elements found in this project.\nPlease load a conduit family/type first.");
                    return Result.Cancelled;
                }

                // These labels are the candidate sizes passed to the catalog builder. It returns
                // the size labels per type for the form, and through the out parameter a per-type
                // map from label to a length in feet, which is used after the dialog.
                var tradeSizePresets = new List<string>
                {
                    "1/2\"",
                    "3/4\"",
                    "1\"",
                    "1 1/4\"",
                    "1 1/2\"",
                    "2\"",
                    "2 1/2\"",
                    "3\"",
                    "3 1/2\"",
                    "4\""
                };

                var tradeSizeLookup = BuildConduitTradeSizeCatalog(hostDoc, conduitTypes, tradeSizePresets, out var tradeSizeToFeetLookup);

                // Links whose document is not loaded are dropped. Instances are grouped by
                // document title without regard to case and only the first of each group is kept,
                // so two placements of the same link collapse to one entry. The later lookup by
                // title therefore always uses that first instance's transform.
                var linkInstances = new FilteredElementCollector(hostDoc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .Where(li => li.GetLinkDocument() != null)
                    .Select(li => (li.GetLinkDocument().Title, li))
                    .GroupBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                // These panels come from the host only and feed just the form's initial panel name
                // list. The run itself rebuilds the panel map from the chosen source document.
                var panelsAtStart = new FilteredElementCollector(hostDoc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .ToElements();

                // The initial panel names are resolved with a CompanyShared mapping, independent
                // of the parameter mode the user picks in the form.
                var seedMapping = new ParameterMappingService(ParameterMapMode.CompanyShared);

                using (var form = new PanelToDeviceRoutingForm(BuildPanelNameMap(panelsAtStart, seedMapping).Keys))
                {
                    // This first mapper is captured by the refresh handler below while the dialog
                    // is open. After the dialog closes, the variable is rebuilt from the form's
                    // final state.
                    var mapping = CreateMapper(form);

                    form.SetLinks(linkInstances.Select(x => x.Title));
                    form.SetConduitTypes(tradeSizeLookup.Keys
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                        .ToList());
                    form.SetTradeSizeLookup(tradeSizeLookup);

                    // The trade-size list is filled for whatever type the form has selected right
                    // after SetConduitTypes. With no selection, or a type missing from the lookup,
                    // it gets an empty list.
                    if (!string.IsNullOrWhiteSpace(form.SelectedConduitTypeName) &&
                        tradeSizeLookup.TryGetValue(form.SelectedConduitTypeName, out var sizes))
                    {
                        form.SetTradeSizes(sizes);
                    }
                    else
                    {
                        form.SetTradeSizes(new string[] { });
                    }

                    // The remembered values from the last accepted run, or from the store on first
                    // load, are pushed into the controls before the seeding steps below.
                    form.ApplyDefaults(
                        _lastSelectedPanelName,
                        _lastConduitTypeName, _lastTradeSizeText, _lastUseStraight90,
                        _lastRightOption, _lastLeftOption,
                        _lastRouteSideLeft, _lastRouteSideRight,
                        _lastRouteSideShiftFeet, _lastOffsetFeet,
                        _lastRiseFeet, _lastAutoOffsetDuplicateRuns, _lastDuplicateOffsetFeet,
                        _lastUseParallelConduits, _lastParallelCount,
                        _lastParallelSpacingFeet, _lastParallelSideModeIndex,
                        _lastColorByCircuit, _lastUse277Palette, _lastFullBoat,
                        _lastUseNativeParams, _lastUseCompanySharedParams,
                        _lastUseLinkedModel, _lastSelectedLinkName);

                    form.ApplySortAndCategoryDefaults(_lastSortModeIndex, _lastDeviceCategoryIndex);

                    // Circuit detection is optional. Any exception is logged as a warning and the
                    // dialog still opens.
                    try
                    {
                        SeedCircuitDetection(uidoc, hostDoc, form);
                    }
                    catch (Exception seedCircuitEx)
                    {
                        RunLogger.Warn("[Circuit] detection skipped: " + seedCircuitEx.Message);
                    }

                    // Zone seeding failures are also reduced to a warning, and ApplyZoneDefaults
                    // still runs after them.
                    try
                    {
                        SeedZoneSources(hostDoc, form);
                    }
                    catch (Exception seedZoneEx)
                    {
                        RunLogger.Warn("[Zones] seeding skipped: " + seedZoneEx.Message);
                    }

                    form.ApplyZoneDefaults(_lastRouteMethodIndex, _lastZoneSourceIndex);

                    // This local flag is shared by both handlers. While a refresh repopulates the
                    // circuit list, any selection-change events fired by that repopulation skip
                    // UpdateCounts, and a nested refresh request returns at once.
                    bool refreshing = false;

                    form.RefreshRequested += (s, e) =>
                    {
                        if (refreshing) return;
                        refreshing = true;

                        List<CircuitGroup> prev = null;
                        // A failing snapshot is ignored and prev stays null, so population
                        // proceeds without the previous circuit state.
                        try { prev = form.SnapshotCircuits(); } catch { }
                        // Caches are invalidated before repopulating so the new panel or category
                        // scope is read fresh, not served from the previous scope's cache.
                        InvalidateCachesForScopeChange(mapping, form);
                        PopulateCircuitsForActivePanels(uidoc, hostDoc, form, mapping, prev);

                        refreshing = false;
                    };

                    form.CircuitsSelectionChanged += (s, e) =>
                    {
                        if (refreshing) return;
                        UpdateCounts(uidoc, hostDoc, form);
                    };

                    // Any result other than OK cancels, and nothing from this session of the form
                    // is saved.
                    if (form.ShowDialog() != DialogResult.OK)
                        return Result.Cancelled;

                    // The form's final state is copied back so the next opening of the form starts
                    // from it. Every field here except the panel name is then persisted below.
                    _lastSelectedPanelName = form.SelectedPanelName;
                    _lastConduitTypeName = form.SelectedConduitTypeName;
                    _lastTradeSizeText = form.SelectedTradeSizeText;
                    _lastUseStraight90 = form.UseStraight90;
                    _lastRightOption = form.RightOption;
                    _lastLeftOption = form.LeftOption;
                    _lastRouteSideLeft = form.RouteSideLeft;
                    _lastRouteSideRight = form.RouteSideRight;
                    _lastRouteSideShiftFeet = form.RouteSideShiftFeet;
                    _lastOffsetFeet = form.OffsetFeet;
                    _lastRiseFeet = form.RiseFeet;
                    _lastAutoOffsetDuplicateRuns = form.AutoOffsetDuplicateRuns;
                    _lastDuplicateOffsetFeet = form.DuplicateOffsetFeet;
                    _lastUseParallelConduits = form.UseParallelConduits;
                    _lastParallelCount = form.ParallelCount;
                    _lastParallelSpacingFeet = form.ParallelSpacingFeet;
                    _lastParallelSideModeIndex = form.ParallelSideModeIndex;
                    _lastColorByCircuit = form.ColorByCircuit;
                    _lastUse277Palette = form.Use277Palette;
                    _lastFullBoat = form.FullBoat;
                    _lastUseNativeParams = form.UseNativeParams;
                    _lastUseCompanySharedParams = form.UseCompanySharedParams;
                    _lastUseLinkedModel = form.UseLinkedModel;
                    _lastSelectedLinkName = form.SelectedLinkName;
                    _lastSortModeIndex = form.SortModeIndex;
                    // A negative index means no category is chosen, and in that case the
                    // previously remembered category is kept.
                    if (form.DeviceCategoryIndex >= 0)
                        _lastDeviceCategoryIndex = form.DeviceCategoryIndex;
                    _lastAutoDetectCircuit = form.AutoDetectCircuitEnabled;
                    _lastRouteMethodIndex = form.RouteMethodIndex;
                    _lastZoneSourceIndex = form.ZoneSourceIndex;

                    // Settings are saved before the validation below. A run that then cancels for
                    // a missing type, size, zone or panel still keeps the user's choices.
                    ConduitRouteIQ.Services.SettingsStore.Save(new ConduitRouteIQ.Shared.RoutingSettings
                    {
                        ConduitTypeName = _lastConduitTypeName,
                        TradeSizeText = _lastTradeSizeText,
                        UseStraight90 = _lastUseStraight90,
                        RightOption = _lastRightOption,
                        LeftOption = _lastLeftOption,
                        RouteSideLeft = _lastRouteSideLeft,
                        RouteSideRight = _lastRouteSideRight,
                        RouteSideShiftFeet = _lastRouteSideShiftFeet,
                        OffsetFeet = _lastOffsetFeet,
                        RiseFeet = _lastRiseFeet,
                        AutoOffsetDuplicateRuns = _lastAutoOffsetDuplicateRuns,
                        DuplicateOffsetFeet = _lastDuplicateOffsetFeet,
                        UseParallelConduits = _lastUseParallelConduits,
                        ParallelCount = _lastParallelCount,
                        ParallelSpacingFeet = _lastParallelSpacingFeet,
                        ParallelSideModeIndex = _lastParallelSideModeIndex,
                        ColorByCircuit = _lastColorByCircuit,
                        Use277Palette = _lastUse277Palette,
                        FullBoat = _lastFullBoat,
                        UseNativeParams = _lastUseNativeParams,
                        UseCompanySharedParams = _lastUseCompanySharedParams,
                        UseLinkedModel = _lastUseLinkedModel,
                        SelectedLinkName = _lastSelectedLinkName,
                        SortModeIndex = _lastSortModeIndex,
                        DeviceCategoryIndex = _lastDeviceCategoryIndex,
                        AutoDetectCircuitAndCategory = _lastAutoDetectCircuit,
                        CircuitCategoryRuleSets = _lastCircuitRuleSets,
                        RouteMethodIndex = _lastRouteMethodIndex,
                        ZoneSourceIndex = _lastZoneSourceIndex
                    });

                    var selectedConduitTypeName = form.SelectedConduitTypeName;
                    if (string.IsNullOrWhiteSpace(selectedConduitTypeName))
                    {
                        TaskDialog.Show("PanelToDeviceConduit", "Please select a conduit type.");
                        return Result.Cancelled;
                    }

                    var selectedTradeSizeText = form.SelectedTradeSizeText;
                    if (string.IsNullOrWhiteSpace(selectedTradeSizeText))
                    {
                        TaskDialog.Show("PanelToDeviceConduit", "Please select a trade size.");
                        return Result.Cancelled;
                    }

                    // The name is matched again against the project's types without regard to
                    // case, and the first match wins.
                    var selectedConduitType = conduitTypes.FirstOrDefault(t =>
                        string.Equals(t.Name, selectedConduitTypeName, StringComparison.CurrentCultureIgnoreCase));

                    if (selectedConduitType == null)
                    {
                        TaskDialog.Show("PanelToDeviceConduit",
                            "Could not resolve conduit type:\n" +
                            "Type: " + selectedConduitTypeName);
                        return Result.Cancelled;
                    }

                    string tradeSizeResolutionSource;

                    // The catalog value is used only when both lookups succeed and the value is
                    // positive. For example, an entry of 0.0 for the chosen label falls through to
                    // ParseTradeSizeToFeet on the label text.
                    if (tradeSizeToFeetLookup.TryGetValue(selectedConduitTypeName, out var feetLookup) &&
                        feetLookup.TryGetValue(selectedTradeSizeText, out double resolvedFeet) &&
                        resolvedFeet > 0.0)
                    {
                        // The resolved size is kept in a field, not passed as an argument in the
                        // calls shown here. It applies to every panel in this batch.
                        _activeTradeSizeFeet = resolvedFeet;
                        tradeSizeResolutionSource = "ConduitSizeSettings catalog";
                    }
                    else
                    {
                        _activeTradeSizeFeet = ParseTradeSizeToFeet(selectedTradeSizeText);
                        tradeSizeResolutionSource = "fallback parser";
                    }

                    // The mapper is rebuilt from the form's final state, so panel and device
                    // collection use the parameter mode chosen in the dialog.
                    mapping = CreateMapper(form);

                    RunLogger.Info(
                        "Run settings: Type: " + selectedConduitTypeName + " | " +
                        "Size: " + selectedTradeSizeText + " (" + _activeTradeSizeFeet.ToString("0.####") + " ft, " + tradeSizeResolutionSource + ") | " +
                        "Mode: " + (form.UseStraight90 ? "Straight90" : "Rectangle") + " | " +
                        "Parallel: " + (form.UseParallelConduits ? form.ParallelCount.ToString() : "off") + " | " +
                        "FullBoat: " + form.FullBoat + " | " +
                        "Link: " + (!form.UseLinkedModel ? "host" : (form.SelectedLinkName ?? "?")));

                    // Zone state is reset every run. Clearing the pending records keeps records
                    // from an earlier run out of this run's catalog save.
                    ConduitRouteIQ.Core.ZoneRouting.ZoneCatalog zoneRouteCatalog = null;
                    _zoneRouteOrderedZones = new List<ConduitRouteIQ.Core.ZoneRouting.RoutingZone>();
                    _pendingZoneRouteRecords.Clear();
                    if (form.RouteThroughZones)
                    {
                        zoneRouteCatalog = ConduitRouteIQ.Services.RoutingZoneStore.ReadCatalog(hostDoc);
                        // ResolveOrderedZones turns the form's source index and selected ids into
                        // an ordered list. An empty result cancels with its warning, or with a
                        // default prompt when the warning is null.
                        _zoneRouteOrderedZones = ResolveOrderedZones(hostDoc, form.ZoneSourceIndex, form.SelectedZoneIds,
                            zoneRouteCatalog, out string zoneResolveWarning);
                        if (_zoneRouteOrderedZones.Count == 0)
                        {
                            TaskDialog.Show("Route Through Zones",
                                zoneResolveWarning ?? "Select at least one zone to route through.");
                            return Result.Cancelled;
                        }
                        // Only index 1 is logged as Rooms/Spaces; every other index is logged as
                        // Drawn.
                        ConduitRouteIQ.Services.RunLogger.Info("Route Through Zones: " +
                            _zoneRouteOrderedZones.Count + " zone(s), source=" +
                            (form.ZoneSourceIndex == 1 ? "Rooms/Spaces" : "Drawn"));
                    }

                    Document doc;
                    Transform sourceXform;

                    if (form.UseLinkedModel)
                    {
                        // If no link title matches, FirstOrDefault returns the default tuple,
                        // whose li is null. The null-conditionals then fall back to the host
                        // document and the identity transform without throwing.
                        var linked = linkInstances.FirstOrDefault(x =>
                            string.Equals(x.Title, form.SelectedLinkName, StringComparison.OrdinalIgnoreCase)).li;

                        doc = linked?.GetLinkDocument() ?? hostDoc;
                        sourceXform = linked?.GetTotalTransform() ?? Transform.Identity;
                    }
                    else
                    {
                        doc = hostDoc;
                        sourceXform = Transform.Identity;
                    }

                    // Accept one or more selected panels and process each panel independently.
                    var panelsSelected = form.SelectedPanelNames
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.CurrentCultureIgnoreCase)
                        .ToList();

                    // Blank names are removed and names equal apart from case count once, so a
                    // panel chosen twice is processed once.
                    if (panelsSelected.Count == 0)
                    {
                        TaskDialog.Show("PanelToDeviceConduit", "Please select at least one panel.");
                        return Result.Cancelled;
                    }

                    // Conduit is created in the host's active view. A null view fails the command
                    // before any transaction starts.
                    var view = hostDoc.ActiveView;

                    if (view == null)
                    {
                        TaskDialog.Show("PanelToDeviceConduit", "Active view is null.");
                        return Result.Failed;
                    }

                    var selectedCircuits = form.SelectedCircuits;

                    var panelWorkItems = new List<PanelWorkItem>();
                    int skippedPreparationCount = 0;
                    // The effective category is resolved once and used only in the per-panel log
                    // lines.
                    string runCategoryName = ResolveEffectiveCategory(form).ToString();

                    // This map is built from the source document, which may be a link, using the
                    // final mapper. Levels always come from the host, where the conduit is placed.
                    var panelsByName = BuildPanelNameMap(CollectPanels(doc, mapping, form), mapping);
                    var allLevels = new FilteredElementCollector(hostDoc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .ToList();

                    foreach (var panelNameRaw in panelsSelected)
                    {
                        // The helper returns the ordered devices for this panel and, through out
                        // parameters, the panel's host-space point and element. It also returns
                        // the raw device count and the count left after the circuit filter.
                        var ordered = CollectDevicesForRun(doc, sourceXform, form, mapping, panelNameRaw, selectedCircuits,
                            panelsByName, out var panelPoint, out var panelElement, out int devRawCount, out int devFiltered);

                        RunLogger.Info(
                            "Panel '" + (panelNameRaw ?? "").Trim() + "': " +
                            "category=" + runCategoryName + ", " +
                            "devicesRaw=" + devRawCount + ", " +
                            "devicesAfterCircuitFilter=" + devFiltered + ", " +
                            "circuitsSelected=" + (selectedCircuits?.Count ?? 0));

                        // A missing panel element, a missing panel point or an empty device list
                        // is counted as a preparation skip. The batch then moves on to the next
                        // name.
                        if (panelElement == null || panelPoint == null || ordered.Count == 0)
                        {
                            skippedPreparationCount++;
                            RunLogger.Warn("Panel '" + (panelNameRaw ?? "").Trim() + "': skipped at preparation (panel not found or no matching devices).");
                            continue;
                        }

                        // The base level is the level nearest the panel's host-space point.
                        // Without one, the panel is skipped.
                        var baseLevel = GetNearestLevel(allLevels, panelPoint);
                        if (baseLevel == null)
                        {
                            skippedPreparationCount++;
                            RunLogger.Warn("Panel '" + (panelNameRaw ?? "").Trim() + "': skipped at preparation (no base level near panel).");
                            continue;
                        }

                        var workItem = new PanelWorkItem
                        {
                            PanelName = (panelNameRaw ?? "").Trim(),
                            PanelElement = panelElement,
                            PanelPointHost = panelPoint,
                            Ordered = ordered,
                            BaseLevel = baseLevel,
                            PersistentBundleShiftAxis = form.UseParallelConduits && ordered.Count > 0
                                ? GetPersistentBundleShiftAxis(panelPoint, ordered[0].HostPt)
                                : null,
                            PlannedSegments = form.FullBoat
                                ? (HasGroupedSelections(selectedCircuits) ? ordered.Count : EstimateFullBoatSegments(ordered.Select(x => x.Fi).ToList(), mapping))
                                : ordered.Count
                        };

                        // A plan of zero or fewer segments is also counted as a preparation skip.
                        if (workItem.PlannedSegments <= 0)
                        {
                            skippedPreparationCount++;
                            RunLogger.Warn("Panel '" + (panelNameRaw ?? "").Trim() + "': skipped at preparation (no planned segments).");
                            continue;
                        }

                        panelWorkItems.Add(workItem);
                    }

                    // If every panel was skipped during preparation, the command cancels before
                    // any transaction is opened.
                    if (panelWorkItems.Count == 0)
                    {
                        TaskDialog.Show("PanelToDeviceConduit", "No selected panels had matching devices to process.");
                        return Result.Cancelled;
                    }

                    // Each item counts for at least one segment and the total is at least one, so
                    // the progress maximum is never zero. Items planning 3 and 5 segments give a
                    // total of 8.
                    int plannedSegmentsTotal = Math.Max(1, panelWorkItems.Sum(x => Math.Max(1, x.PlannedSegments)));

                    int createdRuns = 0;
                    int succeededCount = 0;
                    // The skip count starts from the preparation skips, so the final Skipped
                    // figure includes panels that never reached placement.
                    int skippedConduitCount = skippedPreparationCount;
                    int failedCount = 0;

                    bool cancelled = false;
                    // These two collections carry state across panels. They are passed into
                    // RunPanelExecution and changed there, which is why each panel snapshots them
                    // first.
                    var createdSegmentKeys = new HashSet<string>();
                    var duplicateRunTracker = new Dictionary<string, int>(StringComparer.Ordinal);
                    // The Revit main window handle wraps into an owner, so the progress form stays
                    // above Revit.
                    var revitWin = new RevitWindow(data.Application.MainWindowHandle);
                    var swTotal = System.Diagnostics.Stopwatch.StartNew();
                    // The progress form is shown modelessly and the loop runs on the same thread.
                    // IsCanceled is therefore polled only between panels here.
                    using (var progress = new ProgressForm("Placing conduit runs…", plannedSegmentsTotal, revitWin))
                    {
                        progress.Show(revitWin);
                        progress.BringToFront();

                        progress.SetPlanned(plannedSegmentsTotal);
                        progress.SetStatus(0, 0, plannedSegmentsTotal, "Preparing batch… " + "Panels: " + panelWorkItems.Count, true);

                        // Combine the whole batch under a transaction group; each panel processes
                        // in its own SubTransaction so a single failure does not cancel every
                        // conduit run created so far.
                        using (var group = new TransactionGroup(hostDoc, "PanelToDeviceConduit — Panel → Receptacles (Conduit)"))
                        {
                            // The group must be started before the inner transaction. Assimilate
                            // at the end merges its contents into one undo entry named after the
                            // group.
                            group.Start();

                            // A single Transaction holds every panel's SubTransaction as well as
                            // the zone catalog save. Disposing it without Commit, for example
                            // after an exception, rolls all of it back.
                            using (var t = new Transaction(hostDoc, "Create conduit runs"))
                            {
                                t.Start();

                                for (int panelIndex = 0; panelIndex < panelWorkItems.Count; panelIndex++)
                                {
                                    // Cancellation is checked before each panel starts. A cancel
                                    // noticed inside a panel comes back as a Canceled outcome
                                    // instead.
                                    if (progress.IsCanceled)
                                    {
                                        cancelled = true;
                                        break;
                                    }

                                    var workItem = panelWorkItems[panelIndex];
                                    var swPanel = System.Diagnostics.Stopwatch.StartNew();

                                    // Snapshot cross-panel state so a panel that fails (or isn't
                                    // applied) can be cleanly reverted without affecting others.
                                    var segmentKeysSnapshot = new HashSet<string>(createdSegmentKeys, StringComparer.Ordinal);
                                    var runCountSnapshot = new Dictionary<string, int>(duplicateRunTracker, StringComparer.Ordinal);
                                    // The record count and run count before the panel mark where
                                    // this panel's additions begin, so only those are undone on
                                    // rollback.
                                    int zoneRouteRecordsBeforePanel = _pendingZoneRouteRecords.Count;
                                    int createdRunsBeforePanel = createdRuns;

                                    using (var panelSub = new SubTransaction(hostDoc))
                                    {
                                        panelSub.Start();

                                        // RunPanelExecution places this panel's conduit. It
                                        // advances createdRuns by reference, updates the shared
                                        // trackers and drives the progress form.
                                        PanelRunOutcome outcome = RunPanelExecution(
                                            workItem,
                                            form,
                                            hostDoc,
                                            view,
                                            selectedConduitType,
                                            mapping,
                                            selectedCircuits,
                                            progress,
                                            panelIndex + 1,
                                            panelWorkItems.Count,
                                            ref createdRuns,
                                            plannedSegmentsTotal,
                                            duplicateRunTracker,
                                            createdSegmentKeys);

                                        // Only a Succeeded outcome commits the SubTransaction.
                                        // Skipped, Failed and Canceled all roll back that panel's
                                        // geometry.
                                        if (outcome == PanelRunOutcome.Succeeded)
                                        {
                                            panelSub.Commit();
                                            succeededCount++;
                                            RunLogger.Info("Panel " + (panelIndex + 1) + "/" + panelWorkItems.Count +
                                                " '" + workItem.PanelName + "': Succeeded in " + swPanel.ElapsedMilliseconds + " ms");
                                        }
                                        else
                                        {
                                            // Rolling back removes this panel's elements from
                                            // Revit, but the in-memory counters and collections
                                            // are not part of the transaction and are restored by
                                            // hand. If createdRuns was 4 before the panel and the
                                            // panel added 3 before failing, it goes back to 4.
                                            panelSub.RollBack();
                                            createdRuns = createdRunsBeforePanel;

                                            createdSegmentKeys.Clear();
                                            foreach (var d in segmentKeysSnapshot) createdSegmentKeys.Add(d);

                                            duplicateRunTracker.Clear();
                                            foreach (var kv in runCountSnapshot) duplicateRunTracker[kv.Key] = kv.Value;

                                            // Only records appended during this panel are removed.
                                            // With 2 before and 5 now, RemoveRange(2, 3) drops the
                                            // last three.
                                            if (_pendingZoneRouteRecords.Count > zoneRouteRecordsBeforePanel)
                                                _pendingZoneRouteRecords.RemoveRange(zoneRouteRecordsBeforePanel,
                                                    _pendingZoneRouteRecords.Count - zoneRouteRecordsBeforePanel);

                                            if (outcome == PanelRunOutcome.Failed)
                                                RunLogger.Issue("Panel '" + workItem.PanelName + "' failed after " + swPanel.ElapsedMilliseconds + " ms — its conduit was rolled back.", null);
                                            else if (outcome == PanelRunOutcome.Skipped)
                                                RunLogger.Warn("Panel '" + workItem.PanelName + "': Skipped after " + swPanel.ElapsedMilliseconds + " ms");
                                            else
                                                RunLogger.Info("Canceled at panel '" + workItem.PanelName + "' after " + swPanel.ElapsedMilliseconds + " ms.");

                                            // A cancel leaves the loop without counting the panel
                                            // as skipped or failed. Earlier committed panels
                                            // survive, because the Transaction is still committed
                                            // after the loop.
                                            if (outcome == PanelRunOutcome.Canceled)
                                            {
                                                cancelled = true;
                                                break;
                                            }

                                            // Any outcome that is not Succeeded, Canceled or
                                            // Skipped is counted as a failure.
                                            if (outcome == PanelRunOutcome.Skipped) skippedConduitCount++;
                                            else failedCount++;

                                            // The bar value is clamped to the planned total,
                                            // because the number of runs created can exceed the
                                            // plan.
                                            progress.SetStatus(Math.Min(createdRuns, plannedSegmentsTotal), createdRuns, plannedSegmentsTotal,
                                                "Panel " + (panelIndex + 1) + "/" + panelWorkItems.Count + " — " + workItem.PanelName +
                                                " — " + (outcome == PanelRunOutcome.Skipped ? "Skipped" : "Failed") +
                                                " | Success: " + succeededCount + "  Skipped: " + skippedConduitCount + "  Failed: " + failedCount, true);
                                        }
                                    }
                                }

                                // Zone-route provenance: save in the same Transaction as the geometry.
                                if (form.RouteThroughZones && zoneRouteCatalog != null && _pendingZoneRouteRecords.Count > 0)
                                {
                                    // A failure while saving the provenance only logs a warning,
                                    // and the geometry is still committed below.
                                    try
                                    {
                                        // The pending records are appended to the catalog read
                                        // before the dialog work, and the whole catalog is written
                                        // back.
                                        foreach (var rec in _pendingZoneRouteRecords)
                                            zoneRouteCatalog.Routes.Add(rec);
                                        ConduitRouteIQ.Services.RoutingZoneStore.SaveCatalog(hostDoc, zoneRouteCatalog);
                                    }
                                    catch (Exception routeSaveEx)
                                    {
                                        ConduitRouteIQ.Services.RunLogger.Warn("Zone-route provenance not saved: " + routeSaveEx.Message);
                                    }
                                }

                                // The Transaction commits after a cancel as well as after a full
                                // pass, keeping every panel whose SubTransaction was committed.
                                t.Commit();
                            }

                            // Assimilate merges the group's transactions, so the whole batch
                            // appears as one undo step.
                            group.Assimilate();
                        }

                        // The final status is posted just before the form closes, using the same
                        // clamp as the per-panel updates.
                        progress.SetStatus(Math.Min(createdRuns, plannedSegmentsTotal), createdRuns, plannedSegmentsTotal,
                            (cancelled ? "Canceled" : "Finished") + " | Success: " + succeededCount +
                            "  Skipped: " + skippedConduitCount + "  Failed: " + failedCount +
                            "  Runs: " + createdRuns, true);
                        progress.Close();
                    }

                    // The summary log records selected versus processed panels, so preparation
                    // skips show as the difference between them.
                    RunLogger.Info(
                        "Batch complete in " + swTotal.ElapsedMilliseconds + " ms. " +
                        "PanelsSelected: " + panelsSelected.Count + " " +
                        "PanelsProcessed: " + panelWorkItems.Count + " " +
                        "Succeeded: " + succeededCount + " " +
                        "Skipped: " + skippedConduitCount + " " +
                        "Failed: " + failedCount + " " +
                        "RunsCreated: " + createdRuns +
                        (cancelled ? " (canceled)" : string.Empty));

                    string issueText = string.Empty;
                    // At most 10 issues are listed and the rest are counted. With 13 issues, the
                    // text lists 10 and ends with "… and 3 more."
                    if (RunLogger.SessionIssueCount > 0)
                    {
                        var issues = RunLogger.GetSessionIssues();
                        var sb = new StringBuilder();
                        sb.Append("\n\nIssues (").Append(issues.Count).Append("):");
                        int show = Math.Min(issues.Count, 10);
                        for (int i = 0; i < show; i++) sb.Append("\n  - ").Append(issues[i]);
                        if (issues.Count > show) sb.Append("\n  … and ").Append(issues.Count - show).Append(" more.");
                        issueText = sb.ToString();
                    }

                    // The log path line appears only when RunLogger reports a non-empty path.
                    TaskDialog.Show("PanelToDeviceConduit",
                        "Panel batch complete.\n\n" +
                        "Selected panels: " + panelsSelected.Count + "\n" +
                        "Processed panels: " + panelWorkItems.Count + "\n" +
                        "Succeeded: " + succeededCount + "\n" +
                        "Skipped: " + skippedConduitCount + "\n" +
                        "Failed: " + failedCount + "\n" +
                        "Created conduit runs: " + createdRuns +
                        (cancelled ? "\n\nCanceled before remaining panels were processed." : string.Empty) +
                        issueText +
                        (string.IsNullOrEmpty(RunLogger.LogFilePath) ? string.Empty : "\n\nLog: " + RunLogger.LogFilePath));

                    // Failed or skipped panels still return Succeeded; only a cancel changes the
                    // result.
                    return cancelled ? Result.Cancelled : Result.Succeeded;
                } // end using (var form)

            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above is logged, then shown with its type,
                // message and stack trace. Its message is handed back to Revit and the command
                // reports Failed.
                RunLogger.Error("Unhandled exception in Execute", ex);
                TaskDialog.Show("PanelToDeviceConduit Error",
                    ex.GetType().FullName + "\n\n" + ex.Message + "\n\n" + ex.StackTrace);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
