using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.Assignment;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.Shared;
using ConduitRouteIQ.UI;

namespace ConduitRouteIQ.Commands
{
    // Route Conduit: the work items, the device/room caches and the collectors built on them.
    public partial class PanelToDeviceConduitCommand : IExternalCommand
    {
        /// <summary>One selected panel to route: its devices in routing order on its base level.</summary>
        private sealed class PanelWorkItem
        {
            public string PanelName;
            public Element PanelElement;
            public XYZ PanelPointHost;
            public List<DevPt> Ordered;
            public Level BaseLevel;
            public XYZ PersistentBundleShiftAxis;
            public int PlannedSegments;
        }

        /// <summary>A device and its anchor point in host coordinates.</summary>
        private struct DevPt
        {
            public FamilyInstance Fi;
            public XYZ HostPt;
        }

        /// <summary>The shared base route a bundle of parallel conduits is offset from.</summary>
        private sealed class BundleDatum
        {
            public bool IsWestEast;
            public XYZ[] BaseRoute;
            public XYZ ShiftAxis;
            public double StartLineCoord;
        }

        // Device cache: devices of one category keyed by their panel (or Supply From) value.
        private static Dictionary<string, List<FamilyInstance>> _deviceCacheByPanelValue;
        private static Dictionary<ElementId, string> _circuitByDeviceCache;
        private static Document _deviceCacheDoc;
        private static BuiltInCategory _deviceCacheCategory;
        private static bool _deviceCacheNativeMode;
        private static bool _deviceCacheSharedMode;
        private static int _deviceCacheDeviceCount;
        private static int _deviceCacheDevicesWithParam;
        private static int _deviceCacheNativeParamCount;
        private static int _deviceCacheSharedParamCount;
        private static int _deviceCacheNoPanelValue;
        private static TimeSpan _deviceCacheBuildTime;
        private static string _deviceCacheParamNames;
        private static string _deviceCacheStatus;
        private static int _lastScopePanelCount;
        private static Document _roomsCacheDoc;
        private static List<Room> _roomsCache;

        private static IList<Element> CollectPanels(Document doc, ParameterMappingService mapping, PanelToDeviceRoutingForm form)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .ToElements();
        }

        /// <summary>Builds the device cache of one category (Refresh, or a stale stamp).</summary>
        private static void BuildDeviceCache(Document doc, BuiltInCategory category, ParameterMappingService mapping,
            bool nativeMode, bool sharedMode, string reason, Action<string> status)
        {
            var sw = Stopwatch.StartNew();
            status?.Invoke("Scanning devices…");
            // Some categories are grouped by their Supply From value instead of Panel; the catalog
            // names follow the same choice.
            bool useSupplyFrom = UseSupplyFrom(category);
            var semantic = useSupplyFrom ? ParameterSemantic.SupplyFrom : ParameterSemantic.Panel;
            var nativeNames = GetCatalogNames(semantic, true);
            var sharedNames = GetCatalogNames(semantic, false);

            // Panel keys compare case-insensitively, so "lp-1" and "LP-1" share one device list.
            _deviceCacheByPanelValue = new Dictionary<string, List<FamilyInstance>>(StringComparer.CurrentCultureIgnoreCase);
            _circuitByDeviceCache = new Dictionary<ElementId, string>();
            _deviceCacheDeviceCount = 0;
            _deviceCacheDevicesWithParam = 0;
            _deviceCacheNativeParamCount = 0;
            _deviceCacheSharedParamCount = 0;
            _deviceCacheNoPanelValue = 0;

            foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                         .OfCategory(category)
                         .WhereElementIsNotElementType()
                         .OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>())
            {
                _deviceCacheDeviceCount++;
                // These two counts are diagnostics only: a device counts if any catalog name has a
                // value, whether or not a panel value is resolved below.
                if (nativeNames.Any(n => GetParamString(fi, n) != null)) _deviceCacheNativeParamCount++;
                if (sharedNames.Any(n => GetParamString(fi, n) != null)) _deviceCacheSharedParamCount++;

                string panel = useSupplyFrom ? SafeGetSupplyFromParam(fi, mapping) : SafeGetPanelParam(fi, mapping);
                // Devices without a panel value are counted but never cached, so no run can reach
                // them.
                if (string.IsNullOrWhiteSpace(panel))
                {
                    _deviceCacheNoPanelValue++;
                    continue;
                }

                _deviceCacheDevicesWithParam++;
                if (!_deviceCacheByPanelValue.TryGetValue(panel, out var list))
                    _deviceCacheByPanelValue.Add(panel, list = new List<FamilyInstance>());
                list.Add(fi);
                // The circuit value is stored per device, so token filtering later needs no
                // parameter reads.
                _circuitByDeviceCache[fi.Id] = SafeGetCircuitParam(fi, mapping);
            }

            // The stamps are written only after the scan completes, so a scan that throws leaves
            // any previous stamp in place.
            _deviceCacheDoc = doc;
            _deviceCacheCategory = category;
            _deviceCacheNativeMode = nativeMode;
            _deviceCacheSharedMode = sharedMode;
            _deviceCacheParamNames = string.Join(", ", mapping.GetPreferredNames(semantic));
            _deviceCacheBuildTime = sw.Elapsed;
            _deviceCacheStatus = "Built (" + reason + ")";
            RunLogger.Info("Device cache built (" + reason + "): " + CategoryDisplayName(category) + ", " +
                _deviceCacheDeviceCount + " device(s), " + _deviceCacheDevicesWithParam + " with a panel value.");
        }

        /// <summary>True while the cache was built for this document, category and parameter mode.</summary>
        private static bool IsDeviceCacheValid(Document doc, BuiltInCategory category, bool nativeMode, bool sharedMode)
        {
            // The document is compared by reference, so switching to another open document or a
            // link document forces a rebuild.
            return _deviceCacheByPanelValue != null && ReferenceEquals(_deviceCacheDoc, doc) && _deviceCacheCategory == category &&
                   _deviceCacheNativeMode == nativeMode && _deviceCacheSharedMode == sharedMode;
        }

        private static List<FamilyInstance> GetCachedDevices(string panelName)
        {
            if (_deviceCacheByPanelValue == null || string.IsNullOrWhiteSpace(panelName)) return null;
            // Only the query is trimmed; the keys stay exactly as read from the parameter.
            return _deviceCacheByPanelValue.TryGetValue(panelName.Trim(), out var list) ? list : null;
        }

        /// <summary>The document devices are read from: the chosen link, else the host.</summary>
        private static Document ResolveSourceDocument(Document hostDoc, PanelToDeviceRoutingForm form)
        {
            // If no loaded link has the selected title, devices are read from the host document
            // without any warning.
            if (!form.UseLinkedModel) return hostDoc;
            var linked = new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .FirstOrDefault(li => li.GetLinkDocument() != null &&
                    string.Equals(li.GetLinkDocument().Title, form.SelectedLinkName, StringComparison.OrdinalIgnoreCase));
            return linked != null ? linked.GetLinkDocument() : hostDoc;
        }

        /// <summary>The scope changed (panels, category, mode, link): drop the cache stamps.</summary>
        private static void InvalidateCachesForScopeChange(ParameterMappingService mapping, PanelToDeviceRoutingForm form)
        {
            // Clearing the document stamp is enough to fail IsDeviceCacheValid; the dictionaries
            // stay until the next build replaces them.
            _deviceCacheDoc = null;
            _deviceCacheCategory = BuiltInCategory.INVALID;
            _deviceCacheStatus = "Invalidated";
            _roomsCacheDoc = null;
            _roomsCache = null;
        }

        // Refresh: re-scan panels and rebuild the device cache now.
        private static void PopulateCircuitsForActivePanels(UIDocument uidoc, Document hostDoc, PanelToDeviceRoutingForm form,
            ParameterMappingService mapping, List<CircuitGroup> previous)
        {
            var refreshTimer = Stopwatch.StartNew();
            // The mapper is rebuilt from the current form settings, replacing the mapping that was
            // passed in.
            mapping = CreateMapper(form);
            var sourceDocForRefresh = ResolveSourceDocument(hostDoc, form);
            form.SetLiveStatus("Scanning panels…");
            var panelElements = CollectPanels(sourceDocForRefresh, mapping, form);
            _lastScopePanelCount = panelElements.Count;
            form.SetPanelNames(BuildPanelNameMap(panelElements, mapping).Keys);
            RefreshForProfile(form, sourceDocForRefresh, mapping, rebuildCache: true, updateCircuitList: true, refreshTimer);
        }

        // "Update Counts": re-filter against the cache without rebuilding the circuit list.
        private static void UpdateCounts(UIDocument uidoc, Document hostDoc, PanelToDeviceRoutingForm form)
        {
            var sourceDoc = ResolveSourceDocument(hostDoc, form);
            RefreshForProfile(form, sourceDoc, CreateMapper(form), rebuildCache: false, updateCircuitList: false, Stopwatch.StartNew());
        }

        /// <summary>
        /// The devices of one panel for a run, in routing order: from the device cache (built if stale), filtered by the
        /// chosen circuit tokens, anchored in host coordinates, chained from the panel by proximity (sort mode 0) or
        /// grouped by room first (sort mode 1).
        /// </summary>
        private static List<DevPt> CollectDevicesForRun(Document doc, Transform sourceXform, PanelToDeviceRoutingForm form,
            ParameterMappingService mapping, string panelName, List<string> selectedCircuits,
            Dictionary<string, List<ElementId>> panelsByName,
            out XYZ panelPoint, out Element panelElement, out int devRawCount, out int devFiltered)
        {
            panelPoint = null;
            panelElement = null;
            devRawCount = 0;
            devFiltered = 0;
            string name = (panelName ?? "").Trim();

            // The first id that still resolves to an element is used; with no such panel the run
            // returns empty and panelPoint stays null.
            if (panelsByName != null && panelsByName.TryGetValue(name, out var ids))
                panelElement = ids.Select(doc.GetElement).FirstOrDefault(e => e != null);
            if (panelElement == null) return new List<DevPt>();
            // The panel center is moved into host coordinates so it can be measured against the
            // device host points.
            panelPoint = ToHost(BbCenter(panelElement), sourceXform);

            var category = ResolveEffectiveCategory(form);
            // The status callback is null here, so a rebuild during a run posts no UI message.
            if (!IsDeviceCacheValid(doc, category, form.UseNativeParams, form.UseCompanySharedParams))
                BuildDeviceCache(doc, category, mapping, form.UseNativeParams, form.UseCompanySharedParams, "run", null);

            var devices = GetCachedDevices(name) ?? new List<FamilyInstance>();
            devRawCount = devices.Count;

            // Blank tokens are dropped; if none remain, every device of the panel is kept.
            var tokens = (selectedCircuits ?? new List<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            if (tokens.Count > 0)
            {
                devices = devices.Where(fi =>
                {
                    _circuitByDeviceCache.TryGetValue(fi.Id, out var circuitValue);
                    // A device with no cached circuit is matched against an empty string.
                    return tokens.Any(tok => TokenMatchesForMode(tok, circuitValue ?? "", form.FullBoat));
                }).ToList();
            }
            devFiltered = devices.Count;
            if (devices.Count == 0) return new List<DevPt>();

            var devPts = devices.Select(fi => new DevPt { Fi = fi, HostPt = ToHost(GetDeviceAnchorPoint(fi), sourceXform) }).ToList();
            // Any sort mode other than 1 falls back to a plain proximity chain from the panel.
            if (form.SortModeIndex != 1) return NearestNeighbor(panelPoint, devPts);

            if (!ReferenceEquals(_roomsCacheDoc, doc) || _roomsCache == null)
            {
                _roomsCache = CollectRooms(doc);
                _roomsCacheDoc = doc;
            }
            var ordered = new List<DevPt>();
            XYZ from = panelPoint;
            XYZ panelPt = panelPoint;
            foreach (var room in devPts
                         .GroupBy(d => GetRoomNameAtPoint(GetDeviceAnchorPoint(d.Fi), _roomsCache) ?? "")
                         .OrderBy(g => g.Min(d => panelPt.DistanceTo(d.HostPt))))
            {
                var chain = NearestNeighbor(from, room.ToList());
                ordered.AddRange(chain);
                // The next room's chain starts from the last device of the previous room, not from
                // the panel.
                from = chain[chain.Count - 1].HostPt;
            }
            return ordered;
        }
    }
}
