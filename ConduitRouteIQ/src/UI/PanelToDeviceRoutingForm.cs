/*
 * Collects the choices for routing conduit from panels to devices. The command fills the dialog
 * through the Set and Apply methods and reads the public properties after the Route button closes
 * it with OK. User changes that affect which devices match raise RefreshRequested; changes that
 * only affect the counts raise CircuitsSelectionChanged. Changes to list ticks are posted with
 * BeginInvoke so the new tick is visible by the time a handler reads it. The _loading flag makes
 * handlers ignore changes made by code, and Refill saves and restores it so nested use keeps the
 * outer state. Circuit and category detection views can tick a panel, add a circuit and select a
 * category.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ConduitRouteIQ.Core.Assignment;
using ConduitRouteIQ.Core.CircuitRouting;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// The Route Conduit dialog: panels and their circuits (Refresh / Update Counts against the device cache),
    /// conduit type and trade size, route shape (Straight-90, Left-L, Right-L), side shift, offset and maximum
    /// vertical transition, duplicate-run offset, parallel conduits, colour by circuit, Strict Full Boat,
    /// parameter mode, linked model, device category and sorting, and the zone route method.
    /// The command reads its choices after OK; it validates nothing itself.
    /// </summary>
    public sealed class PanelToDeviceRoutingForm : Form
    {
        /// <summary>
        /// Kept sorted by SetPanelNames, so the first ticked panel is the alphabetically first one.
        /// </summary>
        private readonly CheckedListBox _panels = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
        private readonly CheckedListBox _circuits = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
        /// <summary>
        /// Free text such as "1,3". AddGroupToken turns it into a ticked circuit item, and
        /// SetCircuits keeps it across refills while it stays ticked.
        /// </summary>
        private readonly TextBox _groupToken = new TextBox();
        private readonly CheckBox _useLink = new CheckBox { Text = "Devices from linked model", AutoSize = true };
        private readonly ComboBox _links = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox _autoDetect = new CheckBox { Text = "Detect circuit and category automatically", AutoSize = true };
        private readonly Label _categoryDetection = new Label { AutoSize = false, ForeColor = Color.DimGray };
        private readonly RadioButton _nativeParams = new RadioButton { Text = "Native Revit", AutoSize = true };
        private readonly RadioButton _sharedParams = new RadioButton { Text = "Company shared", AutoSize = true };
        private readonly ComboBox _sort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label _circuitDetection = new Label { AutoSize = false, ForeColor = Color.DimGray };
        /// <summary>
        /// Shown only when detection offers more than one candidate. Its items are added in the
        /// same order as the view's Candidates, so an index is valid in both.
        /// </summary>
        private readonly ComboBox _candidates = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
        private readonly Label _matchCount = new Label { AutoSize = false };
        private readonly Label _liveStatus = new Label { AutoSize = false, ForeColor = Color.DimGray };
        private readonly Label _diagnostics = new Label { AutoSize = false, ForeColor = Color.DimGray, Font = new Font("Segoe UI", 8F) };

        private readonly ComboBox _conduitType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// DropDown style allows sizes that are typed in, not only listed ones.
        /// SelectedTradeSizeText reads the trimmed Text, not the selected item.
        /// </summary>
        private readonly ComboBox _tradeSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        private readonly RadioButton _straight90 = new RadioButton { Text = "Straight-90", AutoSize = true };
        private readonly RadioButton _leftL = new RadioButton { Text = "Left-L", AutoSize = true };
        private readonly RadioButton _rightL = new RadioButton { Text = "Right-L", AutoSize = true };
        private readonly RadioButton _sideLeft = new RadioButton { Text = "Left", AutoSize = true };
        private readonly RadioButton _sideRight = new RadioButton { Text = "Right", AutoSize = true };
        /// <summary>
        /// Each feet box has two decimal places and quarter-foot steps. The offset alone allows
        /// negative values.
        /// </summary>
        private readonly NumericUpDown _sideShift = Feet(0, 100);
        private readonly NumericUpDown _offset = Feet(-100, 100);
        private readonly NumericUpDown _rise = Feet(0, 100);
        private readonly CheckBox _autoOffsetDuplicates = new CheckBox { Text = "Offset duplicate runs by (ft)", AutoSize = true };
        private readonly NumericUpDown _duplicateOffset = Feet(0, 10);
        private readonly CheckBox _parallel = new CheckBox { Text = "Parallel conduits", AutoSize = true };
        /// <summary>
        /// Allows 1 to 20 conduits, starting at 2. ApplyDefaults clamps stored counts into this
        /// range.
        /// </summary>
        private readonly NumericUpDown _parallelCount = new NumericUpDown { Minimum = 1, Maximum = 20, Value = 2, Width = 60 };
        private readonly NumericUpDown _parallelSpacing = Feet(0, 10);
        private readonly ComboBox _parallelSide = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox _colorByCircuit = new CheckBox { Text = "Colour by circuit", AutoSize = true };
        private readonly CheckBox _use277 = new CheckBox { Text = "277 V palette", AutoSize = true };
        private readonly CheckBox _fullBoat = new CheckBox { Text = "Strict Full Boat", AutoSize = true };
        private readonly ComboBox _routeMethod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _zoneSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckedListBox _zones = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };

        /// <summary>
        /// Maps a conduit type name to its trade sizes. A null lookup passed to SetTradeSizeLookup
        /// becomes an empty dictionary with the default, case-sensitive comparer; a passed
        /// dictionary keeps whatever comparer it has.
        /// </summary>
        private Dictionary<string, List<string>> _tradeSizeLookup = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
        private List<RoutingZone> _drawnZones = new List<RoutingZone>();
        /// <summary>
        /// Filled from RoomZoneProvider the first time the Rooms/Spaces source is listed. Nothing
        /// here clears it afterwards.
        /// </summary>
        private List<RoutingZone> _roomZones;
        /// <summary>
        /// The current detection view. Picking a candidate rewrites its panel, circuit and selected
        /// index in place.
        /// </summary>
        private CircuitDetectionView _detection;
        private DeviceCategoryView _categoryView;
        /// <summary>
        /// True while code changes controls, so the change handlers skip refreshes and count
        /// updates.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Raised when panels, category, parameter mode, linked-model use, auto-detection or the
        /// chosen candidate change, and by the Refresh button.
        /// </summary>
        public event EventHandler RefreshRequested;
        /// <summary>
        /// Raised after circuit ticks change, by Update Counts and when Strict Full Boat is
        /// toggled.
        /// </summary>
        public event EventHandler CircuitsSelectionChanged;

        /// <summary>Rooms/Spaces as zones, asked for only when that zone source is chosen.</summary>
        public Func<List<RoutingZone>> RoomZoneProvider { get; set; }

        /// <summary>
        /// The lists are filled and their initial selections made before WireEvents runs, so none
        /// of these assignments raise events.
        /// </summary>
        public PanelToDeviceRoutingForm(IEnumerable<string> panelNames)
        {
            Text = "ConduitRouteIQ — Route Conduit";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 640);

            // The category list follows the order of SupportedEndpointCategoryCatalog.All.
            // IsCategory relies on this to index the catalog by the selected position.
            _category.Items.AddRange(SupportedEndpointCategoryCatalog.All.Select(c => (object)c.DisplayName).ToArray());
            _sort.Items.AddRange(new object[] { "Proximity (nearest neighbor)", "Room, then proximity" });
            _parallelSide.Items.AddRange(new object[] { "Centered", "All right", "All left" });
            // The item order must match RouteMethod and ZoneSource, because RouteThroughZones and
            // FillZones compare selected indices with those enum values.
            _routeMethod.Items.AddRange(new object[] { "Shape (Straight-90 / L)", "Route Through Zones" });
            _zoneSource.Items.AddRange(new object[] { "Drawn zones", "Rooms/Spaces" });
            _sort.SelectedIndex = 0;
            _parallelSide.SelectedIndex = 0;
            _routeMethod.SelectedIndex = 0;
            _zoneSource.SelectedIndex = 0;
            _straight90.Checked = true;
            _sideRight.Checked = true;
            // Setting one radio button of each group here makes it the default. Radio buttons
            // sharing a parent uncheck each other once Place puts them in one row panel.
            _sharedParams.Checked = true;

            // The panel list is empty at this point, so no earlier ticks can carry over; the names
            // are simply added, sorted.
            SetPanelNames(panelNames);
            BuildLayout();
            WireEvents();
        }

        // ---- what the command reads ---------------------------------------------------------------

        public List<string> SelectedPanelNames => _panels.CheckedItems.Cast<string>().ToList();
        /// <summary>
        /// Null when no panel is ticked.
        /// </summary>
        public string SelectedPanelName => SelectedPanelNames.FirstOrDefault();
        public string SelectedConduitTypeName => _conduitType.SelectedItem as string;
        /// <summary>
        /// Null-conditional, so a null Text gives null rather than throwing.
        /// </summary>
        public string SelectedTradeSizeText => _tradeSize.Text?.Trim();
        public List<string> SelectedCircuits => _circuits.CheckedItems.Cast<string>().ToList();
        public string SelectedLinkName => _links.SelectedItem as string;
        public bool UseStraight90 => _straight90.Checked;
        public bool RightOption => _rightL.Checked;
        public bool LeftOption => _leftL.Checked;
        public bool RouteSideLeft => _sideLeft.Checked;
        public bool RouteSideRight => _sideRight.Checked;
        public double RouteSideShiftFeet => (double)_sideShift.Value;
        public double OffsetFeet => (double)_offset.Value;
        public double RiseFeet => (double)_rise.Value;
        public bool AutoOffsetDuplicateRuns => _autoOffsetDuplicates.Checked;
        public double DuplicateOffsetFeet => (double)_duplicateOffset.Value;
        public bool UseParallelConduits => _parallel.Checked;
        public int ParallelCount => (int)_parallelCount.Value;
        public double ParallelSpacingFeet => (double)_parallelSpacing.Value;
        public int ParallelSideModeIndex => _parallelSide.SelectedIndex;
        public bool ColorByCircuit => _colorByCircuit.Checked;
        public bool Use277Palette => _use277.Checked;
        public bool FullBoat => _fullBoat.Checked;
        public bool UseNativeParams => _nativeParams.Checked;
        public bool UseCompanySharedParams => _sharedParams.Checked;
        /// <summary>
        /// Needs both the checkbox and a selected link; a ticked box with no link reads as false.
        /// </summary>
        public bool UseLinkedModel => _useLink.Checked && _links.SelectedItem != null;
        public int SortModeIndex => _sort.SelectedIndex;
        public int DeviceCategoryIndex => _category.SelectedIndex;
        public int EffectiveDeviceCategoryIndex => DeviceCategoryIndex;
        /// <summary>
        /// Each of these compares the catalog entry at the selected category index with one Revit
        /// built-in category, and gives false when nothing is selected.
        /// </summary>
        public bool UseLightingDevices => IsCategory(Autodesk.Revit.DB.BuiltInCategory.OST_LightingDevices);
        public bool UseElectricalEquipment => IsCategory(Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment);
        public bool UseMechanicalEquipment => IsCategory(Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment);
        public bool UsePlumbingEquipment => IsCategory(Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures);
        public bool AutoDetectCircuitEnabled => _autoDetect.Checked;
        /// <summary>False while automatic detection is on and has not resolved one device category.</summary>
        public bool CanCreateRoutes => !_autoDetect.Checked || (_categoryView != null && _categoryView.Outcome == DeviceCategoryOutcome.Detected);
        public int RouteMethodIndex => _routeMethod.SelectedIndex;
        /// <summary>
        /// Index 1 of the route method list, the "Route Through Zones" entry, must equal
        /// (int)RouteMethod.Zones.
        /// </summary>
        public bool RouteThroughZones => _routeMethod.SelectedIndex == (int)RouteMethod.Zones;
        public int ZoneSourceIndex => _zoneSource.SelectedIndex;
        /// <summary>The checked zones' ids, in list order (the route order).</summary>
        public IReadOnlyList<string> SelectedZoneIds => _zones.CheckedItems.Cast<ZoneItem>().Select(z => z.Zone.Id).ToList();

        /// <summary>
        /// Returns every circuit item with its tick, in list order, including typed group tokens
        /// and unticked items.
        /// </summary>
        public List<CircuitGroup> SnapshotCircuits()
        {
            var list = new List<CircuitGroup>();
            for (int i = 0; i < _circuits.Items.Count; i++)
                list.Add(new CircuitGroup { Token = (string)_circuits.Items[i], Checked = _circuits.GetItemChecked(i) });
            return list;
        }

        // ---- what the command sets ----------------------------------------------------------------

        public void SetPanelNames(IEnumerable<string> panelNames)
        {
            // Ticks are carried over by name, ignoring case, so a panel that survives a refill
            // stays ticked.
            var checkedNames = new HashSet<string>(SelectedPanelNames, StringComparer.CurrentCultureIgnoreCase);
            // A null sequence gives an empty list. Names are sorted so that comparing with the
            // current items detects an unchanged list.
            var names = (panelNames ?? Enumerable.Empty<string>()).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (names.SequenceEqual(_panels.Items.Cast<string>())) return;   // refilling under a click undoes that click's check (Mono)
            Refill(_panels, names, checkedNames);
        }

        /// <summary>
        /// Clearing drops the selected link. The checkbox keeps its state but is disabled when no
        /// links exist.
        /// </summary>
        public void SetLinks(IEnumerable<string> linkTitles)
        {
            _links.Items.Clear();
            foreach (var t in linkTitles ?? Enumerable.Empty<string>()) _links.Items.Add(t);
            _useLink.Enabled = _links.Items.Count > 0;
        }

        /// <summary>
        /// Clearing resets the selection to -1, so whenever any types are given the first one is
        /// selected. That raises SelectedIndexChanged, which loads that type's trade sizes, so
        /// SetTradeSizeLookup must already have been called.
        /// </summary>
        public void SetConduitTypes(IEnumerable<string> typeNames)
        {
            _conduitType.Items.Clear();
            foreach (var t in typeNames ?? Enumerable.Empty<string>()) _conduitType.Items.Add(t);
            if (_conduitType.Items.Count > 0 && _conduitType.SelectedIndex < 0) _conduitType.SelectedIndex = 0;
        }

        /// <summary>
        /// Only stores the lookup. The sizes shown change the next time the conduit type selection
        /// changes.
        /// </summary>
        public void SetTradeSizeLookup(Dictionary<string, List<string>> lookup)
        {
            _tradeSizeLookup = lookup ?? new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Keeps the current size when the new list has it. Otherwise it selects the first size.
        /// Example: "3/4\"" stays selected when the new type offers it, and falls back to the first
        /// entry when it does not.
        /// </summary>
        public void SetTradeSizes(IEnumerable<string> sizes)
        {
            string keep = _tradeSize.Text;
            _tradeSize.Items.Clear();
            foreach (var s in sizes ?? Enumerable.Empty<string>()) _tradeSize.Items.Add(s);
            // FindStringExact ignores case, so "3/4\"" matches "3/4\"" regardless of letter case.
            int i = _tradeSize.FindStringExact(keep ?? "");
            if (i >= 0) _tradeSize.SelectedIndex = i;
            else if (_tradeSize.Items.Count > 0) _tradeSize.SelectedIndex = 0;
        }

        /// <summary>
        /// Restores saved choices under _loading, so none of them raise a refresh. The order
        /// matters: the conduit type is set before the trade size, because the type's change
        /// handler reloads the size list.
        /// </summary>
        public void ApplyDefaults(string selectedPanelName, string conduitTypeName, string tradeSizeText,
            bool useStraight90, bool rightOption, bool leftOption, bool routeSideLeft, bool routeSideRight,
            double routeSideShiftFeet, double offsetFeet, double riseFeet, bool autoOffsetDuplicateRuns,
            double duplicateOffsetFeet, bool useParallelConduits, int parallelCount, double parallelSpacingFeet,
            int parallelSideModeIndex, bool colorByCircuit, bool use277Palette, bool fullBoat, bool useNativeParams,
            bool useCompanySharedParams, bool useLinkedModel, string selectedLinkName)
        {
            // Reset in finally, so an exception cannot leave the form ignoring its events.
            _loading = true;
            try
            {
                int p = _panels.FindStringExact(selectedPanelName ?? "");
                // Adds a tick and clears none. The Shown handler later raises one refresh when any
                // panel is ticked.
                if (p >= 0) _panels.SetItemChecked(p, true);
                int t = _conduitType.FindStringExact(conduitTypeName ?? "");
                if (t >= 0) _conduitType.SelectedIndex = t;
                // A size missing from the list is typed into the box, so SelectedTradeSizeText
                // still returns it. A blank saved size leaves the current selection.
                int s = _tradeSize.FindStringExact(tradeSizeText ?? "");
                if (s >= 0) _tradeSize.SelectedIndex = s;
                else if (!string.IsNullOrWhiteSpace(tradeSizeText)) _tradeSize.Text = tradeSizeText;

                // Left-L wins over Right-L, and Straight-90 is used when neither is set.
                if (leftOption) _leftL.Checked = true;
                else if (rightOption) _rightL.Checked = true;
                else _straight90.Checked = true;
                if (routeSideLeft) _sideLeft.Checked = true;
                else _sideRight.Checked = true;
                SetFeet(_sideShift, routeSideShiftFeet);
                SetFeet(_offset, offsetFeet);
                SetFeet(_rise, riseFeet);
                _autoOffsetDuplicates.Checked = autoOffsetDuplicateRuns;
                SetFeet(_duplicateOffset, duplicateOffsetFeet);
                _parallel.Checked = useParallelConduits;
                // Example: a saved count of 0 becomes 1, and 50 becomes 20.
                _parallelCount.Value = Math.Max(_parallelCount.Minimum, Math.Min(_parallelCount.Maximum, parallelCount));
                SetFeet(_parallelSpacing, parallelSpacingFeet);
                _parallelSide.SelectedIndex = parallelSideModeIndex >= 0 && parallelSideModeIndex < _parallelSide.Items.Count ? parallelSideModeIndex : 0;
                _colorByCircuit.Checked = colorByCircuit;
                _use277.Checked = use277Palette;
                _fullBoat.Checked = fullBoat;
                if (useNativeParams) _nativeParams.Checked = true;
                else _sharedParams.Checked = true;
                // The linked-model option is restored only when the saved link title is in the
                // list. A link that no longer exists turns the option off.
                int l = _links.FindStringExact(selectedLinkName ?? "");
                if (l >= 0) _links.SelectedIndex = l;
                // Reached only after the shown lists have their final values.
                _useLink.Checked = useLinkedModel && l >= 0;
            }
            finally { _loading = false; }
            // Runs outside the _loading block, because it only enables and disables controls.
            UpdateEnabled();
        }

        /// <summary>
        /// Out-of-range indices fall back to the first entry. _loading keeps the category change
        /// from raising a refresh.
        /// </summary>
        public void ApplySortAndCategoryDefaults(int sortModeIndex, int deviceCategoryIndex)
        {
            _loading = true;
            _sort.SelectedIndex = sortModeIndex >= 0 && sortModeIndex < _sort.Items.Count ? sortModeIndex : 0;
            _category.SelectedIndex = deviceCategoryIndex >= 0 && deviceCategoryIndex < _category.Items.Count ? deviceCategoryIndex : 0;
            _loading = false;
        }

        /// <summary>
        /// An out-of-range route method or zone source falls back to the first entry.
        /// </summary>
        public void ApplyZoneDefaults(int routeMethodIndex, int zoneSourceIndex)
        {
            _loading = true;
            _routeMethod.SelectedIndex = routeMethodIndex >= 0 && routeMethodIndex < _routeMethod.Items.Count ? routeMethodIndex : 0;
            _zoneSource.SelectedIndex = zoneSourceIndex >= 0 && zoneSourceIndex < _zoneSource.Items.Count ? zoneSourceIndex : 0;
            _loading = false;
            // The zone source handler skips its work while _loading is set, so the zone list is
            // filled here explicitly. With Rooms/Spaces selected, this may call RoomZoneProvider.
            FillZones();
            UpdateEnabled();
        }

        /// <summary>
        /// Replaces the drawn zones and refills the list. Refilling clears existing zone ticks,
        /// even while Rooms/Spaces is the source shown.
        /// </summary>
        public void SetAvailableDrawnZones(IEnumerable<RoutingZone> zones)
        {
            _drawnZones = (zones ?? Enumerable.Empty<RoutingZone>()).ToList();
            FillZones();
        }

        /// <summary>The circuit found on the selected devices: checks its panel, and its circuit once the list is filled.</summary>
        public void SetCircuitDetection(CircuitDetectionView view)
        {
            // _loading stops the auto-detect checkbox and the candidate list from raising a
            // refresh while they are set.
            _detection = view;
            _loading = true;
            // A null view turns auto-detection off.
            _autoDetect.Checked = view != null && view.AutoDetectEnabled;
            _candidates.Items.Clear();
            // A single candidate needs no choice, so the list stays hidden.
            _candidates.Visible = view != null && view.Candidates.Count > 1;
            if (view != null)
                foreach (var row in view.Candidates)
                    _candidates.Items.Add(row.Panel + " / " + row.CircuitNumber + (row.SystemType != null ? " (" + row.SystemType + ")" : ""));
            // Only reached when a view is present. A view index of -1 selects the first candidate.
            if (_candidates.Items.Count > 1) _candidates.SelectedIndex = Math.Max(0, view.SelectedIndex);
            _loading = false;

            // With no panel to show, only the message is displayed and no panel is ticked.
            if (view == null || view.Status == CircuitDetectionStatus.None || string.IsNullOrWhiteSpace(view.PanelName))
            {
                _circuitDetection.Text = "Circuit: " + (view?.Message ?? "No assigned circuit found.");
                return;
            }
            // May untick every panel but the detected one when auto-detection is on.
            ShowDetectedCircuit();
        }

        /// <summary>
        /// Stored for CanCreateRoutes, which only allows routing under auto-detection after a
        /// Detected outcome.
        /// </summary>
        public void SetDeviceCategoryDetection(DeviceCategoryView view)
        {
            _categoryView = view;
            // With auto-detection off, the label is cleared and the category selection is left
            // alone.
            if (view == null || !view.AutoDetectEnabled) { _categoryDetection.Text = ""; return; }
            switch (view.Outcome)
            {
                // Only a Detected outcome changes the selection, and it does so under _loading so
                // no refresh is raised. An index outside the list keeps the current category.
                case DeviceCategoryOutcome.Detected:
                    _loading = true;
                    if (view.DeviceCategoryIndex >= 0 && view.DeviceCategoryIndex < _category.Items.Count)
                        _category.SelectedIndex = view.DeviceCategoryIndex;
                    _loading = false;
                    _categoryDetection.Text = "Detected: " + view.DetectedDisplay;
                    break;
                case DeviceCategoryOutcome.Ambiguous:
                    _categoryDetection.Text = "Several categories: " + string.Join(", ", view.FoundDisplays);
                    break;
                default:
                    _categoryDetection.Text = "No device category detected.";
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the circuit list from the given circuits and keeps existing ticks by name.
        /// </summary>
        public void SetCircuits(IEnumerable<string> circuits)
        {
            var checkedTokens = new HashSet<string>(SelectedCircuits, StringComparer.CurrentCultureIgnoreCase);
            // The detected circuit is ticked only when auto-detection is on and its panel is among
            // the ticked panels.
            if (_detection != null && _detection.AutoDetectEnabled && !string.IsNullOrWhiteSpace(_detection.CircuitNumber) &&
                SelectedPanelNames.Contains(_detection.PanelName ?? "", StringComparer.CurrentCultureIgnoreCase))
                checkedTokens.Add(_detection.CircuitNumber.Trim());
            // Ticked tokens containing a comma are added back even if the new list lacks them.
            // Unticked group tokens are dropped.
            var tokens = (circuits ?? Enumerable.Empty<string>()).ToList();
            // grouped tokens typed by the user stay in the list
            tokens.AddRange(checkedTokens.Where(t => t.Contains(",") && !tokens.Contains(t)));
            // Sorted by leading number, then by text. Example: "10", "2", "1,3", "A1" have keys
            // 10, 2, 1 and int.MaxValue, so they list as "1,3", "2", "10", "A1".
            Refill(_circuits, tokens.OrderBy(CircuitSortKey).ThenBy(t => t, StringComparer.CurrentCultureIgnoreCase), checkedTokens);
        }

        /// <summary>
        /// Null clears the panel. Missing cache and refresh times are left out rather than shown as
        /// zero.
        /// </summary>
        public void SetDiagnostics(RoutingRefreshDiagnostics d)
        {
            if (d == null) { _diagnostics.Text = ""; return; }
            _diagnostics.Text =
                "Parameter: " + (d.ParameterName ?? "—") + "\n" +
                "Panels found: " + d.PanelsFound + "   Devices scanned: " + d.VisibleDevicesScanned +
                "   with parameter: " + d.DevicesWithParameter + "   matching: " + d.MatchingDevices + "\n" +
                "Native: " + d.NativeParameterDeviceCount + "   Shared: " + d.SharedParameterDeviceCount +
                "   Skipped: " + d.SkippedDevices +
                (d.SkippedReasonCounts != null && d.SkippedReasonCounts.Count > 0
                    ? " (" + string.Join(", ", d.SkippedReasonCounts.Select(kv => kv.Key + ": " + kv.Value)) + ")" : "") + "\n" +
                "Cache: " + d.CacheStatus +
                (d.CacheBuildTime.HasValue ? " in " + (int)d.CacheBuildTime.Value.TotalMilliseconds + " ms" : "") +
                (d.RefreshDuration.HasValue ? "   Refresh: " + (int)d.RefreshDuration.Value.TotalMilliseconds + " ms" : "");
        }

        /// <summary>
        /// A non-empty hint adds a second line and turns the label red.
        /// </summary>
        public void SetMatchCount(int count, string hint)
        {
            _matchCount.Text = "Matching devices: " + count + (string.IsNullOrEmpty(hint) ? "" : "\n" + hint);
            _matchCount.ForeColor = string.IsNullOrEmpty(hint) ? SystemColors.ControlText : Color.DarkRed;
        }

        /// <summary>
        /// Update repaints the label at once, so the text shows even while the UI thread stays busy
        /// routing.
        /// </summary>
        public void SetLiveStatus(string text)
        {
            _liveStatus.Text = text ?? "";
            _liveStatus.Update();
        }

        // ---- layout and events --------------------------------------------------------------------

        private void BuildLayout()
        {
            // The Refresh button raises RefreshRequested and Update Counts raises
            // CircuitsSelectionChanged, both directly.
            var refresh = new Button { Text = "Refresh", Width = 90, Height = 26 };
            var updateCounts = new Button { Text = "Update Counts", Width = 110, Height = 26 };
            var addGroup = new Button { Text = "Add", Width = 50, Height = 24 };
            // Its DialogResult closes the dialog with OK. The command then reads the properties;
            // the form checks nothing first.
            var ok = new Button { Text = "Route", Width = 90, Height = 28, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
            refresh.Click += (s, e) => RaiseRefresh();
            updateCounts.Click += (s, e) => CircuitsSelectionChanged?.Invoke(this, EventArgs.Empty);
            addGroup.Click += (s, e) => AddGroupToken();

            _panels.Name = "panels";
            _circuits.Name = "circuits";
            _groupToken.Name = "groupToken";
            _conduitType.Name = "conduitType";
            _tradeSize.Name = "tradeSize";
            _parallelCount.Name = "parallelCount";
            _conduitType.Width = _tradeSize.Width = 200;
            _category.Width = 230;
            _sort.Width = 230;
            _links.Width = 200;
            _routeMethod.Width = _zoneSource.Width = 200;
            _parallelSide.Width = 100;

            // Uses fixed pixel positions inside two group boxes. Place lays out rows of controls;
            // At positions single controls.
            var left = new GroupBox { Text = "Panels and circuits", Left = 10, Top = 8, Width = 430, Height = 586 };
            Place(left, 12, 22, _useLink, _links);
            Place(left, 12, 50, new Label { Text = "Device Category", AutoSize = true }, _category);
            left.Controls.Add(At(_autoDetect, 12, 78));
            left.Controls.Add(At(_categoryDetection, 12, 100, 406, 18));
            Place(left, 12, 122, new Label { Text = "Parameter Mode", AutoSize = true }, _nativeParams, _sharedParams);
            Place(left, 12, 150, new Label { Text = "Sort", AutoSize = true }, _sort);
            left.Controls.Add(At(new Label { Text = "Panels", AutoSize = true }, 12, 180));
            left.Controls.Add(At(_panels, 12, 198, 150, 200));
            left.Controls.Add(At(new Label { Text = "Circuits", AutoSize = true }, 172, 180));
            left.Controls.Add(At(_circuits, 172, 198, 246, 200));
            left.Controls.Add(At(new Label { Text = "Group (e.g. 1,3)", AutoSize = true }, 172, 408));
            left.Controls.Add(At(_groupToken, 276, 405, 84, 22));
            left.Controls.Add(At(addGroup, 366, 404));
            left.Controls.Add(At(refresh, 12, 404));
            left.Controls.Add(At(updateCounts, 12, 434));
            left.Controls.Add(At(_circuitDetection, 12, 466, 406, 18));
            left.Controls.Add(At(_candidates, 12, 486, 300, 24));
            left.Controls.Add(At(_matchCount, 172, 434, 246, 32));
            left.Controls.Add(At(_liveStatus, 12, 514, 406, 16));
            left.Controls.Add(At(_diagnostics, 12, 530, 406, 54));

            var right = new GroupBox { Text = "Conduit", Left = 450, Top = 8, Width = 440, Height = 586 };
            Place(right, 12, 22, new Label { Text = "Conduit type", Width = 160 }, _conduitType);
            Place(right, 12, 52, new Label { Text = "Trade size", Width = 160 }, _tradeSize);
            Place(right, 12, 84, new Label { Text = "Shape", Width = 160 }, _straight90, _leftL, _rightL);
            Place(right, 12, 112, new Label { Text = "Side shift (ft)", Width = 160 }, _sideShift, _sideLeft, _sideRight);
            Place(right, 12, 142, new Label { Text = "Offset above panel (ft)", Width = 160 }, _offset);
            Place(right, 12, 172, new Label { Text = "Max vertical transition (ft)", Width = 160 }, _rise);
            Place(right, 12, 204, _autoOffsetDuplicates, _duplicateOffset);
            Place(right, 12, 236, _parallel, new Label { Text = "Count", AutoSize = true }, _parallelCount);
            Place(right, 30, 264, new Label { Text = "Spacing (ft)", AutoSize = true }, _parallelSpacing, _parallelSide);
            Place(right, 12, 296, _colorByCircuit, _use277);
            Place(right, 12, 324, _fullBoat);
            Place(right, 12, 358, new Label { Text = "Route method", Width = 100 }, _routeMethod);
            Place(right, 12, 388, new Label { Text = "Zone source", Width = 100 }, _zoneSource);
            right.Controls.Add(At(new Label { Text = "Zones (checked, in list order)", AutoSize = true }, 12, 418));
            right.Controls.Add(At(_zones, 12, 436, 416, 140));
            Controls.Add(left);
            Controls.Add(right);
            Controls.Add(At(ok, 700, 604));
            Controls.Add(At(cancel, 800, 604));
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void WireEvents()
        {
            // ItemCheck fires before the tick changes, so the refresh is posted and runs once the
            // new state is visible.
            _panels.ItemCheck += (s, e) => { if (!_loading) BeginInvokeRefresh(); };
            // The handle check guards BeginInvoke, which needs a window handle. Ticks made before
            // the form is shown raise nothing.
            _circuits.ItemCheck += (s, e) =>
            {
                if (_loading || !IsHandleCreated) return;
                BeginInvoke((Action)(() => CircuitsSelectionChanged?.Invoke(this, EventArgs.Empty)));
            };
            // These changes can alter which panels and devices match, so they ask the command for
            // a full refresh.
            _category.SelectedIndexChanged += (s, e) => { if (!_loading) RaiseRefresh(); };
            // Each radio pair fires CheckedChanged for both buttons. Only the newly checked one
            // refreshes, so a switch refreshes once.
            _nativeParams.CheckedChanged += (s, e) => { if (!_loading && _nativeParams.Checked) RaiseRefresh(); };
            _sharedParams.CheckedChanged += (s, e) => { if (!_loading && _sharedParams.Checked) RaiseRefresh(); };
            _useLink.CheckedChanged += (s, e) => { UpdateEnabled(); if (!_loading) RaiseRefresh(); };
            // A link change matters only while the linked model is in use.
            _links.SelectedIndexChanged += (s, e) => { if (!_loading && _useLink.Checked) RaiseRefresh(); };
            _autoDetect.CheckedChanged += (s, e) => { if (!_loading) RaiseRefresh(); };
            // Toggling Strict Full Boat only updates the counts.
            _fullBoat.CheckedChanged += (s, e) => { if (!_loading) CircuitsSelectionChanged?.Invoke(this, EventArgs.Empty); };
            // Not gated by _loading, so a conduit type set from code reloads the trade sizes too.
            // Types missing from the lookup keep the current sizes.
            _conduitType.SelectedIndexChanged += (s, e) =>
            {
                if (SelectedConduitTypeName != null && _tradeSizeLookup.TryGetValue(SelectedConduitTypeName, out var sizes))
                    SetTradeSizes(sizes);
            };
            // Copies the chosen candidate into the detection view, shows it, which may tick its
            // panel, then refreshes.
            _candidates.SelectedIndexChanged += (s, e) =>
            {
                if (_loading || _detection == null || _candidates.SelectedIndex < 0) return;
                // Safe because _candidates is filled from the same Candidates list, in the same
                // order.
                var row = _detection.Candidates[_candidates.SelectedIndex];
                _detection.SelectedIndex = _candidates.SelectedIndex;
                _detection.PanelName = row.Panel;
                _detection.CircuitNumber = row.CircuitNumber;
                _detection.SystemTypeDisplay = row.SystemType;
                _detection.LoadClassification = row.LoadClassification;
                ShowDetectedCircuit();
                RaiseRefresh();
            };
            _parallel.CheckedChanged += (s, e) => UpdateEnabled();
            _autoOffsetDuplicates.CheckedChanged += (s, e) => UpdateEnabled();
            _colorByCircuit.CheckedChanged += (s, e) => UpdateEnabled();
            _routeMethod.SelectedIndexChanged += (s, e) => UpdateEnabled();
            _zoneSource.SelectedIndexChanged += (s, e) => { if (!_loading) FillZones(); };
            // Defaults apply a panel tick without raising anything, so a single refresh when the
            // dialog first appears loads its circuits.
            Shown += (s, e) => { if (_panels.CheckedItems.Count > 0) RaiseRefresh(); };
        }

        /// <summary>
        /// Writes the detected circuit label, marking the Multiple status so the user knows to
        /// choose a candidate.
        /// </summary>
        private void ShowDetectedCircuit()
        {
            _circuitDetection.Text = "Circuit: " + _detection.PanelName + " / " + _detection.CircuitNumber +
                (string.IsNullOrWhiteSpace(_detection.SystemTypeDisplay) ? "" : " (" + _detection.SystemTypeDisplay + ")") +
                (_detection.Status == CircuitDetectionStatus.Multiple ? " — several circuits, choose one" : "");
            // Only auto-detection changes the panel ticks.
            if (!_detection.AutoDetectEnabled) return;
            int p = _panels.FindStringExact(_detection.PanelName ?? "");
            if (p < 0) return;
            _loading = true;
            // Leaves the detected panel as the only ticked one, under _loading so the per-item
            // ItemCheck events raise no refreshes.
            for (int i = 0; i < _panels.Items.Count; i++) _panels.SetItemChecked(i, i == p);
            _loading = false;
        }

        /// <summary>
        /// Without a handle, the refresh is dropped instead of posted.
        /// </summary>
        private void BeginInvokeRefresh()
        {
            if (IsHandleCreated) BeginInvoke((Action)RaiseRefresh);
        }

        private void RaiseRefresh() => RefreshRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Adds a typed group such as "1,3" as a circuit item and ticks it. Blank input does
        /// nothing.
        /// </summary>
        private void AddGroupToken()
        {
            string token = (_groupToken.Text ?? "").Trim();
            if (token.Length == 0) return;
            // FindStringExact ignores case, so retyping an existing token ticks that item instead
            // of adding a duplicate.
            int i = _circuits.FindStringExact(token);
            if (i < 0) i = _circuits.Items.Add(token);
            // _loading is false here, so this tick posts CircuitsSelectionChanged.
            _circuits.SetItemChecked(i, true);
            _groupToken.Clear();
        }

        /// <summary>
        /// Rebuilds the zone list from the current source. Zone ticks do not survive the rebuild.
        /// </summary>
        private void FillZones()
        {
            IEnumerable<RoutingZone> zones = _drawnZones;
            if (_zoneSource.SelectedIndex == (int)ZoneSource.RoomsSpaces)
            {
                // The provider is called only once a result is stored. While it is null, nothing
                // is requested and the list stays empty.
                if (_roomZones == null && RoomZoneProvider != null) _roomZones = RoomZoneProvider();
                zones = _roomZones ?? new List<RoutingZone>();
            }
            // Items are shown in source order, which sets the default route order for
            // SelectedZoneIds.
            _zones.Items.Clear();
            foreach (var z in zones) _zones.Items.Add(new ZoneItem(z));
        }

        /// <summary>
        /// Enables each dependent control only while its controlling option is on. Values are kept,
        /// not cleared.
        /// </summary>
        private void UpdateEnabled()
        {
            _links.Enabled = _useLink.Checked;
            _duplicateOffset.Enabled = _autoOffsetDuplicates.Checked;
            _parallelCount.Enabled = _parallelSpacing.Enabled = _parallelSide.Enabled = _parallel.Checked;
            _use277.Enabled = _colorByCircuit.Checked;
            _zoneSource.Enabled = _zones.Enabled = RouteThroughZones;
        }

        /// <summary>
        /// Indexes the catalog with the list position, which holds because the list was filled from
        /// the catalog in order.
        /// </summary>
        private bool IsCategory(Autodesk.Revit.DB.BuiltInCategory category)
        {
            int i = _category.SelectedIndex;
            return i >= 0 && SupportedEndpointCategoryCatalog.All[i].Category == category;
        }

        /// <summary>
        /// Sort key for circuit tokens, taken from the leading digits. Example: "12A" gives 12;
        /// "A1" and "" give int.MaxValue.
        /// </summary>
        private static int CircuitSortKey(string token)
        {
            var digits = new string((token ?? "").TakeWhile(char.IsDigit).ToArray());
            // Digits too many for an int fail to parse and sort last, like tokens that start with
            // no digit.
            return int.TryParse(digits, out int n) ? n : int.MaxValue;
        }

        /// <summary>
        /// Replaces all items, ticking those found in checkedItems using that collection's own
        /// comparer. Both callers pass case-insensitive sets.
        /// </summary>
        private void Refill(CheckedListBox list, IEnumerable<string> items, ICollection<string> checkedItems)
        {
            // The earlier value is restored rather than cleared, so a call made inside another
            // _loading block does not end it early.
            bool was = _loading;
            _loading = true;
            list.Items.Clear();
            // Case-insensitive duplicates collapse to their first spelling.
            foreach (var item in items.Distinct(StringComparer.CurrentCultureIgnoreCase))
                list.Items.Add(item, checkedItems.Contains(item));
            _loading = was;
        }

        /// <summary>
        /// Builds a feet box with a whole-number range, two decimals and quarter-foot steps.
        /// </summary>
        private static NumericUpDown Feet(int min, int max) =>
            new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = 2, Increment = 0.25m, Width = 70 };

        /// <summary>
        /// Example: an offset of -150 becomes -100, and a rise of 250 becomes 100.
        /// </summary>
        private static void SetFeet(NumericUpDown box, double feet) =>
            box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, (decimal)feet));

        /// <summary>
        /// A width or height of -1 (the default) or 0 keeps the control's current size.
        /// </summary>
        private static Control At(Control c, int left, int top, int width = -1, int height = -1)
        {
            c.Left = left;
            c.Top = top;
            if (width > 0) c.Width = width;
            if (height > 0) c.Height = height;
            return c;
        }

        /// <summary>Controls side by side on one row.</summary>
        private static void Place(Control parent, int left, int top, params Control[] row)
        {
            // The row panel sizes itself to its controls and does not wrap, so the row stays on
            // one line.
            var flow = new FlowLayoutPanel
            {
                Left = left, Top = top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty
            };
            foreach (var c in row)
            {
                // Input boxes sit at the row top. Labels, check boxes and radio buttons are pushed
                // down 3 px relative to them, and every control gets 8 px of space on its right.
                c.Margin = new Padding(0, c is ComboBox || c is NumericUpDown || c is TextBox ? 0 : 3, 8, 0);
                flow.Controls.Add(c);
            }
            parent.Controls.Add(flow);
        }

        /// <summary>
        /// Wraps a zone for the list; SelectedZoneIds reads Zone.Id back from checked items.
        /// </summary>
        private sealed class ZoneItem
        {
            public readonly RoutingZone Zone;
            public ZoneItem(RoutingZone zone) { Zone = zone; }
            /// <summary>
            /// Shows the zone's name, or its id when the name is null.
            /// </summary>
            public override string ToString() => Zone.Name ?? Zone.Id;
        }
    }
}
