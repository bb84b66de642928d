/*
 * Collects the options for a circuit and conduit length report and turns them into a
 * LengthReportOptions through ToOptions. The panel and circuit lists come from the
 * LengthIQPanelData given to the constructor and from any refreshed data the status callback
 * returns. MergePanelData only ever adds to these lists. FillCircuits rebuilds the visible circuit
 * list from the ticked panels and keeps unticked circuits unticked. Update Counts passes the
 * current options to the callback on the UI thread and shows the returned counts in the status
 * label, while ApplyDefaults and SetInitialStatus preset the controls and the label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ConduitRouteIQ.Core.LengthReporting;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// LengthIQ options: scope, panels and circuits, length sources, phase, allowances, sheets and the
    /// workbook path. "Update Counts" asks the command for fresh counts (Shift+click: verbose log);
    /// the callback reads the model, so it runs here, on the UI thread, while the dialog is open.
    /// </summary>
    public sealed class LengthIQForm : Form
    {
        /// <summary>
        /// First entry of the phase combo. Index 0 means no phase filter, so ToOptions turns it
        /// into a null PhaseName.
        /// </summary>
        private const string AllPhases = "(all phases)";

        /// <summary>
        /// Receives the current options and a verbose flag, which is true on Shift+click. When this
        /// is null, Update Counts does nothing.
        /// </summary>
        private readonly Func<LengthReportOptions, bool, LengthIQStatusCounts> _computeStatus;
        /// <summary>
        /// Parent for the save-file dialog; when it is null, the form itself is used.
        /// </summary>
        private readonly IWin32Window _owner;

        /// <summary>
        /// The Name values on these controls are what the command tests look up with Controls.Find,
        /// so renaming one breaks them.
        /// </summary>
        private readonly ComboBox _scope = new ComboBox { Name = "Scope", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly CheckedListBox _panels = new CheckedListBox { Name = "Panels", CheckOnClick = true, Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly CheckedListBox _circuits = new CheckedListBox { Name = "Circuits", CheckOnClick = true, Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TextBox _circuitFilter = new TextBox { Width = 200 };
        private readonly CheckBox _physical = new CheckBox { Text = "Modeled conduit", AutoSize = true };
        private readonly CheckBox _circuit = new CheckBox { Text = "Electrical circuit length", AutoSize = true };
        private readonly CheckBox _estimated = new CheckBox { Text = "Estimated (panel to device)", AutoSize = true };
        private readonly CheckBox _fittings = new CheckBox { Text = "Conduit fittings", AutoSize = true };
        private readonly CheckBox _fabrication = new CheckBox { Text = "Fabrication parts", AutoSize = true };
        private readonly CheckBox _links = new CheckBox { Text = "Conduit in linked models", AutoSize = true };
        private readonly CheckBox _excludeDemolished = new CheckBox { Text = "Exclude demolished", AutoSize = true };
        private readonly ComboBox _phase = new ComboBox { Name = "Phase", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        /// <summary>
        /// Percent runs 0–500 and flat feet run 0–10000, both with one decimal. ApplyDefaults
        /// clamps into these ranges because NumericUpDown rejects a Value outside Minimum and
        /// Maximum.
        /// </summary>
        private readonly NumericUpDown _allowancePercent = new NumericUpDown { Minimum = 0, Maximum = 500, DecimalPlaces = 1, Width = 80 };
        private readonly NumericUpDown _allowanceFlat = new NumericUpDown { Minimum = 0, Maximum = 10000, DecimalPlaces = 1, Width = 80 };
        private readonly CheckBox _sheetSummary = new CheckBox { Text = "Circuit Summary", AutoSize = true };
        private readonly CheckBox _sheetTakeoff = new CheckBox { Text = "Material Takeoff", AutoSize = true };
        private readonly CheckBox _sheetQa = new CheckBox { Text = "QA Report", AutoSize = true };
        private readonly CheckBox _sheetDevices = new CheckBox { Text = "Device Detail", AutoSize = true };
        private readonly TextBox _outputPath = new TextBox { Name = "OutputPath", Dock = DockStyle.Fill };
        private readonly Label _status = new Label { Name = "Status", AutoSize = false, Dock = DockStyle.Fill };
        private readonly Button _update = new Button { Name = "UpdateCounts", Text = "Update Counts", AutoSize = true };
        private readonly Button _ok = new Button { Name = "Export", Text = "Export", DialogResult = DialogResult.OK, AutoSize = true };
        private readonly Button _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };

        /// <summary>
        /// Every panel merged so far, each with its known circuits. Keys match case-insensitively
        /// in the current culture, so "lp-a" and "LP-A" are one panel. Only MergePanelData adds to
        /// it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _circuitsByPanel =
            new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// True while MergePanelData changes the panel list, so the ItemCheck handler skips
        /// queueing FillCircuits. A single FillCircuits runs after the merge.
        /// </summary>
        private bool _filling;

        public LengthIQForm(LengthIQPanelData panelData, IList<string> phaseNames, string defaultOutputPath,
            IWin32Window owner, Func<LengthReportOptions, bool, LengthIQStatusCounts> computeStatus)
        {
            _owner = owner;
            _computeStatus = computeStatus;
            BuildUi();

            _scope.Items.AddRange(new object[] { "Entire Model", "Current View", "Current Selection" });
            _scope.SelectedIndex = 0;
            _phase.Items.Add(AllPhases);
            if (phaseNames != null) foreach (var name in phaseNames) _phase.Items.Add(name);
            _phase.SelectedIndex = 0;
            _outputPath.Text = defaultOutputPath ?? "";
            // New panels come in ticked, so on opening every panel is ticked and every circuit is
            // listed and ticked.
            MergePanelData(panelData);

            // ItemCheck is raised before the check state changes, so FillCircuits is posted with
            // BeginInvoke and runs once CheckedItems shows the new tick.
            _panels.ItemCheck += (s, e) => { if (!_filling) BeginInvoke((Action)FillCircuits); };
            // ModifierKeys is read at click time, so Shift+click asks the callback for a verbose
            // run.
            _update.Click += (s, e) => UpdateCounts((ModifierKeys & Keys.Shift) == Keys.Shift);
        }

        /// <summary>0 = Entire Model, 1 = Current View, 2 = Current Selection (the order of <see cref="LengthReportScope"/>).</summary>
        public int ScopeIndex => _scope.SelectedIndex < 0 ? 0 : _scope.SelectedIndex;

        public void SetInitialStatus(LengthIQStatusCounts counts) => ShowCounts(counts);

        /// <summary>
        /// A scope index outside 0–2 falls back to Entire Model. The allowances are clamped into
        /// each box's range, e.g. a percent of 600 becomes 500 and a flat of -5 becomes 0.
        /// </summary>
        public void ApplyDefaults(int scopeIndex, bool includePhysical, bool includeCircuit, bool includeEstimated,
            bool includeFittings, bool includeFabrication, bool includeLinks, bool excludeDemolished,
            double allowancePercent, double allowanceFlatFt,
            bool exportSummary, bool exportTakeoff, bool exportQa, bool exportDevices)
        {
            _scope.SelectedIndex = scopeIndex >= 0 && scopeIndex < _scope.Items.Count ? scopeIndex : 0;
            _physical.Checked = includePhysical;
            _circuit.Checked = includeCircuit;
            _estimated.Checked = includeEstimated;
            _fittings.Checked = includeFittings;
            _fabrication.Checked = includeFabrication;
            _links.Checked = includeLinks;
            _excludeDemolished.Checked = excludeDemolished;
            _allowancePercent.Value = Clamp(_allowancePercent, allowancePercent);
            _allowanceFlat.Value = Clamp(_allowanceFlat, allowanceFlatFt);
            _sheetSummary.Checked = exportSummary;
            _sheetTakeoff.Checked = exportTakeoff;
            _sheetQa.Checked = exportQa;
            _sheetDevices.Checked = exportDevices;
        }

        public LengthReportOptions ToOptions()
        {
            // Panels are read as strings because MergePanelData adds panel names as strings.
            var checkedPanels = _panels.CheckedItems.Cast<string>().ToList();
            // Circuits are keyed as "Panel / Circuit", e.g. "LP-A / 3", unlike the "Panel :
            // Circuit" text shown in the list. The panel prefix keeps the same number on two
            // panels apart.
            var checkedCircuits = _circuits.CheckedItems.Cast<CircuitItem>().Select(c => c.Panel + " / " + c.Circuit)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A list counts as no filter (null) when all its items are ticked, including when it
            // is empty: with 3 circuits listed and 3 ticked, SelectedCircuitNumbers is null, and
            // with 2 ticked it holds two keys. Only circuits of ticked panels are listed, so a
            // null circuit filter still sits under PanelNames.
            return new LengthReportOptions
            {
                Scope = (LengthReportScope)ScopeIndex,
                // every panel / circuit ticked = no filter
                PanelNames = checkedPanels.Count == _panels.Items.Count ? null : checkedPanels,
                SelectedCircuitNumbers = _circuits.CheckedItems.Count == _circuits.Items.Count ? null : checkedCircuits,
                CircuitFilterText = _circuitFilter.Text.Trim(),
                IncludePhysical = _physical.Checked,
                IncludeCircuit = _circuit.Checked,
                IncludeEstimated = _estimated.Checked,
                IncludeFittings = _fittings.Checked,
                IncludeFabricationParts = _fabrication.Checked,
                IncludeLinkedModels = _links.Checked,
                ExcludeDemolished = _excludeDemolished.Checked,
                PhaseName = _phase.SelectedIndex > 0 ? (string)_phase.SelectedItem : null,
                AllowancePercent = (double)_allowancePercent.Value,
                AllowanceFlatFt = (double)_allowanceFlat.Value,
                ExportCircuitSummary = _sheetSummary.Checked,
                ExportMaterialTakeoff = _sheetTakeoff.Checked,
                ExportQaReport = _sheetQa.Checked,
                ExportDeviceDetail = _sheetDevices.Checked,
                OutputPath = _outputPath.Text.Trim()
            };
        }

        private void UpdateCounts(bool showDiagnostics)
        {
            // Without a callback the button has no effect and the label keeps its text.
            if (_computeStatus == null) return;
            // The finally restores the cursor even when the callback throws; the exception itself
            // is not caught here.
            Cursor = Cursors.WaitCursor;
            try
            {
                var counts = _computeStatus(ToOptions(), showDiagnostics);
                // Merging only adds, so the current entries and their ticks survive a refresh
                // computed with filters; new panels and circuits appear ticked.
                if (counts != null && counts.RefreshedPanelData != null) MergePanelData(counts.RefreshedPanelData);
                ShowCounts(counts);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void ShowCounts(LengthIQStatusCounts counts)
        {
            // A null result clears the label.
            if (counts == null) { _status.Text = ""; return; }
            // Two lines of counts, plus a third holding the inconsistency warning when one is set.
            // LoadSeconds shows one decimal, e.g. 1.26 as "1.3".
            _status.Text = string.Format(CultureInfo.CurrentCulture,
                "Panels: {0}   Circuits: {1}   Devices: {2}   Conduit: {3}   Export rows: {4}   QA issues: {5}   (loaded in {6:0.0} s)\n" +
                "Circuits with modeled conduit: {7}{8}",
                counts.PanelsFound, counts.CircuitsFound, counts.DevicesFound, counts.ConduitFound, counts.ExportRows,
                counts.QaIssues, counts.LoadSeconds, counts.CircuitsWithConduit,
                string.IsNullOrEmpty(counts.InconsistencyWarning) ? "" : "\n" + counts.InconsistencyWarning);
            // The text turns dark red exactly when the warning line is present.
            _status.ForeColor = string.IsNullOrEmpty(counts.InconsistencyWarning) ? SystemColors.ControlText : Color.DarkRed;
        }

        /// <summary>Adds panels and circuits not listed yet; what is listed (and ticked) stays, so a filtered refresh loses nothing.</summary>
        private void MergePanelData(LengthIQPanelData data)
        {
            // Null data leaves both lists as they are.
            if (data == null) return;
            _filling = true;
            try
            {
                // Panels come from data.PanelNames, not from CircuitsByPanel's keys, so a panel
                // without a circuit entry is still listed with an empty circuit list.
                foreach (var panel in data.PanelNames)
                {
                    List<string> known;
                    if (!_circuitsByPanel.TryGetValue(panel, out known))
                    {
                        _circuitsByPanel[panel] = known = new List<string>();
                        // Only new panels are added, and they are ticked; a panel already listed
                        // keeps its current tick.
                        _panels.Items.Add(panel, true);
                    }
                    List<string> circuits;
                    // Circuits are compared ordinally and case-insensitively, so a repeat from a
                    // later refresh is not added twice; the list keeps first-seen order.
                    if (data.CircuitsByPanel.TryGetValue(panel, out circuits))
                        foreach (var c in circuits)
                            if (!known.Contains(c, StringComparer.OrdinalIgnoreCase)) known.Add(c);
                }
            }
            finally { _filling = false; }
            // This runs after _filling is cleared, rebuilding the circuit list once for the whole
            // merge.
            FillCircuits();
        }

        /// <summary>Lists the circuits of the ticked panels, keeping each circuit's tick.</summary>
        private void FillCircuits()
        {
            // Only unticked circuits are remembered, by their "Panel : Circuit" text; everything
            // else is relisted ticked. For example, unticking panel LP-A drops its circuits from
            // the list, so ticking LP-A again brings all of them back ticked, even ones unticked
            // before.
            var unticked = new HashSet<string>(_circuits.Items.Cast<CircuitItem>()
                .Where((c, i) => !_circuits.GetItemChecked(i)).Select(c => c.ToString()));
            // BeginUpdate and EndUpdate hold repainting until the rebuilt list is complete.
            _circuits.BeginUpdate();
            _circuits.Items.Clear();
            // Every listed panel has a key in _circuitsByPanel because MergePanelData adds one for
            // each panel it lists.
            foreach (string panel in _panels.CheckedItems)
                foreach (var c in _circuitsByPanel[panel])
                {
                    var item = new CircuitItem(panel, c);
                    _circuits.Items.Add(item, !unticked.Contains(item.ToString()));
                }
            _circuits.EndUpdate();
        }

        /// <summary>
        /// Converts to decimal and pins the value between the box's Minimum and Maximum.
        /// </summary>
        private static decimal Clamp(NumericUpDown box, double value) =>
            Math.Max(box.Minimum, Math.Min(box.Maximum, (decimal)value));

        private void BrowseOutput()
        {
            using (var dlg = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", DefaultExt = "xlsx", OverwritePrompt = true })
            {
                // Seeds the dialog from the typed path. The Path methods throw ArgumentException
                // for a path with invalid characters, and then the dialog opens with its own
                // defaults.
                try
                {
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(_outputPath.Text);
                    dlg.FileName = System.IO.Path.GetFileName(_outputPath.Text);
                }
                catch (ArgumentException) { }
                // The path box changes only when the user confirms a file.
                if (dlg.ShowDialog(_owner ?? this) == DialogResult.OK) _outputPath.Text = dlg.FileName;
            }
        }

        private void BuildUi()
        {
            Text = "LengthIQ — Circuit & Conduit Length Report";
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            ClientSize = new Size(820, 780);
            MinimumSize = new Size(700, 640);
            // Enter presses Export and Esc presses Cancel; each closes the dialog with its
            // DialogResult.
            AcceptButton = _ok;
            CancelButton = _cancel;

            // Five rows: scope and phase; panels and circuits, which take all leftover height;
            // sources and sheets at a fixed 290; workbook path and status at a fixed 130; then the
            // buttons.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(10) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 290));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var top = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            top.Controls.Add(new Label { Text = "Scope:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            top.Controls.Add(_scope);
            top.Controls.Add(new Label { Text = "Phase:", AutoSize = true, Margin = new Padding(12, 7, 3, 3) });
            top.Controls.Add(_phase);
            root.Controls.Add(top, 0, 0);
            root.SetColumnSpan(top, 2);

            var panelsBox = new GroupBox { Text = "Panels", Dock = DockStyle.Fill };
            panelsBox.Controls.Add(_panels);
            root.Controls.Add(panelsBox, 0, 1);
            var circuitsBox = new GroupBox { Text = "Circuits", Dock = DockStyle.Fill };
            var circuitsLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            circuitsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            circuitsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            circuitsLayout.Controls.Add(_circuits, 0, 0);
            var filterRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            filterRow.Controls.Add(new Label { Text = "Numbers / ranges:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            filterRow.Controls.Add(_circuitFilter);
            circuitsLayout.Controls.Add(filterRow, 0, 1);
            circuitsBox.Controls.Add(circuitsLayout);
            root.Controls.Add(circuitsBox, 1, 1);

            var sources = new GroupBox { Text = "Lengths from", Dock = DockStyle.Fill };
            var sourcesFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            sourcesFlow.Controls.AddRange(new Control[] { _physical, _circuit, _estimated, _fittings, _fabrication, _links, _excludeDemolished });
            var allowance = new FlowLayoutPanel { AutoSize = true };
            allowance.Controls.Add(new Label { Text = "Allowance %:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            allowance.Controls.Add(_allowancePercent);
            allowance.Controls.Add(new Label { Text = "+ ft:", AutoSize = true, Margin = new Padding(6, 7, 3, 3) });
            allowance.Controls.Add(_allowanceFlat);
            sourcesFlow.Controls.Add(allowance);
            sources.Controls.Add(sourcesFlow);
            root.Controls.Add(sources, 0, 2);

            var sheets = new GroupBox { Text = "Sheets", Dock = DockStyle.Fill };
            var sheetsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown };
            sheetsFlow.Controls.AddRange(new Control[] { _sheetSummary, _sheetTakeoff, _sheetQa, _sheetDevices });
            sheets.Controls.Add(sheetsFlow);
            root.Controls.Add(sheets, 1, 2);

            var output = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
            output.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            output.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            output.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            output.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            output.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            output.Controls.Add(new Label { Text = "Workbook:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) }, 0, 0);
            output.Controls.Add(_outputPath, 1, 0);
            var browse = new Button { Text = "Browse…", AutoSize = true };
            browse.Click += (s, e) => BrowseOutput();
            output.Controls.Add(browse, 2, 0);
            // The status label spans all three columns under the path box and Browse.
            output.Controls.Add(_status, 0, 1);
            output.SetColumnSpan(_status, 3);
            root.Controls.Add(output, 0, 3);
            root.SetColumnSpan(output, 2);

            // RightToLeft puts the first control added at the right edge, so the row reads Update
            // Counts, Export, Cancel from left to right.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(_cancel);
            buttons.Controls.Add(_ok);
            buttons.Controls.Add(_update);
            root.Controls.Add(buttons, 0, 4);
            root.SetColumnSpan(buttons, 2);

            Controls.Add(root);
        }

        /// <summary>A circuit of one panel in the circuit list.</summary>
        private sealed class CircuitItem
        {
            public CircuitItem(string panel, string circuit) { Panel = panel; Circuit = circuit; }
            public string Panel { get; }
            public string Circuit { get; }
            /// <summary>
            /// This text is both what the list shows and FillCircuits' key for remembering unticked
            /// circuits, so changing its format changes both.
            /// </summary>
            public override string ToString() => Panel + " : " + Circuit;
        }
    }
}
