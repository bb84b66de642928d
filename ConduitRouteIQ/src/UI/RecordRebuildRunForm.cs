/*
 * Runs the dialog for saving conduit runs as templates and rebuilding them. It lists templates
 * from a RunTemplateLibrary, shows the summary of a recorded run and saves it, and builds a
 * RunRebuildPlan for the selected template and placement options. Every input lives in one shared
 * RecordRebuildSession. CaptureIntoSession copies the controls into it before Request closes the
 * form. RestoreFromSession copies them back under the _restoring flag, so control events do not
 * recompute partway through. RecomputePlan is the one place that refreshes the Rebuild summary and
 * enables Preview and Rebuild, and Action and CurrentPlan are the form's result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ConduitRouteIQ;
using Velrato.Shared.UI;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Two-tab manager for run templates, opened from the Conduit ribbon panel and
    /// callable from Run Builder:
    ///
    ///   Record Run — pick an existing conduit run/chain in the model, capture it
    ///                into a template, name it, and save it to the library.
    ///   Rebuild Run — choose a saved template, set a placement point/direction,
    ///                 preview the proposed run (totals, per-segment lengths),
    ///                 and rebuild with the chosen conduit type and size.
    ///
    /// A conduit pick can't happen while a modeless window owns the transaction
    /// context (same rule as Run Builder + Zone Routing), so picking conduit or a
    /// start point closes this form with <see cref="Action"/> set; the ribbon command
    /// performs the pick and re-opens the form, which restores every input from
    /// <see cref="RecordRebuildSession"/>.
    /// </summary>
    public sealed class RecordRebuildRunForm : Form
    {
        /// <summary>
        /// Tells the opener what to do once the form has closed. None comes from the Close button
        /// or Escape, and the other values come from the pick, Preview and Rebuild buttons, all
        /// through Request.
        /// </summary>
        public enum PendingAction { None, SelectConduit, PickStartPoint, Preview, Rebuild }

        private readonly RunTemplateLibrary _library;
        /// <summary>
        /// Never null, because the constructor substitutes an empty session, so every method reads
        /// and writes it without checks.
        /// </summary>
        private readonly RecordRebuildSession _session;
        /// <summary>
        /// Filled in the constructor before BuildUi runs, because BuildRebuildTab copies these
        /// names into the type combo.
        /// </summary>
        private readonly List<string> _conduitTypeNames = new List<string>();
        /// <summary>
        /// True while RestoreFromSession pushes session values into controls. Change handlers check
        /// it so that setting a control from code does not clear the start point or build a plan
        /// from half-restored inputs.
        /// </summary>
        private bool _restoring;

        /// <summary>
        /// Working area: library list on the left, editor on the right. The split is laid
        /// out only from the SplitContainer SizeChanged, the tab switch and the form's
        /// Shown handlers (never from child controls).
        /// </summary>
        private TabControl _tabs;
        private SplitContainer _split;
        /// <summary>
        /// Stays false until the first splitter pass finishes. Until then the layout uses a 34%
        /// default, and afterwards it keeps the current splitter distance.
        /// </summary>
        private bool _splitReady;
        /// <summary>
        /// Re-entry guard: a layout event raised while ApplySplitterLayout is assigning splitter
        /// properties returns at once instead of nesting.
        /// </summary>
        private bool _inApplySplit;
        /// <summary>
        /// Panel minimums in 96-DPI units. ApplySplitterLayout scales them by DeviceDpi, so 220
        /// becomes 330 pixels at 144 DPI.
        /// </summary>
        private const int SplitPanel1MinDip = 220;
        private const int SplitPanel2MinDip = 300;

        // --- Record tab ---
        private TextBox _recSummary;
        private TextBox _recName;
        private TextBox _recDesc;
        private CheckBox _recReverse;
        private Button _recSave;
        private Label _recStatus;

        // --- Rebuild tab ---
        private TextBox _search;
        private ListBox _routeList;
        /// <summary>
        /// Holds templates in the same order as the _routeList items, so a list index maps straight
        /// to a template. It is replaced on every RefreshLibrary.
        /// </summary>
        private List<ConduitRunTemplate> _listing = new List<ConduitRunTemplate>();
        private TextBox _rbSummary;
        private NumericUpDown _rotation;
        private CheckBox _reverse;
        private CheckBox _mirror;
        private ComboBox _anchor;
        private CheckBox _overrideType;
        private ComboBox _typeCombo;
        private CheckBox _overrideDia;
        private TextBox _diaInches;
        private CheckBox _connectEnds;
        private Label _insertionLbl;
        private Button _preview;
        private Button _rebuild;
        private Label _rbStatus;

        // --- Result ---
        public PendingAction Action { get; private set; }

        /// <summary>The evaluated plan for the selected template + settings (may be absent).</summary>
        public RunRebuildPlan CurrentPlan { get; private set; }

        public RecordRebuildRunForm(
            RunTemplateLibrary library,
            IEnumerable<string> conduitTypeNames,
            RecordRebuildSession session)
        {
            _library = library;
            _session = session ?? new RecordRebuildSession();
            // A null name sequence leaves the type combo with no items and so with no selection.
            if (conduitTypeNames != null) _conduitTypeNames.AddRange(conduitTypeNames);

            // Order matters: the controls must exist before RefreshLibrary fills _routeList, and
            // the list must be filled before RestoreFromSession looks up the saved template in it.
            BuildUi();
            RefreshLibrary();
            RestoreFromSession();
            IqChrome.Apply(this, IqUiContext.Current, null, null, true, false, true);
        }

        // ------------------------------------------------------------- session sync

        /// <summary>Applies the embedded session model after each picker round-trip.</summary>
        private void RestoreFromSession()
        {
            // Set before any control is touched so their change handlers return early. It is
            // cleared in finally so that an exception during restore does not leave the handlers
            // muted.
            _restoring = true;
            try
            {
                // Setting the search text does not refresh the list, because TextChanged is
                // suppressed. The list is therefore rebuilt here with the restored filter before
                // the saved template is looked up in it.
                _search.Text = _session.SearchText ?? "";
                RefreshLibrary();

                // Clamped because NumericUpDown throws when Value falls outside its -360..360
                // range; for example, a stored 400 is shown as 360.
                _rotation.Value = ClampRot((decimal)_session.RotationDeg);
                _reverse.Checked = _session.Reverse;
                _mirror.Checked = _session.Mirror;
                // Any stored index other than 1 falls back to 0 (Original start).
                _anchor.SelectedIndex = _session.AnchorIndex == 1 ? 1 : 0;
                _overrideType.Checked = _session.OverrideType;
                // The override checkbox handlers that normally toggle Enabled are muted during
                // restore, so Enabled is set here directly.
                _typeCombo.Enabled = _session.OverrideType;
                // A stored type name that is not in this model's type list is ignored, and the
                // combo keeps its first entry.
                if (!string.IsNullOrEmpty(_session.OverrideTypeName)
                    && _typeCombo.Items.Contains(_session.OverrideTypeName))
                    _typeCombo.SelectedItem = _session.OverrideTypeName;
                _overrideDia.Checked = _session.OverrideDia;
                _diaInches.Enabled = _session.OverrideDia;
                _diaInches.Text = _session.OverrideDiaInchesText ?? "";
                _connectEnds.Checked = _session.ConnectEnds;

                _recName.Text = _session.RecordName ?? "";
                _recDesc.Text = _session.RecordDescription ?? "";
                _recReverse.Checked = _session.RecordReverseChecked;
                // Runs after the record checkbox is restored, so the summary and the Save button
                // reflect the restored reverse setting.
                ApplyRecordState();

                // Matches by TemplateId rather than by position, because the list may have changed
                // while the form was closed; if the template is gone, nothing is selected. Setting
                // SelectedIndex raises OnRouteSelected, which returns early here and so keeps the
                // start point that was picked.
                if (!string.IsNullOrEmpty(_session.SelectedTemplateId))
                {
                    for (var i = 0; i < _listing.Count; i++)
                    {
                        if (_listing[i].TemplateId == _session.SelectedTemplateId)
                        {
                            _routeList.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // The label changes only when a start point exists; otherwise it keeps the default
                // text set in BuildRebuildTab.
                if (_session.HasInsertion)
                    _insertionLbl.Text = "Start point: " + FormatPoint(_session.Insertion);

                _tabs.SelectedIndex = _session.SelectedTab == 1 ? 1 : 0;
            }
            finally
            {
                _restoring = false;
            }

            // Runs after _restoring is cleared, so the restored inputs are written into the
            // session and a plan is built once, with every control already set.
            RecomputePlan();
        }

        /// <summary>Push current control values into the session before a round-trip.</summary>
        private void CaptureIntoSession()
        {
            // Unlike CaptureRebuildInputsIntoSession, this also saves the tab, the search text and
            // the Record tab fields, which covers everything RestoreFromSession reads back.
            _session.SelectedTab = _tabs.SelectedIndex;
            _session.SearchText = _search.Text;
            _session.RotationDeg = (double)_rotation.Value;
            _session.Reverse = _reverse.Checked;
            _session.Mirror = _mirror.Checked;
            _session.AnchorIndex = _anchor.SelectedIndex == 1 ? 1 : 0;
            _session.OverrideType = _overrideType.Checked;
            _session.OverrideTypeName = _typeCombo.SelectedItem != null ? _typeCombo.SelectedItem.ToString() : null;
            _session.OverrideDia = _overrideDia.Checked;
            _session.OverrideDiaInchesText = _diaInches.Text;
            _session.ConnectEnds = _connectEnds.Checked;
            _session.RecordName = _recName.Text;
            _session.RecordDescription = _recDesc.Text;
            _session.RecordReverseChecked = _recReverse.Checked;

            var sel = SelectedTemplate();
            // With no list selection the previous id is kept, so a template hidden by the search
            // filter is selected again after a round-trip if it shows up in the restored listing.
            _session.SelectedTemplateId = sel != null ? sel.TemplateId : _session.SelectedTemplateId;
        }

        private void Request(PendingAction action)
        {
            // Action is set before Close so it is already final when the form's closing events
            // run. Capturing before closing lets the reopened form restore every input.
            Action = action;
            CaptureIntoSession();
            Close();
        }

        /// <summary>Refreshes the Record tab read-only summary + button enable from the session.</summary>
        private void ApplyRecordState()
        {
            // Save is enabled only for a successful capture with no unsupported elements. The
            // record reverse option also requires that LastRecordedSourceInput is present.
            var ok = _session.LastRecordSuccess && !_session.LastRecordUnsupported;
            _recSave.Enabled = ok;
            _recReverse.Enabled = ok && _session.LastRecordedSourceInput != null;
            // The summary is built entirely from the session, which is why the reverse handler
            // writes its checkbox into the session before calling this method.
            _recSummary.Text = BuildRecordSummaryFrom(
                _session.EffectiveRecordTemplate(),
                _session.LastRecordDiagnostics);
            // Unsupported takes precedence over success, so a recorded run that contains
            // unsupported elements still reads as a problem.
            if (_session.LastRecordUnsupported)
                _recStatus.Text = "Route contains unsupported elements — see summary.";
            else if (_session.LastRecordSuccess)
                _recStatus.Text = "Recorded. Enter a name and save.";
            else
                _recStatus.Text = "Click “Select Conduit Run…” to record a run.";
        }

        // ------------------------------------------------------------- library list

        private void RefreshLibrary()
        {
            try
            {
                // The full listing is always read, even while searching, because its Errors count
                // drives the status message about unreadable files below.
                var listing = _library.List();
                // Tolerates a null search box, and a blank or whitespace-only filter shows the
                // full listing.
                _listing = string.IsNullOrWhiteSpace(_search != null ? _search.Text : null)
                    ? listing.Templates
                    : _library.Search(_search.Text);

                _routeList.BeginUpdate();
                _routeList.Items.Clear();
                foreach (var t in _listing)
                {
                    // Templates that cannot be rebuilt are still listed, with a prefix so they
                    // stand out, and RecomputePlan blocks rebuilding them. For example, a
                    // 3-segment 12.5 ft run shows as "Name  (3 seg, 12'-6")".
                    var prefix = t.IsRebuildable ? "" : "[LEGACY] ";
                    _routeList.Items.Add(prefix + t.Name
                        + "  (" + t.Segments.Count + " seg, "
                        + FormatLength(t.TotalLengthFeet) + ")");
                }
                _routeList.EndUpdate();

                // This overwrites the status only when there are errors; otherwise any earlier
                // status stays.
                if (listing.Errors.Count > 0)
                    _rbStatus.Text = listing.Errors.Count + " route file(s) could not be read (skipped).";
            }
            catch (Exception ex)
            {
                // Any library failure becomes a status message instead of an exception, and the
                // status label is null-checked before use.
                if (_rbStatus != null) _rbStatus.Text = "Library error: " + ex.Message;
            }
        }

        private ConduitRunTemplate SelectedTemplate()
        {
            var idx = _routeList.SelectedIndex;
            // Bounds-checked against _listing, so an index that no longer fits the rebuilt list
            // returns null instead of throwing.
            if (idx < 0 || idx >= _listing.Count) return null;
            return _listing[idx];
        }

        private void OnRouteSelected(object sender, EventArgs e)
        {
            if (_restoring) return;
            // Choosing a different template discards the start point, so one must be picked again
            // before a plan can be built.
            _session.HasInsertion = false;
            _insertionLbl.Text = "Start point: (not set)";
            var t = SelectedTemplate();
            _session.SelectedTemplateId = t != null ? t.TemplateId : null;
            RecomputePlan();
        }

        /// <summary>
        /// Has three outcomes. A legacy template disables everything and shows why; a missing
        /// template or start point shows the summary only; otherwise a full plan is built, and its
        /// CanBuild decides Rebuild. Preview needs only a plan, so it works on a placement that
        /// cannot be built.
        /// </summary>
        private void RecomputePlan()
        {
            var t = SelectedTemplate();
            if (t != null && !t.IsRebuildable)
            {
                CurrentPlan = null;
                _rebuild.Enabled = false;
                _preview.Enabled = false;
                _rbSummary.Text = BuildTemplateSummary(t) + Environment.NewLine
                    + "LEGACY / INCOMPATIBLE ROUTE" + Environment.NewLine + t.LegacyReason;
                _rbStatus.Text = "Legacy route — re-record it to rebuild.";
                return;
            }
            if (t == null || !_session.HasInsertion)
            {
                CurrentPlan = null;
                _rebuild.Enabled = false;
                // In this branch the expression is false, so Preview stays disabled until both a
                // template and a start point exist.
                _preview.Enabled = t != null && _session.HasInsertion;
                _rbSummary.Text = t != null ? BuildTemplateSummary(t) : "";
                return;
            }

            // Skipped during restore because the session already holds these values. The planner
            // reads its options only from the session, never from the controls.
            if (!_restoring) CaptureRebuildInputsIntoSession();
            CurrentPlan = RunRebuildPlanner.Plan(t, _session.ToOptions());

            _rbSummary.Text = BuildTemplateSummary(t) + Environment.NewLine
                + "----- Proposed placement -----" + Environment.NewLine
                + BuildPlanSummary(CurrentPlan);
            _preview.Enabled = true;
            _rebuild.Enabled = CurrentPlan.CanBuild;
            // The status separates warnings from none; for example, CanBuild with a WarningCount
            // of 2 asks the user to review before rebuilding.
            _rbStatus.Text = CurrentPlan.CanBuild
                ? (CurrentPlan.WarningCount > 0
                    ? "Ready with warnings — review before rebuilding."
                    : "Ready to rebuild.")
                : "Placement is not buildable — see summary.";
        }

        /// <summary>
        /// Copies only the placement options that ToOptions feeds to the planner. The tab, search
        /// and record fields are left to CaptureIntoSession.
        /// </summary>
        private void CaptureRebuildInputsIntoSession()
        {
            _session.RotationDeg = (double)_rotation.Value;
            _session.Reverse = _reverse.Checked;
            _session.Mirror = _mirror.Checked;
            _session.AnchorIndex = _anchor.SelectedIndex == 1 ? 1 : 0;
            _session.OverrideType = _overrideType.Checked;
            _session.OverrideTypeName = _typeCombo.SelectedItem != null ? _typeCombo.SelectedItem.ToString() : null;
            _session.OverrideDia = _overrideDia.Checked;
            _session.OverrideDiaInchesText = _diaInches.Text;
            _session.ConnectEnds = _connectEnds.Checked;
        }

        // ------------------------------------------------------------- UI construction

        private void BuildUi()
        {
            Text = "Record / Rebuild Conduit Run";
            Font = new Font("Segoe UI", 9F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            // Scales from a 96-DPI design, the same base that the DIP splitter constants assume.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 640);
            // Floor matches Rebuild tab split constraints (220 + 300 + divider +
            // 2 × FlowLayout padding 8) with a little breathing room for chrome.
            MinimumSize = new Size(780, 580);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;

            _tabs = new TabControl { Dock = DockStyle.Fill };
            var recordTab = new TabPage("Record Run");
            var rebuildTab = new TabPage("Rebuild Run");
            BuildRecordTab(recordTab);
            BuildRebuildTab(rebuildTab);
            _tabs.TabPages.Add(recordTab);
            _tabs.TabPages.Add(rebuildTab);
            // The split container sits inside the second tab, so it may not have its real width
            // until that tab is shown. Laying out again on a tab switch and on Shown picks up that
            // width.
            _tabs.SelectedIndexChanged += delegate { ApplySplitterLayout(); };
            Shown += delegate { ApplySplitterLayout(); };

            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, Padding = new Padding(8)
            };
            // Close goes through Request, so even a plain close writes the inputs into the
            // session, with Action set to None.
            var close = Btn("Close", delegate { Request(PendingAction.None); });
            bottom.Controls.Add(close);
            // Escape takes the same Request path as the Close button.
            CancelButton = close;

            // The Fill control is added before the Bottom panel. WinForms docks later-added
            // controls first, so the button strip claims its edge and the tabs fill the rest.
            Controls.Add(_tabs);
            Controls.Add(bottom);
        }

        // ------------------------------------------------------------- Record tab

        private void BuildRecordTab(TabPage tab)
        {
            // Column 0 holds auto-sized labels and column 1 stretches; rows with a single wide
            // control span both columns.
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10), AutoSize = false
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            int row = 0;
            // Closes the form with SelectConduit, and the recorded result comes back through the
            // session when the form is built again.
            var pick = Btn("Select Conduit Run…", delegate { Request(PendingAction.SelectConduit); });
            table.Controls.Add(pick, 0, row); table.SetColumnSpan(pick, 2);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            var summaryLbl = new Label { Text = "Run summary:", AutoSize = true, Margin = new Padding(3, 10, 3, 3) };
            table.Controls.Add(summaryLbl, 0, row); table.SetColumnSpan(summaryLbl, 2);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;
            _recSummary = ReadonlyText(true);
            table.Controls.Add(_recSummary, 0, row); table.SetColumnSpan(_recSummary, 2);
            // The summary row is the only percentage row, so it absorbs all the spare height.
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); row++;

            table.Controls.Add(FieldLabel("Route name:"), 0, row);
            _recName = new TextBox { Dock = DockStyle.Fill };
            table.Controls.Add(_recName, 1, row);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            table.Controls.Add(FieldLabel("Description:"), 0, row);
            _recDesc = new TextBox { Dock = DockStyle.Fill };
            table.Controls.Add(_recDesc, 1, row);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _recReverse = new CheckBox
            {
                Text = "Reverse (treat other end as start)", AutoSize = true, Anchor = AnchorStyles.Left
            };
            // Stores the checkbox value in the session before calling ApplyRecordState, which
            // reads only session values.
            _recReverse.CheckedChanged += delegate
            {
                if (_restoring) return;
                _session.RecordReverseChecked = _recReverse.Checked;
                ApplyRecordState(); // re-capture with the new checkbox state, refresh button
            };
            table.Controls.Add(_recReverse, 0, row); table.SetColumnSpan(_recReverse, 2);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _recSave = Btn("Save to Library", OnSaveRecord);
            // Starts disabled; ApplyRecordState enables it only after a successful capture with no
            // unsupported elements.
            _recSave.Enabled = false;
            table.Controls.Add(_recSave, 0, row); table.SetColumnSpan(_recSave, 2);
            _recSave.Anchor = AnchorStyles.Left;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _recStatus = MutedLabel("Click “Select Conduit Run…” to record a run.");
            table.Controls.Add(_recStatus, 0, row); table.SetColumnSpan(_recStatus, 2);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            tab.Controls.Add(table);
        }

        // ------------------------------------------------------------- Rebuild tab

        private void BuildRebuildTab(TabPage tab)
        {
            // Vertical orientation places the library and the editor side by side. Only
            // ApplySplitterLayout sets the splitter position.
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            _split = split;
            split.SizeChanged += delegate { ApplySplitterLayout(); };

            // Library panel
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The middle row takes all the spare height, so the route list grows with the window.
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            left.Controls.Add(FieldLabel("Search:"), 0, 0);
            _search = new TextBox { Dock = DockStyle.Fill };
            // Each keystroke queries the library again with the current filter.
            _search.TextChanged += delegate { if (!_restoring) RefreshLibrary(); };
            left.Controls.Add(_search, 1, 0);

            _routeList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _routeList.SelectedIndexChanged += OnRouteSelected;
            left.Controls.Add(_routeList, 0, 1); left.SetColumnSpan(_routeList, 2);

            var libButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            libButtons.Controls.Add(Btn("Rename", OnRename));
            libButtons.Controls.Add(Btn("Duplicate", OnDuplicate));
            libButtons.Controls.Add(Btn("Delete", OnDelete));
            libButtons.Controls.Add(Btn("Import", OnImport));
            libButtons.Controls.Add(Btn("Export", OnExport));
            libButtons.Controls.Add(Btn("Refresh", delegate { RefreshLibrary(); }));
            left.Controls.Add(libButtons, 0, 2); left.SetColumnSpan(libButtons, 2);

            split.Panel1.Controls.Add(left);

            // Editor panel. AutoScroll keeps Preview/Rebuild reachable when the
            // panel is shorter than its content.
            var right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8),
                AutoScroll = true
            };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            int row = 0;
            _rbSummary = ReadonlyText(true);
            // Undocked and anchored instead of filling, because its row sizes itself to its
            // content. The fixed height below gives that row a definite size.
            _rbSummary.Dock = DockStyle.None;
            _rbSummary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _rbSummary.WordWrap = false; _rbSummary.ScrollBars = ScrollBars.Both;
            // Generous fixed height: the editor panel scrolls (AutoScroll), so a tall
            // box is readable without an inner scrollbar trap.
            _rbSummary.Height = 210;
            _rbSummary.MinimumSize = new Size(0, 150);
            right.Controls.Add(_rbSummary, 0, row); right.SetColumnSpan(_rbSummary, 2);
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            right.Controls.Add(FieldLabel("Rotation (°):"), 0, row);
            var rotFlow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            // The range matches ClampRot, and one decimal place lets fractional angles such as
            // 45.5 be entered.
            _rotation = new NumericUpDown { Minimum = -360, Maximum = 360, DecimalPlaces = 1, Width = 72 };
            _rotation.ValueChanged += delegate { if (!_restoring) RecomputePlan(); };
            rotFlow.Controls.Add(_rotation);
            // The preset buttons set Value, whose ValueChanged recomputes the plan; clicking the
            // value already shown raises no event.
            rotFlow.Controls.Add(QuickRot(0)); rotFlow.Controls.Add(QuickRot(90));
            rotFlow.Controls.Add(QuickRot(180)); rotFlow.Controls.Add(QuickRot(270));
            right.Controls.Add(rotFlow, 1, row);
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _reverse = Check("Reverse route", () => RecomputePlan());
            right.Controls.Add(_reverse, 1, row); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;
            _mirror = Check("Mirror route", () => RecomputePlan());
            right.Controls.Add(_mirror, 1, row); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            right.Controls.Add(FieldLabel("Insertion is:"), 0, row);
            _anchor = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill
            };
            // Index 0 or 1 is exactly what AnchorIndex stores and restores.
            _anchor.Items.AddRange(new object[] { "Original start", "Original end" });
            _anchor.SelectedIndex = 0;
            _anchor.SelectedIndexChanged += delegate { if (!_restoring) RecomputePlan(); };
            right.Controls.Add(_anchor, 1, row); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _overrideType = Check("Override conduit type:", delegate
            {
                // Enables the combo only while an override is wanted. Because this handler is
                // muted during restore, RestoreFromSession sets Enabled itself.
                _typeCombo.Enabled = _overrideType.Checked;
                RecomputePlan();
            });
            right.Controls.Add(_overrideType, 0, row);
            _typeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Enabled = false };
            foreach (var n in _conduitTypeNames) _typeCombo.Items.Add(n);
            // The first type is preselected, so an override always has a value whenever any types
            // exist.
            if (_typeCombo.Items.Count > 0) _typeCombo.SelectedIndex = 0;
            _typeCombo.SelectedIndexChanged += delegate { if (!_restoring) RecomputePlan(); };
            right.Controls.Add(_typeCombo, 1, row); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _overrideDia = Check("Override diameter (in):", delegate
            {
                _diaInches.Enabled = _overrideDia.Checked;
                RecomputePlan();
            });
            right.Controls.Add(_overrideDia, 0, row);
            _diaInches = new TextBox { Width = 80, Enabled = false };
            // Recomputes on every keystroke; the form stores the raw text and does not parse it.
            _diaInches.TextChanged += delegate { if (!_restoring) RecomputePlan(); };
            right.Controls.Add(_diaInches, 1, row); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            // Has no change handler, so its value reaches the session only at the next recompute
            // or the next round-trip capture.
            _connectEnds = new CheckBox
            {
                Text = "Connect ends to nearby compatible connectors",
                AutoSize = true, Anchor = AnchorStyles.Left
            };
            right.Controls.Add(_connectEnds, 0, row); right.SetColumnSpan(_connectEnds, 2);
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _insertionLbl = MutedLabel("Start point: (not set)");
            right.Controls.Add(_insertionLbl, 0, row); right.SetColumnSpan(_insertionLbl, 2);
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            actions.Controls.Add(Btn("Pick Start Point…", delegate { Request(PendingAction.PickStartPoint); }));
            // Closes the form only when a plan exists, and RecomputePlan also keeps this button
            // disabled otherwise.
            _preview = Btn("Preview", delegate { if (CurrentPlan != null) Request(PendingAction.Preview); });
            _preview.Enabled = false;
            actions.Controls.Add(_preview);
            // Starts disabled; only a plan that can be built enables it.
            _rebuild = Btn("Rebuild", OnRebuild);
            _rebuild.Enabled = false;
            actions.Controls.Add(_rebuild);
            right.Controls.Add(actions, 0, row); right.SetColumnSpan(actions, 2);
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row++;

            _rbStatus = MutedLabel("Select a saved route.");
            right.Controls.Add(_rbStatus, 0, row); right.SetColumnSpan(_rbStatus, 2);
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            split.Panel2.Controls.Add(right);
            tab.Controls.Add(split);
        }

        /// <summary>
        /// Positions the splitter: about a third of the width on first layout, the
        /// current distance afterwards, clamped to the DPI-scaled panel minimums;
        /// falls back to half the width when the minimums don't fit.
        /// </summary>
        private void ApplySplitterLayout()
        {
            // Skips the work when the Rebuild tab has not been built yet or a pass is already
            // running.
            if (_split == null || _inApplySplit) return;
            _inApplySplit = true;
            try
            {
                var total = _split.ClientSize.Width;
                // A zero width, for example before the split container has been laid out, leaves
                // the work to a later call, and _splitReady stays false.
                if (total <= 0) return;

                // Example: at 144 DPI, p1Min = round(220 × 1.5) = 330 and p2Min = round(300 × 1.5)
                // = 450.
                var scale = DeviceDpi <= 0 ? 96.0 : DeviceDpi;
                var p1Min = (int)Math.Round(SplitPanel1MinDip * scale / 96.0);
                var p2Min = (int)Math.Round(SplitPanel2MinDip * scale / 96.0);
                var border = _split.SplitterWidth;
                // Minimums are zeroed first so a new distance is not rejected against the old
                // ones. They are set again only after a distance that satisfies them has been
                // applied.
                _split.Panel1MinSize = 0;
                _split.Panel2MinSize = 0;

                // On the first pass the splitter goes to 34% of the width, so 900 px gives 306;
                // later passes keep wherever the user dragged it.
                var desired = _splitReady
                    ? _split.SplitterDistance
                    : (int)Math.Round(total * 0.34);
                int safe;
                if (SplitLayout.TryClampSplitterDistance(total, p1Min, p2Min, border, desired, out safe))
                {
                    _split.SplitterDistance = safe;
                    _split.Panel1MinSize = p1Min;
                    _split.Panel2MinSize = p2Min;
                }
                else
                {
                    // When the two minimums plus the splitter do not fit, the minimums stay at
                    // zero and the splitter goes to the middle.
                    _split.SplitterDistance = SplitLayout.SafeHalfDistance(total, border);
                }

                // Set even after the fallback, so later passes keep the current distance.
                _splitReady = true;
            }
            catch (Exception ex)
            {
                // Splitter assignments can throw while layout is still in flux.
                RunLoggerSafe("Splitter layout skipped: " + ex.Message);
            }
            finally
            {
                _inApplySplit = false;
            }
        }

        private static void RunLoggerSafe(string message)
        {
            try { RunLogger.Warn(message); }
            catch { /* logging must not break layout */ }
        }

        private Button QuickRot(int deg)
        {
            // A rotation preset button; clamping changes nothing for the 0–270 presets.
            var b = Btn(deg + "°", delegate { _rotation.Value = ClampRot(deg); });
            b.AutoSize = true;
            return b;
        }

        // ------------------------------------------------------------- Record actions

        private void OnSaveRecord(object sender, EventArgs e)
        {
            var candidate = _session.EffectiveRecordTemplate();
            // Null means nothing has been recorded yet.
            if (candidate == null) { Warn("Nothing has been recorded yet."); return; }

            var name = (_recName.Text ?? "").Trim();
            // The name is trimmed before the empty check, so a name made only of whitespace is
            // rejected.
            if (string.IsNullOrEmpty(name)) { Warn("Enter a route name."); return; }

            // The name check ignores case using the current culture. Answering Yes saves a second
            // template with the same name, and the loop stops at the first match so the user is
            // asked only once.
            foreach (var existing in _library.List().Templates)
            {
                if (string.Equals(existing.Name, name, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (MessageBox.Show(this,
                        "A route named '" + name + "' already exists. Save another with the same name?",
                        "Duplicate name", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                        != DialogResult.Yes) return;
                    break;
                }
            }

            // Name and description are set on the candidate just before it is handed to the
            // library.
            candidate.Name = name;
            candidate.Description = (_recDesc.Text ?? "").Trim();
            _library.Save(candidate, false);

            // Refreshed so the new template appears on the Rebuild tab at once.
            RefreshLibrary();
            _recStatus.Text = "Saved '" + name + "' to the library.";
        }

        // ------------------------------------------------------------- Rebuild actions

        private void OnRename(object sender, EventArgs e)
        {
            // Does nothing without a selection. Exceptions from the library call reach the Btn
            // wrapper, which shows them as a warning.
            var t = SelectedTemplate(); if (t == null) return;
            var name = Prompt("Rename route", t.Name);
            // Prompt returns null on Cancel, and both that and a blank name stop the rename.
            if (string.IsNullOrWhiteSpace(name)) return;
            _library.Rename(t.TemplateId, name.Trim());
            RefreshLibrary();
        }

        private void OnDuplicate(object sender, EventArgs e)
        {
            var t = SelectedTemplate(); if (t == null) return;
            var name = Prompt("Duplicate route as", t.Name + " (copy)");
            if (string.IsNullOrWhiteSpace(name)) return;
            _library.Duplicate(t.TemplateId, name.Trim(), null);
            RefreshLibrary();
        }

        private void OnDelete(object sender, EventArgs e)
        {
            var t = SelectedTemplate(); if (t == null) return;
            if (MessageBox.Show(this, "Delete route '" + t.Name + "'?", "Confirm delete",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The session id is cleared so that a later restore does not look for the deleted
            // template.
            _library.Delete(t.TemplateId);
            _session.SelectedTemplateId = null;
            RefreshLibrary();
            // Cleared here because the rebuilt list has no selection from which RecomputePlan
            // could refresh the summary.
            _rbSummary.Text = "";
        }

        private void OnImport(object sender, EventArgs e)
        {
            // Offers route files, any JSON file or all files; the library's Import decides what it
            // accepts.
            using (var dlg = new OpenFileDialog
            {
                Filter = "Route files (*.criqroute.json)|*.criqroute.json|JSON (*.json)|*.json|All files (*.*)|*.*"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _library.Import(dlg.FileName, true);
                RefreshLibrary();
                _rbStatus.Text = "Imported.";
            }
        }

        private void OnExport(object sender, EventArgs e)
        {
            var t = SelectedTemplate(); if (t == null) return;
            using (var dlg = new SaveFileDialog
            {
                FileName = t.Name + ".criqroute.json",
                Filter = "Route files (*.criqroute.json)|*.criqroute.json"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _library.Export(t.TemplateId, dlg.FileName);
                _rbStatus.Text = "Exported.";
            }
        }

        private void OnRebuild(object sender, EventArgs e)
        {
            // Checked again here so the confirmation never opens without a plan that can be built.
            if (CurrentPlan == null || !CurrentPlan.CanBuild) return;
            // Shows counts taken from the plan; for example, a total of 37.25 ft appears as "Total
            // length: 37'-3"".
            var msg = "Rebuild this route?\n\n"
                + "Conduits: " + CurrentPlan.Segments.Count + "\n"
                + "Elbows: " + CurrentPlan.ElbowCount + "   Couplings: " + CurrentPlan.CouplingCount + "\n"
                + "Total length: " + FormatLength(CurrentPlan.TotalLengthFeet)
                + (CurrentPlan.WarningCount > 0 ? "\n\nThere are " + CurrentPlan.WarningCount + " warning(s)." : "")
                + "\n\nRebuilding may DELETE and REPLACE existing ConduitRouteIQ-created "
                + "conduit elements for this run, depending on the conflict setting."
                + "\n\nRecommended: Save (or Sync to Central) before rebuilding important runs.";
            if (MessageBox.Show(this, msg, "Confirm rebuild",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // The form places nothing itself; it only closes with Action set to Rebuild.
            Request(PendingAction.Rebuild);
        }

        // ------------------------------------------------------------- summaries

        private static string BuildRecordSummaryFrom(
            ConduitRunTemplate t,
            List<RunDiagnostic> diagnostics)
        {
            // A null template produces only the notes section, or an empty string when there are
            // no diagnostics either. Fixed label widths keep the values aligned in the monospace
            // box.
            var sb = new System.Text.StringBuilder();
            if (t != null)
            {
                sb.AppendLine("Segments:        " + t.Segments.Count);
                sb.AppendLine("Elbows:          " + t.ElbowCount);
                sb.AppendLine("Couplings:       " + t.CouplingCount);
                sb.AppendLine("Total length:    " + FormatLength(t.TotalLengthFeet));
                sb.AppendLine("Conduit type:    " + (t.ConduitTypeName ?? "(unknown)"));
                sb.AppendLine("Diameter:        " + FormatInches(t.DiameterFeet));
                sb.AppendLine("Start elevation: " + FormatLength(t.StartElevationFeet));
                sb.AppendLine("End elevation:   " + FormatLength(t.EndElevationFeet));
                sb.AppendLine("Rises / drops:   " + t.RiseCount + " / " + t.DropCount);
                sb.AppendLine("Unsupported:     " + (t.ContainsUnsupported ? "YES" : "no"));
            }
            if (diagnostics != null && diagnostics.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Notes:");
                foreach (var d in diagnostics)
                    sb.AppendLine("  " + d.Severity + ": " + d.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expects a non-null template, and RecomputePlan calls it only after checking for one.
        /// </summary>
        private static string BuildTemplateSummary(ConduitRunTemplate t)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Name:            " + t.Name);
            if (!string.IsNullOrWhiteSpace(t.Description))
                sb.AppendLine("Description:     " + t.Description);
            sb.AppendLine("Segments:        " + t.Segments.Count
                + "   Elbows: " + t.ElbowCount + "   Couplings: " + t.CouplingCount);
            sb.AppendLine("Total length:    " + FormatLength(t.TotalLengthFeet));
            sb.AppendLine("Conduit type:    " + (t.ConduitTypeName ?? "(unknown)")
                + "   Dia: " + FormatInches(t.DiameterFeet));
            sb.AppendLine("Rises / drops:   " + t.RiseCount + " / " + t.DropCount);
            sb.AppendLine("Recorded in:     Revit " + (t.SourceRevitVersion ?? "?"));
            return sb.ToString();
        }

        private static string BuildPlanSummary(RunRebuildPlan p)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Feasibility:     " + p.Feasibility);
            sb.AppendLine("Conduits:        " + p.Segments.Count
                + "   Elbows: " + p.ElbowCount + "   Couplings: " + p.CouplingCount);
            sb.AppendLine("Total length:    " + FormatLength(p.TotalLengthFeet) + "   (straight conduit only)");
            // Every diagnostic whose severity is not Info is listed, and Info notes are dropped.
            foreach (var d in p.Diagnostics)
                if (d.Severity != RunDiagnosticSeverity.Info)
                    sb.AppendLine("  " + d.Severity + ": " + d.Message);
            sb.AppendLine();
            // Per-segment table: a 1-based segment number, the recorded length, the planned
            // length, and planned minus recorded.
            sb.AppendLine("Seg | recorded | planned | diff");
            foreach (var s in p.Segments)
            {
                // A segment with no Source counts as recorded length 0, so its diff equals its
                // planned length.
                var rec = s.Source != null ? s.Source.LengthFeet : 0.0;
                // Right-aligns the fields to 3, 8 and 7 characters; a longer value simply widens
                // its row.
                sb.AppendLine(string.Format("{0,3} | {1,8} | {2,7} | {3}",
                    s.Index + 1, FormatLength(rec), FormatLength(s.LengthFeet),
                    FormatLength(s.LengthFeet - rec)));
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------- formatting + controls

        // Measurements are shown in feet-and-inches — "2'-4 1/2""" rather than a raw
        // decimal feet value; the formatting is done locally.

        /// <summary>Decimal feet rendered as ft/in, rounded to the nearest 1/8 inch.
        /// A round-up to a full 12 inches carries into the next foot instead of
        /// rendering as "12 in".</summary>
        private static string FormatLength(double feet)
        {
            // The sign is handled separately so that rounding and the fraction work on the
            // absolute value; for example, -0.5 ft gives -0'-6".
            var neg = feet < 0;
            var abs = Math.Abs(feet);
            var wholeFeet = (int)Math.Floor(abs);
            // The remainder is counted in eighths of an inch, 96 per foot. Math.Round rounds an
            // exact half to the even neighbour. Example: 2.375 ft leaves 0.375 × 96 = 36 eighths.
            var remainingEighths = (int)Math.Round((abs - wholeFeet) * 12 * 8);
            // Example: 2.9995 ft gives 95.95 eighths, which rounds to 96, so the result is 3'-0"
            // rather than 2'-12".
            if (remainingEighths == 96)
            {
                wholeFeet++;
                remainingEighths = 0;
            }
            // Continuing with 36 eighths: 4 inches and 4 eighths, which Gcd(4, 8) = 4 reduces to
            // 1/2, giving 2'-4 1/2".
            var inches = remainingEighths / 8;
            var eighths = remainingEighths % 8;

            var text = wholeFeet + "'-" + inches;
            if (eighths != 0)
            {
                var g = Gcd(eighths, 8);
                text += " " + (eighths / g) + "/" + (8 / g);
            }
            return (neg ? "-" : "") + text + "\"";
        }

        /// <summary>Inches only — used for diameter, which is always sub-foot.</summary>
        private static string FormatInches(double feet)
        {
            // Has no feet carry, so a larger value still prints as plain inches, such as 1.5 ft as
            // 18". Example: 0.0625 ft is 6 eighths, so 0 inches and 6/8, which reduces to 0 3/4".
            var totalEighths = (int)Math.Round(feet * 12 * 8);
            var inches = totalEighths / 8;
            var eighths = totalEighths % 8;
            var text = inches.ToString();
            if (eighths != 0)
            {
                var g = Gcd(eighths, 8);
                text += " " + (eighths / g) + "/" + (8 / g);
            }
            return text + "\"";
        }

        /// <summary>
        /// Euclid's algorithm. It returns 1 instead of 0 when both inputs are 0, so callers can
        /// always divide by the result; the callers pass 1–7 eighths with 8, giving 1, 2 or 4.
        /// </summary>
        private static int Gcd(int a, int b) { while (b != 0) { var t = b; b = a % b; a = t; } return a == 0 ? 1 : a; }

        private static string FormatPoint(Vec3 v)
        {
            // e.g. (10'-0", 0'-0", 0'-0")
            return "(" + FormatLength(v.X) + ", " + FormatLength(v.Y) + ", " + FormatLength(v.Z) + ")";
        }

        private static decimal ClampRot(decimal v)
        {
            if (v < -360) return -360;
            if (v > 360) return 360;
            return v;
        }

        private static Label FieldLabel(string text) => new Label
        {
            Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 6, 3)
        };

        private static Label MutedLabel(string text) => new Label
        {
            Text = text, AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 6, 3, 3)
        };

        /// <summary>
        /// Uses a monospace font so the fixed-width labels and table columns in the summaries line
        /// up.
        /// </summary>
        private static TextBox ReadonlyText(bool multiline) => new TextBox
        {
            Multiline = multiline, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 9F),
            BackColor = SystemColors.Window
        };

        private CheckBox Check(string text, Action onChanged)
        {
            var c = new CheckBox { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
            // The action is muted while _restoring is set, so restoring a checkbox state does not
            // trigger it.
            c.CheckedChanged += delegate { if (!_restoring) onChanged(); };
            return c;
        }

        /// <summary>
        /// AutoSize so long labels (“Select Conduit Run…”, “Pick Start Point…”)
        /// grow with their text instead of clipping. Exceptions from the handler
        /// are shown as a warning.
        /// </summary>
        private Button Btn(string text, EventHandler handler)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 2, 6, 2),
                Margin = new Padding(3)
            };
            // Every button click passes through this wrapper, so a library exception becomes a
            // warning box and the form stays open.
            b.Click += (s, e) =>
            {
                try { handler(s, e); }
                catch (Exception ex) { Warn(ex.Message); }
            };
            return b;
        }

        private void Warn(string message) =>
            MessageBox.Show(this, message, "Record / Rebuild Conduit Run",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

        /// <summary>
        /// A modal one-line text prompt. It returns the box text on OK (Enter works through
        /// AcceptButton) and null on Cancel, Escape or closing the window.
        /// </summary>
        private string Prompt(string title, string initial)
        {
            using (var f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(380, 120);
                f.MinimizeBox = false; f.MaximizeBox = false;
                var box = new TextBox { Text = initial ?? "", Left = 12, Top = 18, Width = 356,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 202, Top = 66, Width = 78,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 288, Top = 66, Width = 80,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
                f.Controls.Add(box); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                try { IqChrome.Apply(f, IqUiContext.Current, null, null, false, false, true); }
                catch { /* input dialog polish must not break the library flow */ }
                return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
