/*
 * Shows a dialog where each mapping row pairs one source parameter with up to three destination
 * parameters, one per category, using drop-down lists filled from the four available-parameter
 * lists. The constructor builds the layout, turns each configuration row into a RowUi of controls,
 * and lays those into a six-column grid under a separate header grid. Every later edit goes
 * through the combos, whose change handler refreshes tooltips and the status line. Helper buttons
 * add custom rows, fill sources by name, fill destinations from the chosen source, or reset
 * selections to (None). Only the OK button writes the selections back into the row models and
 * publishes them as ResultConfig.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Velrato.Shared.UI;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Transfer-parameter mapping: fixed header, vertically scrolling list, header gutter that follows
    /// the list's scrollbar, OK/Cancel. OK captures the result.
    /// </summary>
    public sealed class ParamMappingForm : Form
    {
        /// <summary>
        /// Working configuration. Its rows supply the ParamMappingRow models that CaptureResult
        /// later overwrites with the combo selections.
        /// </summary>
        private readonly ParamMappingConfig _config;
        /// <summary>
        /// Parameters offered in each column's combo: sources here, then the destinations for
        /// conduits, fittings and runs. None of the four is null after construction.
        /// </summary>
        private readonly System.Collections.Generic.List<ParamIdentity> _sourceAvail;
        private readonly System.Collections.Generic.List<ParamIdentity> _conduitAvail;
        private readonly System.Collections.Generic.List<ParamIdentity> _fittingAvail;
        private readonly System.Collections.Generic.List<ParamIdentity> _runAvail;
        /// <summary>
        /// One entry per visible row, in grid order. RebuildGrid lays rows out in this order, and
        /// removing a custom row deletes it here first.
        /// </summary>
        private readonly System.Collections.Generic.List<RowUi> _rows = new System.Collections.Generic.List<RowUi>();

        private TableLayoutPanel _header;
        private Panel _scroll;
        private TableLayoutPanel _grid;
        private CheckBox _chkOverwrite;
        private Label _status;
        private ToolTip _tips;

        /// <summary>The mapping configuration captured from the form on OK.</summary>
        public ParamMappingConfig ResultConfig { get; private set; }

        public ParamMappingForm(ParamMappingConfig config,
            System.Collections.Generic.List<ParamIdentity> sourceAvailable,
            System.Collections.Generic.List<ParamIdentity> conduitAvailable,
            System.Collections.Generic.List<ParamIdentity> fittingAvailable,
            System.Collections.Generic.List<ParamIdentity> runAvailable)
        {
            // A null configuration falls back to the default set. Either way the form keeps and
            // edits the result of Clone(), and returns a further clone on OK.
            _config = (config ?? ParamMappingConfig.CreateDefault()).Clone();
            _sourceAvail = sourceAvailable ?? new System.Collections.Generic.List<ParamIdentity>();
            _conduitAvail = conduitAvailable ?? new System.Collections.Generic.List<ParamIdentity>();
            _fittingAvail = fittingAvailable ?? new System.Collections.Generic.List<ParamIdentity>();
            _runAvail = runAvailable ?? new System.Collections.Generic.List<ParamIdentity>();
            // The tooltip must exist before LoadRows, because each combo built there sets its
            // tooltip immediately.
            _tips = new ToolTip();

            // Order matters: BuildUi creates _grid and _status, which LoadRows and UpdateStatus
            // write to.
            BuildUi();
            LoadRows();
            UpdateStatus();

            IqChrome.Apply(this, IqUiContext.Current, null, null, false, false, true);
        }

        private void BuildUi()
        {
            Text = "ConduitRouteIQ — Transfer parameter mapping";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            SizeGripStyle = SizeGripStyle.Show;
            ShowInTaskbar = false;
            BackColor = Color.White;
            AutoSize = false;
            ClientSize = new Size(940, 440);
            MinimumSize = new Size(760, 360);

            // Seven stacked rows. Only row 2, the scrolling list, has a percent height, so it
            // alone grows and shrinks with the form while the others keep their natural size.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, ColumnCount = 1, RowCount = 7, Padding = new Padding(14) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var info = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(720, 0),
                Margin = new Padding(3, 2, 3, 8),
                Text = "Map each field to a source parameter on the conduits and a destination parameter on " +
                       "each category. Choose \"(None)\" to leave a category unpopulated. Values are read from the " +
                       "two selected conduits and written to the NEW connecting conduit, fittings, and run — " +
                       "never to the originals."
            };
            root.Controls.Add(info, 0, 0);

            // The header is a separate grid built by the same helper as the list, so its columns
            // share the list's widths. It sits outside the scroll panel and therefore stays
            // visible while the list scrolls.
            _header = NewColumnGrid();
            _header.Dock = DockStyle.Top;
            _header.Margin = new Padding(0, 4, 0, 0);
            AddHeaderCell(_header, "Field", 0);
            AddHeaderCell(_header, "Source (conduit)", 1);
            AddHeaderCell(_header, "→ Conduit", 2);
            AddHeaderCell(_header, "→ Conduit Fittings", 3);
            AddHeaderCell(_header, "→ Conduit Runs", 4);
            // An empty header cell over the remove-button column gives the header the same six
            // columns as the list.
            AddHeaderCell(_header, "", 5);
            root.Controls.Add(_header, 0, 1);

            _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0, 4, 0, 4) };

            // The list grid docks to the top and auto-sizes to its rows. When the rows exceed the
            // panel height, the panel's AutoScroll shows a vertical scrollbar.
            _grid = NewColumnGrid();
            _grid.Dock = DockStyle.Top;
            _grid.AutoSize = true;
            _grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _scroll.Controls.Add(_grid);

            // Every layout pass of the scroll panel rechecks whether its scrollbar is visible and
            // pads the header to match.
            _scroll.Layout += delegate { SyncHeaderGutter(); };
            root.Controls.Add(_scroll, 0, 2);

            var actions = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 4)
            };
            Button add = new Button { Text = "Add mapping", AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
            add.Click += delegate { AddCustomRow(); };
            Button suggest = new Button { Text = "Suggest sources", AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
            suggest.Click += delegate { SuggestSources(); };
            Button match = new Button { Text = "Match destinations to source", AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
            match.Click += delegate { MatchDestinations(); };
            Button clear = new Button { Text = "Clear all", AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
            clear.Click += delegate { ClearAll(); };
            actions.Controls.Add(add);
            actions.Controls.Add(suggest);
            actions.Controls.Add(match);
            actions.Controls.Add(clear);
            root.Controls.Add(actions, 0, 3);

            _chkOverwrite = new CheckBox
            {
                Text = "Overwrite existing values (otherwise populated destination values are preserved)",
                AutoSize = true,
                Checked = _config.OverwriteExisting,
                Margin = new Padding(3, 6, 3, 4)
            };
            root.Controls.Add(_chkOverwrite, 0, 4);

            _status = new Label { AutoSize = true, MaximumSize = new Size(720, 0), ForeColor = Color.FromArgb(90, 90, 90), Margin = new Padding(3, 2, 3, 8) };
            root.Controls.Add(_status, 0, 5);

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 0)
            };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, Margin = new Padding(6, 0, 0, 0), MinimumSize = new Size(IqTheme.ButtonW, 0) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(IqTheme.ButtonW, 0) };
            // OK closes the dialog through its DialogResult and, via this handler, fills
            // ResultConfig. Cancel never sets it, so it stays null unless OK is clicked.
            ok.Click += delegate { CaptureResult(); };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            root.Controls.Add(buttons, 0, 6);

            Controls.Add(root);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static TableLayoutPanel NewColumnGrid()
        {
            // Columns: a fixed 170 px field label, four equal 25% combo columns, and a fixed 40 px
            // column for the remove button. The percent columns share whatever width remains after
            // the fixed ones, so header and list line up only when both grids get the same width.
            var t = new TableLayoutPanel { ColumnCount = 6, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40F));
            return t;
        }

        private void SyncHeaderGutter()
        {
            if (_header == null || _scroll == null) return;
            // A visible scrollbar takes VerticalScrollBarWidth from the list's width, and padding
            // the header's right side by the same amount keeps the percent columns aligned.
            // Example: with a 17 px scrollbar the header gets a right padding of 17, and 0 again
            // once all rows fit.
            int gutter = _scroll.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
            // Padding is reassigned only when it differs, so an unchanged gutter does not set off
            // another layout.
            if (_header.Padding.Right != gutter)
                _header.Padding = new Padding(0, 0, gutter, 0);
        }

        private void AddHeaderCell(TableLayoutPanel target, string text, int col)
        {
            // The bold font is derived from the form's own font, so it follows the form's family
            // and size.
            target.Controls.Add(new Label { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 3, 10, 6) }, col, 0);
        }

        private void LoadRows()
        {
            // Null entries in the configuration's rows are skipped.
            _rows.Clear();
            foreach (var m in _config.Rows)
                if (m != null) AddRow(m);
            RebuildGrid();
        }

        private void AddRow(ParamMappingRow model)
        {
            var ui = new RowUi { Model = model };
            // Custom rows get an editable label text box and a remove button. Built-in rows show a
            // fixed label taken from the model.
            if (model.IsCustom)
            {
                ui.LabelEdit = new TextBox { Text = model.CustomLabel ?? "", Width = 110, Margin = new Padding(3) };
            }
            else
            {
                ui.LabelStatic = new Label { Text = model.Label(), AutoSize = true, Margin = new Padding(3, 6, 10, 3) };
            }
            // The warning label stays empty until UpdateStatus finds a missing selection in this
            // row.
            ui.Warn = new Label { Text = "", AutoSize = true, ForeColor = Color.FromArgb(176, 0, 32), Margin = new Padding(0, 6, 0, 3) };

            ui.Source = MakeCombo(_sourceAvail, model.Source);
            ui.DestConduit = MakeCombo(_conduitAvail, model.DestConduit);
            ui.DestFitting = MakeCombo(_fittingAvail, model.DestFitting);
            ui.DestRun = MakeCombo(_runAvail, model.DestRun);

            if (model.IsCustom)
            {
                ui.Remove = new Button { Text = "✕", AutoSize = true, Width = 28, Margin = new Padding(3) };
                // Removing drops only the RowUi. The model row then never reaches CaptureResult,
                // so it is absent from the result.
                ui.Remove.Click += delegate
                {
                    _rows.Remove(ui);
                    RebuildGrid();
                    UpdateStatus();
                };
            }
            _rows.Add(ui);
        }

        private ComboBox MakeCombo(System.Collections.Generic.List<ParamIdentity> available, ParamIdentity selected)
        {
            var cbo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, MinimumSize = new Size(120, 0), Margin = new Padding(3) };

            // (None) always first.
            cbo.Items.Add(new ParamOption(ParamIdentity.None(), false));
            // Validation uses only the saved selection and the available list, so it can run
            // before the items are added.
            var verdict = MappingValidator.ValidateSlot(selected, available);

            foreach (var p in available) cbo.Items.Add(new ParamOption(p, false));

            // An Ok verdict with a live identity selects the matching available entry. A Missing
            // verdict appends a warning placeholder carrying the saved identity and selects it.
            // Any other verdict leaves index 0, (None). Example: available [A, B] with a saved B
            // that validates Ok gives items [(None), A, B] and index 2.
            int idx = 0;
            if (verdict.Status == SlotStatus.Ok && verdict.Live != null)
            {
                // Matching is done with SameParameterAs against the live identity from the
                // verdict, not against the saved one.
                for (int i = 0; i < cbo.Items.Count; i++)
                {
                    var opt = cbo.Items[i] as ParamOption;
                    if (opt != null && !opt.Missing && opt.Id.SameParameterAs(verdict.Live)) { idx = i; break; }
                }
            }
            else if (verdict.Status == SlotStatus.Missing)
            {
                cbo.Items.Add(new ParamOption(selected, true));
                idx = cbo.Items.Count - 1;
            }
            cbo.SelectedIndex = idx;

            // Attached after the initial selection, so setting SelectedIndex above raises no
            // status update during construction.
            cbo.SelectedIndexChanged += delegate { UpdateComboTooltip(cbo); UpdateStatus(); };
            SizeDropDown(cbo);
            UpdateComboTooltip(cbo);
            return cbo;
        }

        private void SizeDropDown(ComboBox cbo)
        {
            // The drop-down is widened to the longest item text plus the scrollbar width and 12
            // px, clamped between 120 px and the working-area width less 80. Example: a 300 px
            // longest item with a 17 px scrollbar gives 329.
            int width = 0;
            foreach (var item in cbo.Items)
            {
                int w = TextRenderer.MeasureText(item != null ? item.ToString() : string.Empty, cbo.Font).Width;
                if (w > width) width = w;
            }
            width += SystemInformation.VerticalScrollBarWidth + 12;
            int maxWidth;
            // If the screen for this form can't be found, the primary screen's working width is
            // used instead.
            try { maxWidth = Screen.FromControl(this).WorkingArea.Width - 80; }
            catch { maxWidth = Screen.PrimaryScreen.WorkingArea.Width - 80; }
            if (width > maxWidth) width = maxWidth;
            if (width < 120) width = 120;
            cbo.DropDownWidth = width;
        }

        private void UpdateComboTooltip(ComboBox cbo)
        {
            var opt = SelectedOption(cbo);
            // No selection shows "(None)". A missing placeholder shows its warning text, and
            // anything else shows the identity's DisplayLabel.
            string text = opt == null ? "(None)" : (opt.Missing ? opt.ToString() : opt.Id.DisplayLabel());
            _tips.SetToolTip(cbo, text);
        }

        private void AddCustomRow()
        {
            // The grid is rebuilt before scrolling so that the new row's label cell exists to
            // scroll to.
            AddRow(ParamMappingRow.Custom(""));
            RebuildGrid();
            UpdateStatus();
            // Scroll to the new row and focus its label.
            RowUi last = _rows.Count > 0 ? _rows[_rows.Count - 1] : null;
            if (last != null && last.Cell != null)
            {
                // Failures while scrolling or focusing are ignored, and the row stays added either
                // way.
                try { _scroll.ScrollControlIntoView(last.Cell); } catch { }
                if (last.LabelEdit != null) { try { last.LabelEdit.Focus(); } catch { } }
            }
        }

        private void RebuildGrid()
        {
            _grid.SuspendLayout();
            // Controls.Clear detaches the existing controls without disposing them. The combos,
            // labels and buttons live on in each RowUi and are re-added, while each row gets a
            // fresh label cell. Row indices restart at 0, so removing a row leaves no gap.
            _grid.Controls.Clear();
            int r = 0;
            foreach (RowUi ui in _rows)
            {
                Control label = ui.LabelStatic;
                if (label == null) label = ui.LabelEdit;
                // The label and the warning text share column 0 through this flow panel.
                var cell = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
                cell.Controls.Add(label);
                cell.Controls.Add(ui.Warn);
                ui.Cell = cell;
                _grid.Controls.Add(cell, 0, r);
                _grid.Controls.Add(ui.Source, 1, r);
                _grid.Controls.Add(ui.DestConduit, 2, r);
                _grid.Controls.Add(ui.DestFitting, 3, r);
                _grid.Controls.Add(ui.DestRun, 4, r);
                if (ui.Remove != null) _grid.Controls.Add(ui.Remove, 5, r);
                r++;
            }
            _grid.ResumeLayout();
            // The row count may have changed whether a scrollbar is needed.
            SyncHeaderGutter();
        }

        private void SuggestSources()
        {
            var names = new System.Collections.Generic.List<string>();
            // Names are collected in _sourceAvail order, so the index returned by the matcher is
            // also an index into _sourceAvail.
            foreach (var p in _sourceAvail) names.Add(p.DisplayName ?? "");

            int applied = 0;
            int ambiguous = 0;
            foreach (RowUi ui in _rows)
            {
                // Custom rows and rows that already have a source are left alone. Only built-in
                // rows whose source shows (None) get a suggestion.
                if (ui.Model.IsCustom) continue;
                var current = SelectedOption(ui.Source);
                if (current != null && !current.Id.IsNone) continue;
                var s = ParamSemanticMatcher.SuggestForField(ui.Model.Field, names);
                if (!s.HasSuggestion) continue;
                // Ambiguous results are counted for the message but not applied.
                if (s.Ambiguous) { ambiguous++; continue; }
                SelectSourceByIndex(ui.Source, s.Index);
                applied++;
            }
            // Each applied selection fires the combo's change handler, which rewrites the status
            // line. This text is set afterwards, so it is what remains on screen.
            string text = "Suggested " + applied + " source parameter(s).";
            if (ambiguous > 0) text += " " + ambiguous + " field(s) had more than one equally-likely match — select those manually.";
            text += " Review and click OK to confirm.";
            _status.Text = text;
            _status.ForeColor = Color.FromArgb(90, 90, 90);
        }

        private void SelectSourceByIndex(ComboBox cbo, int availIndex)
        {
            // The combo holds (None) before the available items, so the entry is looked up by
            // identity rather than by position.
            var id = _sourceAvail[availIndex];
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                var opt = cbo.Items[i] as ParamOption;
                if (opt != null && !opt.Missing && opt.Id.SameParameterAs(id))
                {
                    cbo.SelectedIndex = i;
                    return;
                }
            }
        }

        private void ClearAll()
        {
            // Resets only the combo selections. The row models stay unchanged until OK.
            foreach (RowUi ui in _rows)
            {
                SelectNone(ui.Source);
                SelectNone(ui.DestConduit);
                SelectNone(ui.DestFitting);
                SelectNone(ui.DestRun);
            }
            UpdateComboTooltips();
            _status.Text = "All mappings cleared to (None). No model values were changed.";
            _status.ForeColor = Color.FromArgb(90, 90, 90);
        }

        private void MatchDestinations()
        {
            int matched = 0;
            int sourcedRows = 0;
            var unmatchedRows = new System.Collections.Generic.List<string>();
            foreach (RowUi ui in _rows)
            {
                var s = SelectedOption(ui.Source);
                // A row without a usable source has all three destinations reset to (None). This
                // includes a row whose source is a missing placeholder.
                if (s == null || s.Id.IsNone || s.Missing)
                {
                    SelectNone(ui.DestConduit);
                    SelectNone(ui.DestFitting);
                    SelectNone(ui.DestRun);
                    continue;
                }
                sourcedRows++;
                var rowUnmatched = new System.Collections.Generic.List<string>();
                // Each category is matched on its own, and each success adds 1. Each failure is
                // noted by category for this row's message. Example: conduit and run match but
                // fittings is ambiguous, giving 2 added and "Conduit Fittings (ambiguous)" listed.
                matched += ApplyMatch(ui.DestConduit, s.Id, _conduitAvail, "Conduit", rowUnmatched);
                matched += ApplyMatch(ui.DestFitting, s.Id, _fittingAvail, "Conduit Fittings", rowUnmatched);
                matched += ApplyMatch(ui.DestRun, s.Id, _runAvail, "Conduit Runs", rowUnmatched);
                if (rowUnmatched.Count > 0) unmatchedRows.Add(RowLabel(ui) + ": " + string.Join(", ", rowUnmatched.ToArray()));
            }
            UpdateComboTooltips();
            string text = "Matched " + matched + " destination(s) across " + sourcedRows + " row(s) with a source.";
            if (unmatchedRows.Count > 0)
                text += "  No match → (None) for — " + string.Join("; ", unmatchedRows.ToArray()) + ".";
            _status.Text = text;
            // The status turns red when any sourced row had a category without a match.
            _status.ForeColor = unmatchedRows.Count > 0 ? Color.FromArgb(176, 0, 32) : Color.FromArgb(90, 90, 90);
        }

        private int ApplyMatch(ComboBox cbo, ParamIdentity source,
            System.Collections.Generic.List<ParamIdentity> available, string categoryLabel,
            System.Collections.Generic.List<string> unmatched)
        {
            // A Matched result still counts as no match if the matched identity isn't among this
            // combo's non-missing items. The combo then falls back to (None).
            var r = DestinationMatcher.MatchDestination(source, available);
            if (r.Status == DestMatchStatus.Matched)
            {
                if (SelectIdentity(cbo, r.Match)) return 1;
                SelectNone(cbo);
                unmatched.Add(categoryLabel + " (no match)");
                return 0;
            }
            SelectNone(cbo);
            unmatched.Add(categoryLabel + (r.Status == DestMatchStatus.Ambiguous ? " (ambiguous)" : " (no match)"));
            return 0;
        }

        private static string RowLabel(RowUi ui)
        {
            // A custom row with a blank or absent label text is reported as "Custom".
            if (ui.Model.IsCustom)
                return (ui.LabelEdit == null || string.IsNullOrWhiteSpace(ui.LabelEdit.Text)) ? "Custom" : ui.LabelEdit.Text;
            return ui.Model.Label();
        }

        private static void SelectNone(ComboBox cbo)
        {
            // Null or empty combos are left as they are. Otherwise the first non-missing (None)
            // item is chosen, with index 0 as the fallback, which MakeCombo fills with (None).
            if (cbo == null || cbo.Items.Count == 0) return;
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                var opt = cbo.Items[i] as ParamOption;
                if (opt != null && !opt.Missing && opt.Id.IsNone) { cbo.SelectedIndex = i; return; }
            }
            cbo.SelectedIndex = 0;
        }

        private static bool SelectIdentity(ComboBox cbo, ParamIdentity id)
        {
            // Returns false, leaving the selection unchanged, when no non-missing item matches.
            if (cbo == null || id == null) return false;
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                var opt = cbo.Items[i] as ParamOption;
                if (opt != null && !opt.Missing && opt.Id.SameParameterAs(id)) { cbo.SelectedIndex = i; return true; }
            }
            return false;
        }

        private void UpdateComboTooltips()
        {
            foreach (RowUi ui in _rows)
            {
                UpdateComboTooltip(ui.Source);
                UpdateComboTooltip(ui.DestConduit);
                UpdateComboTooltip(ui.DestFitting);
                UpdateComboTooltip(ui.DestRun);
            }
        }

        private void UpdateStatus()
        {
            int warnings = 0;
            int valid = 0;
            foreach (RowUi ui in _rows)
            {
                // A row warns when any of its four combos shows a missing placeholder.
                bool rowWarn = IsMissing(ui.Source) || IsMissing(ui.DestConduit) || IsMissing(ui.DestFitting) || IsMissing(ui.DestRun);
                ui.Warn.Text = rowWarn ? "  ⚠ remap" : "";
                if (rowWarn) warnings++;

                var src = SelectedOption(ui.Source);
                // A row counts as transferring when its source isn't (None) and at least one
                // destination isn't (None).
                bool anyDest = !IsNoneOpt(ui.DestConduit) || !IsNoneOpt(ui.DestFitting) || !IsNoneOpt(ui.DestRun);
                if (src != null && !src.Id.IsNone && anyDest) valid++;
            }
            string text = valid + " field(s) will transfer.";
            if (warnings > 0)
                text += "  " + warnings + " row(s) reference a parameter that no longer exists — remap or set to (None).";
            _status.Text = text;
            _status.ForeColor = warnings > 0 ? Color.FromArgb(176, 0, 32) : Color.FromArgb(90, 90, 90);
        }

        private void CaptureResult()
        {
            // The result starts from a Clone() of _config with its rows cleared. Settings other
            // than the rows and the overwrite flag therefore carry over from _config.
            var r = _config.Clone();
            r.Rows.Clear();
            r.OverwriteExisting = _chkOverwrite.Checked;
            foreach (RowUi ui in _rows)
            {
                // Selections are written into the row models held by the RowUi entries; no new row
                // objects are created here.
                var m = ui.Model;
                if (m.IsCustom)
                    m.CustomLabel = ui.LabelEdit != null ? ui.LabelEdit.Text : m.CustomLabel;
                // A missing placeholder yields its saved identity, so an unresolved reference is
                // kept rather than turned into (None).
                m.Source = IdentityOf(ui.Source);
                m.DestConduit = IdentityOf(ui.DestConduit);
                m.DestFitting = IdentityOf(ui.DestFitting);
                m.DestRun = IdentityOf(ui.DestRun);
                // Custom rows with a blank label and nothing effectively mapped are dropped.
                // Built-in rows are always kept.
                if (m.IsCustom && m.IsEffectivelyEmpty() && string.IsNullOrWhiteSpace(m.CustomLabel)) continue;
                r.Rows.Add(m);
            }
            ResultConfig = r.Clone();
        }

        private static ParamIdentity IdentityOf(ComboBox cbo)
        {
            var opt = SelectedOption(cbo);
            // A null selection or a null identity both become None. Otherwise the selected
            // identity's Clone() is returned.
            return opt == null ? ParamIdentity.None() : (opt.Id == null ? ParamIdentity.None() : opt.Id.Clone());
        }

        private static ParamOption SelectedOption(ComboBox cbo)
        {
            return cbo == null ? null : cbo.SelectedItem as ParamOption;
        }

        private static bool IsMissing(ComboBox cbo)
        {
            var o = SelectedOption(cbo);
            return o != null && o.Missing;
        }

        private static bool IsNoneOpt(ComboBox cbo)
        {
            var o = SelectedOption(cbo);
            // No selection at all also counts as (None).
            return o == null || o.Id == null || o.Id.IsNone;
        }

        /// <summary>
        /// Holds the controls for one grid row together with the model they edit. Cell is the
        /// column-0 panel that each RebuildGrid recreates. LabelEdit and Remove are set only for
        /// custom rows, and LabelStatic only for built-in ones.
        /// </summary>
        private sealed class RowUi
        {
            public ParamMappingRow Model;
            public Label LabelStatic;
            public TextBox LabelEdit;
            public Label Warn;
            public Control Cell;
            public ComboBox Source;
            public ComboBox DestConduit;
            public ComboBox DestFitting;
            public ComboBox DestRun;
            public Button Remove;
        }

        /// <summary>
        /// A combo item wrapping an identity; the combo displays its ToString text. Missing marks a
        /// placeholder for a saved parameter that validation reported as missing.
        /// </summary>
        private sealed class ParamOption
        {
            public ParamIdentity Id { get; private set; }
            public bool Missing { get; private set; }

            public ParamOption(ParamIdentity id, bool missing)
            {
                // A null identity becomes None, so Id is never null.
                Id = id ?? ParamIdentity.None();
                Missing = missing;
            }

            public override string ToString()
            {
                // Missing items show a warning mark and the stored display name, or "(unknown)"
                // when that name is null.
                if (Missing) return "⚠ " + (Id.DisplayName ?? "(unknown)") + " (missing — remap)";
                return Id.DisplayLabel();
            }
        }
    }
}
