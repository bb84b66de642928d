/*
 * Builds a modal WinForms workspace where the user picks a run source (host model or a loaded
 * link) and a scope, checks recorded runs in a list, and sets placement, conflict, commit, bank
 * and field-marker options. Every option lives in the shared RunWorkspaceSession: the constructor
 * copies it into the controls through RestoreFromSession, and WriteToSession copies the controls
 * back before any button acts. Buttons tied to a WorkspaceAction write the session, record the
 * action and close with OK, so the caller can do the model work and open a fresh form that
 * restores itself. Library load, save, group save and type/level mapping run without closing and
 * refill the list in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Record / Rebuild Runs workspace. Each Revit-side job closes the form with an <see cref="Action"/>;
    /// the command does the work and opens a new form, which restores itself from the shared
    /// <see cref="RunWorkspaceSession"/>. Esc / Close leaves <see cref="Action"/> at None.
    /// </summary>
    public sealed class MultiRunWorkspaceForm : Form
    {
        /// <summary>
        /// The caller reads this after the form closes. Because Action is an auto-property that
        /// only CloseWith assigns, a form dismissed any other way reports the enum's zero value.
        /// </summary>
        public enum WorkspaceAction
        {
            /// <summary>
            /// Must stay zero so that an Action never assigned reads as "no job".
            /// </summary>
            None = 0,
            ScanRuns, PickStartPoint, Preview, ClearPreview, Rebuild, ZoomToSource,
            PickFitStart, PickFitEnd, PreviewFit, BuildFit, PreviewBank, BuildBank, BuildFieldMarkers, CompareSelectedRun
        }

        /// <summary>A loaded link the user can scan.</summary>
        public sealed class LinkChoice
        {
            /// <summary>
            /// Matched against the session's SelectedLinkInstanceId when the Source combo is
            /// restored.
            /// </summary>
            public long Id;
            public string Name;
            /// <summary>
            /// Supplies the text the Source combo shows for this entry.
            /// </summary>
            public override string ToString() => Name;
        }

        private readonly RunTemplateLibrary _library;
        /// <summary>
        /// Never null after construction, because a null argument is replaced by a default session.
        /// </summary>
        private readonly RunWorkspaceSession _session;
        /// <summary>
        /// List order fixes the Source combo indexes: the host model is index 0 and link i sits at
        /// index i + 1.
        /// </summary>
        private readonly List<LinkChoice> _links;
        private readonly ComboBox _source, _scope, _placement, _conflict, _policy, _fraction;
        private readonly TextBox _offX, _offY, _offZ, _rotation;
        private readonly CheckBox _mirror, _reverse, _connectEnds, _couplings;
        private readonly NumericUpDown _bankRows, _bankCols, _bankColSpacing, _bankRowSpacing, _bankSize;
        private readonly ListView _runs;
        private readonly Label _status;
        /// <summary>
        /// Set while FillRuns repopulates the list, so ItemChecked events raised as rows are added
        /// do not write back into the session items.
        /// </summary>
        private bool _restoring;

        /// <summary>
        /// Set only by CloseWith. Close or Esc leaves it at None.
        /// </summary>
        public WorkspaceAction Action { get; private set; }
        /// <summary>
        /// Set only for ZoomToSource. It holds the highlighted row's run, not a checked one, and
        /// stays null otherwise.
        /// </summary>
        public RunBatchItem ZoomTarget { get; private set; }

        /// <summary>
        /// RestoreFromSession assigns session enum values straight to combo indexes. The item order
        /// added to each combo must therefore match its enum's numeric order, or restoring throws
        /// or shows the wrong option.
        /// </summary>
        public MultiRunWorkspaceForm(RunTemplateLibrary library, RunWorkspaceSession session, List<LinkChoice> links,
            List<string> hostTypeNames, List<HostConduitType> hostConduitTypes)
        {
            _library = library;
            // A null session becomes a fresh default one, so every later member can use _session
            // without a null check.
            _session = session ?? new RunWorkspaceSession();
            _links = links ?? new List<LinkChoice>();

            Text = "Record / Rebuild Conduit Runs";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(980, 620);
            MinimumSize = new Size(820, 480);
            KeyPreview = true;

            // ── Source and scope ──
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            _source = new ComboBox { Name = "cmbSource", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            // The host model is always item 0, so a link's combo index is its _links index plus
            // one. RestoreFromSession and WriteToSession both depend on this.
            _source.Items.Add("Host model");
            foreach (var l in _links) _source.Items.Add(l);
            _scope = new ComboBox { Name = "cmbScope", DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            // The order must match RunScope, because the selected index is cast to and from that
            // enum.
            _scope.Items.AddRange(new object[] { "Selected conduits", "Active view", "Whole project" });
            top.Controls.Add(new Label { Text = "Source:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            top.Controls.Add(_source);
            top.Controls.Add(new Label { Text = "Scope:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            top.Controls.Add(_scope);
            // Scan is an action button, so scanning closes the form. The library and mapping
            // buttons below are plain buttons that keep it open.
            top.Controls.Add(ActionButton("btnScan", "Scan", WorkspaceAction.ScanRuns));
            top.Controls.Add(PlainButton("btnLoad", "Load from Library…", OnLoadLibrary));
            top.Controls.Add(PlainButton("btnSave", "Save Selected to Library", OnSaveSelected));
            top.Controls.Add(PlainButton("btnSaveGroup", "Save Selected as Route Group", OnSaveGroup));
            top.Controls.Add(PlainButton("btnMap", "Map Types / Levels…", OnMap));

            // ── Runs ──
            _runs = new ListView { Name = "lvRuns", Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false };
            _runs.Columns.Add("Run", 220);
            _runs.Columns.Add("Status", 130);
            _runs.Columns.Add("Size", 60);
            _runs.Columns.Add("Type", 160);
            _runs.Columns.Add("Length", 90);
            _runs.Columns.Add("Conduits", 60);
            _runs.Columns.Add("Source", 160);
            // Each check toggle is written straight to its RunBatchItem. The guard skips toggles
            // raised while FillRuns is rebuilding the rows.
            _runs.ItemChecked += (s, e) => { if (!_restoring && e.Item.Tag is RunBatchItem it) it.Selected = e.Item.Checked; };

            // ── Placement and rebuild options ──
            var opts = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 96, Padding = new Padding(4) };
            _placement = new ComboBox { Name = "cmbPlacement", DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            // The order must match PlacementMode, since the index is cast directly.
            _placement.Items.AddRange(new object[] { "Original location", "Picked start point", "Offset from original" });
            _offX = new TextBox { Name = "txtOffsetX", Width = 60 };
            _offY = new TextBox { Name = "txtOffsetY", Width = 60 };
            _offZ = new TextBox { Name = "txtOffsetZ", Width = 60 };
            _rotation = new TextBox { Name = "txtRotation", Width = 50 };
            _mirror = new CheckBox { Name = "chkMirror", Text = "Mirror", AutoSize = true };
            _reverse = new CheckBox { Name = "chkReverse", Text = "Reverse", AutoSize = true };
            _connectEnds = new CheckBox { Name = "chkConnectEnds", Text = "Connect ends", AutoSize = true };
            _conflict = new ComboBox { Name = "cmbConflict", DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            // The order must match ConflictBehavior, since the index is cast directly.
            _conflict.Items.AddRange(new object[] { "Skip existing", "Replace own only", "Create anyway" });
            _policy = new ComboBox { Name = "cmbPolicy", DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            // The order must match BatchCommitPolicy, since the index is cast directly.
            _policy.Items.AddRange(new object[] { "Approve summary", "All or nothing", "Continue on failure" });
            opts.Controls.Add(new Label { Text = "Place at:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_placement);
            opts.Controls.Add(new Label { Text = "Offset X/Y/Z:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_offX); opts.Controls.Add(_offY); opts.Controls.Add(_offZ);
            opts.Controls.Add(new Label { Text = "Rotate°:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_rotation);
            opts.Controls.Add(_mirror); opts.Controls.Add(_reverse); opts.Controls.Add(_connectEnds);
            opts.Controls.Add(new Label { Text = "Existing:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_conflict);
            opts.Controls.Add(new Label { Text = "Commit:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_policy);
            opts.SetFlowBreak(_policy, true);   // bank and field-marker options on a row of their own
            // Rows and columns start at 1. Maximum keeps the NumericUpDown default, and assigning
            // a Value outside Minimum..Maximum throws, so restored session counts must fall in
            // that range.
            _bankRows = new NumericUpDown { Name = "nudBankRows", Width = 45, Minimum = 1 };
            _bankCols = new NumericUpDown { Name = "nudBankCols", Width = 45, Minimum = 1 };
            // Spacings and size are shown in inches, converted from the session's feet. The same
            // default range check applies, so a restored value of 0.5 ft shows as 6.00.
            _bankColSpacing = new NumericUpDown { Name = "nudBankColSpacing", Width = 60, DecimalPlaces = 2, Increment = 0.25M };
            _bankRowSpacing = new NumericUpDown { Name = "nudBankRowSpacing", Width = 60, DecimalPlaces = 2, Increment = 0.25M };
            _bankSize = new NumericUpDown { Name = "nudBankSize", Width = 60, DecimalPlaces = 2, Increment = 0.25M };
            _fraction = new ComboBox { Name = "cmbFieldFraction", DropDownStyle = ComboBoxStyle.DropDownList, Width = 50 };
            // The combo holds boxed ints. RestoreFromSession selects an entry by value equality,
            // and WriteToSession unboxes SelectedItem with an int cast.
            _fraction.Items.AddRange(new object[] { 1, 2, 4, 8, 16, 32 });
            _couplings = new CheckBox { Name = "chkFieldCouplings", Text = "Mark couplings", AutoSize = true };
            opts.Controls.Add(new Label { Text = "Bank rows/cols:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_bankRows); opts.Controls.Add(_bankCols);
            opts.Controls.Add(new Label { Text = "Spacing col/row (in):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_bankColSpacing); opts.Controls.Add(_bankRowSpacing);
            opts.Controls.Add(new Label { Text = "Size (in, 0 = run's):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_bankSize);
            opts.Controls.Add(new Label { Text = "Markers to 1/", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            opts.Controls.Add(_fraction); opts.Controls.Add(_couplings);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(4) };
            buttons.Controls.Add(ActionButton("btnPickStart", "Pick Start Point", WorkspaceAction.PickStartPoint));
            buttons.Controls.Add(ActionButton("btnPreview", "Preview", WorkspaceAction.Preview));
            buttons.Controls.Add(ActionButton("btnClearPreview", "Clear Preview", WorkspaceAction.ClearPreview));
            buttons.Controls.Add(ActionButton("btnZoom", "Zoom to Source", WorkspaceAction.ZoomToSource));
            buttons.Controls.Add(ActionButton("btnRebuild", "Rebuild Selected", WorkspaceAction.Rebuild));
            buttons.Controls.Add(ActionButton("btnFitStart", "Fit: Pick Start", WorkspaceAction.PickFitStart));
            buttons.Controls.Add(ActionButton("btnFitEnd", "Fit: Pick End", WorkspaceAction.PickFitEnd));
            buttons.Controls.Add(ActionButton("btnPreviewFit", "Preview Fit", WorkspaceAction.PreviewFit));
            buttons.Controls.Add(ActionButton("btnBuildFit", "Build Fit", WorkspaceAction.BuildFit));
            buttons.Controls.Add(ActionButton("btnPreviewBank", "Preview Bank", WorkspaceAction.PreviewBank));
            buttons.Controls.Add(ActionButton("btnBuildBank", "Build Bank", WorkspaceAction.BuildBank));
            buttons.Controls.Add(ActionButton("btnFieldMarkers", "Field Markers", WorkspaceAction.BuildFieldMarkers));
            buttons.Controls.Add(ActionButton("btnCompare", "Compare Built Run", WorkspaceAction.CompareSelectedRun));
            // Close is not wired to an action. Its Cancel result skips WriteToSession, so option
            // edits are not copied back, though run check marks already were through ItemChecked.
            var close = new Button { Name = "btnClose", Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.Add(close);
            CancelButton = close;

            _status = new Label { Name = "lblStatus", Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(6, 3, 6, 0) };

            // WinForms docks the most recently added control first. Top claims the upper edge,
            // then status, buttons and options stack upward from the bottom edge, and the run list
            // fills what remains.
            Controls.Add(_runs);
            Controls.Add(opts);
            Controls.Add(buttons);
            Controls.Add(_status);
            Controls.Add(top);

            // Runs last so every control exists before values are pushed into it and the list is
            // filled.
            RestoreFromSession();
        }

        /// <summary>Decimal feet as ft-in to the nearest 1/8" (e.g. 2'-4 1/2").</summary>
        public static string FormatLengthPublic(double feet)
        {
            // A negative input is formatted by its magnitude and gets a leading minus sign, so
            // -0.5 becomes -0'-6".
            var neg = feet < 0;
            var abs = Math.Abs(feet);
            var wholeFeet = (int)Math.Floor(abs);
            // The fractional foot is converted to eighths of an inch (12 × 8 = 96 per foot).
            // Rounding can reach a full 96.
            var remainingEighths = (int)Math.Round((abs - wholeFeet) * 12 * 8);
            // Carries a rounded-up full foot: 1.999 ft gives 0.999 × 96 = 95.9, which rounds to
            // 96, so the result is 2'-0" rather than 1'-12".
            if (remainingEighths == 96) { wholeFeet++; remainingEighths = 0; }
            // Whole inches are remaining/8, and the leftover eighths become a reduced fraction, or
            // nothing when zero.
            var text = wholeFeet + "'-" + (remainingEighths / 8) + Eighths(remainingEighths % 8);
            return (neg ? "-" : "") + text + "\"";
        }

        /// <summary>Feet as inches to the nearest 1/8" (e.g. 0 3/4").</summary>
        public static string FormatInchesPublic(double feet)
        {
            // Example: 0.1 ft is 1.2 in, which is 9.6 eighths and rounds to 10. That gives 1 whole
            // inch plus 2 eighths, printed as 1 1/4".
            var totalEighths = (int)Math.Round(feet * 12 * 8);
            return (totalEighths / 8) + Eighths(totalEighths % 8) + "\"";
        }

        private static string Eighths(int eighths)
        {
            // Zero leftover eighths returns nothing, so whole inches print alone, such as 3".
            if (eighths == 0) return "";
            // g is the largest of 4, 2 and 1 that divides the count, which reduces the fraction: 6
            // gives 3/4, 4 gives 1/2, and 5 stays 5/8.
            int g = eighths % 4 == 0 ? 4 : eighths % 2 == 0 ? 2 : 1;
            return " " + (eighths / g) + "/" + (8 / g);
        }

        /// <summary>
        /// Buttons made here never do work themselves. They only hand their action back to the
        /// caller through CloseWith.
        /// </summary>
        private Button ActionButton(string name, string text, WorkspaceAction action)
        {
            var b = new Button { Name = name, Text = text, AutoSize = true };
            b.Click += (s, e) => CloseWith(action);
            return b;
        }

        /// <summary>
        /// For jobs the form handles itself while staying open.
        /// </summary>
        private static Button PlainButton(string name, string text, EventHandler click)
        {
            var b = new Button { Name = name, Text = text, AutoSize = true };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Writes the controls into the session first, so the caller and the next form see current
        /// options. The write happens even when the close is then refused.
        /// </summary>
        private void CloseWith(WorkspaceAction action)
        {
            WriteToSession();
            Action = action;
            // ZoomToSource needs a highlighted row. Without one, Action is reset to None, a hint
            // is shown, and the form stays open.
            if (action == WorkspaceAction.ZoomToSource) ZoomTarget = SelectedItem();
            if (action == WorkspaceAction.ZoomToSource && ZoomTarget == null) { _status.Text = "Select a run to zoom to."; Action = WorkspaceAction.None; return; }
            // OK distinguishes a chosen job from Close or Esc, which yield Cancel.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Uses the first highlighted row, not the checked ones. It returns null when nothing is
        /// highlighted.
        /// </summary>
        private RunBatchItem SelectedItem() =>
            _runs.SelectedItems.Count > 0 ? _runs.SelectedItems[0].Tag as RunBatchItem : null;

        private void RestoreFromSession()
        {
            var s = _session;
            // Falls back to the host model (index 0) when the session names a link that is not in
            // _links, because FindIndex returns -1 and src stays 0.
            int src = 0;
            if (s.SourceKind == RunSourceKind.Link)
            {
                int i = _links.FindIndex(l => l.Id == s.SelectedLinkInstanceId);
                if (i >= 0) src = i + 1;
            }
            _source.SelectedIndex = src;
            // Each of these casts becomes an index directly. A session value outside the combo's
            // item count throws.
            _scope.SelectedIndex = (int)s.Scope;
            _placement.SelectedIndex = (int)s.Placement;
            _offX.Text = s.OffsetX; _offY.Text = s.OffsetY; _offZ.Text = s.OffsetZ;
            // Written with the invariant culture and at most two decimals: 12.345 shows as 12.35
            // and 90 as 90.
            _rotation.Text = s.RotationDeg.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _mirror.Checked = s.Mirror; _reverse.Checked = s.Reverse; _connectEnds.Checked = s.ConnectEnds;
            _conflict.SelectedIndex = (int)s.ConflictBehavior;
            _policy.SelectedIndex = (int)s.CommitPolicy;
            _bankRows.Value = s.Adaptive.Bank.Rows; _bankCols.Value = s.Adaptive.Bank.Cols;
            // The session stores feet and the spinners show inches, so each value is multiplied by
            // 12.
            _bankColSpacing.Value = (decimal)(s.Adaptive.Bank.ColSpacingFeet * 12); _bankRowSpacing.Value = (decimal)(s.Adaptive.Bank.RowSpacingFeet * 12);
            _bankSize.Value = (decimal)(s.Adaptive.Bank.DefaultDiameterFeet * 12);
            _fraction.SelectedItem = s.Adaptive.FieldFractionDenominator; _couplings.Checked = s.Adaptive.FieldIncludeCouplings;
            // Filled last. Run statuses read the session's ConflictBehavior, not the combo.
            FillRuns();
        }

        /// <summary>
        /// Rebuilds every row from _session.Items, skipping null entries, then recomputes the
        /// status line.
        /// </summary>
        private void FillRuns()
        {
            _restoring = true;
            _runs.BeginUpdate();
            _runs.Items.Clear();
            foreach (var it in _session.Items)
            {
                if (it == null) continue;
                var row = new ListViewItem(it.Name ?? "") { Tag = it, Checked = it.Selected };
                // Status depends on the session's current ConflictBehavior. A change in the
                // Existing combo only shows after the session is written and the list is refilled.
                row.SubItems.Add(it.Status(_session.ConflictBehavior).ToString());
                row.SubItems.Add(FormatInchesPublic(it.DiameterFeet));
                row.SubItems.Add(it.TypeName ?? "");
                row.SubItems.Add(FormatLengthPublic(it.TotalLengthFeet));
                row.SubItems.Add(it.Conduits.ToString());
                row.SubItems.Add(it.SourceLabel ?? "");
                // Runs whose status is not buildable are drawn in red, while staying checkable.
                if (!BatchStatus.IsBuildable(it.Status(_session.ConflictBehavior))) row.ForeColor = Color.Firebrick;
                _runs.Items.Add(row);
            }
            _runs.EndUpdate();
            _restoring = false;
            // The total uses Items.Count, which includes null entries skipped above. The selected
            // count excludes them.
            var sum = _session.Items.Count(i => i != null && i.Selected);
            _status.Text = _session.Items.Count + " run(s), " + sum + " selected."
                + (_session.HasPickedPoint ? "  Start point picked." : "")
                + (_session.Adaptive.LastCompare == null ? "" : _session.Adaptive.LastCompare.Matches
                    ? "  Compare: the built run matches its template."
                    : "  Compare: " + _session.Adaptive.LastCompare.Diffs.Count + " difference(s) from its template.");
        }

        /// <summary>
        /// The inverse of RestoreFromSession. It also copies row check marks and records the
        /// highlighted run's template as the adaptive target.
        /// </summary>
        private void WriteToSession()
        {
            var s = _session;
            // Item 0 is a plain string, so the cast yields null and the host model is chosen.
            var link = _source.SelectedItem as LinkChoice;
            s.SourceKind = link != null ? RunSourceKind.Link : RunSourceKind.Host;
            s.SelectedLinkInstanceId = link != null ? link.Id : 0;
            s.SelectedLinkName = link?.Name;
            // Math.Max maps "no selection" (index -1) to the enum's first value. The same applies
            // to the other combo casts below.
            s.Scope = (RunScope)Math.Max(0, _scope.SelectedIndex);
            s.Placement = (PlacementMode)Math.Max(0, _placement.SelectedIndex);
            // Offsets are stored as raw text and are not parsed here.
            s.OffsetX = _offX.Text; s.OffsetY = _offY.Text; s.OffsetZ = _offZ.Text;
            // Rotation changes only when the text parses in the invariant culture. Float style
            // rejects separators, so "12,5" fails and the previous angle is kept.
            if (double.TryParse(_rotation.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rot)) s.RotationDeg = rot;
            s.Mirror = _mirror.Checked; s.Reverse = _reverse.Checked; s.ConnectEnds = _connectEnds.Checked;
            s.ConflictBehavior = (ConflictBehavior)Math.Max(0, _conflict.SelectedIndex);
            s.CommitPolicy = (BatchCommitPolicy)Math.Max(0, _policy.SelectedIndex);
            s.Adaptive.Bank.Rows = (int)_bankRows.Value; s.Adaptive.Bank.Cols = (int)_bankCols.Value;
            // Inches are divided by 12 to get feet, so 6.00 becomes 0.5.
            s.Adaptive.Bank.ColSpacingFeet = (double)_bankColSpacing.Value / 12; s.Adaptive.Bank.RowSpacingFeet = (double)_bankRowSpacing.Value / 12;
            s.Adaptive.Bank.DefaultDiameterFeet = (double)_bankSize.Value / 12;
            s.Adaptive.FieldFractionDenominator = (int)_fraction.SelectedItem; s.Adaptive.FieldIncludeCouplings = _couplings.Checked;
            // Check marks are copied again from the rows, so each item's Selected matches what the
            // list shows.
            foreach (ListViewItem row in _runs.Items)
                if (row.Tag is RunBatchItem it) it.Selected = row.Checked;
            var sel = SelectedItem();
            // The target changes only when a highlighted run has a template. Otherwise the
            // previous TargetTemplateId stays.
            if (sel?.Template != null) s.Adaptive.TargetTemplateId = sel.Template.TemplateId;
        }

        private void OnLoadLibrary(object sender, EventArgs e)
        {
            using (var dlg = new RouteLibraryChooserDialog(_library))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The current options are written before anything is added, because
                // RestoreFromSession below reloads every control from the session and would
                // otherwise discard unsaved edits.
                WriteToSession();
                var names = new List<string>();
                // Routes are added in one batch and groups one at a time. The count only covers
                // names the session reports as added.
                if (dlg.ChosenRoutes.Count > 0) names.AddRange(_session.AddLibraryRoutes(dlg.ChosenRoutes).AddedNames);
                foreach (var g in dlg.ChosenGroups) names.AddRange(_session.AddLibraryGroup(g).AddedNames);
                // All runs are recomputed after adding, so statuses reflect the new entries before
                // the controls are restored.
                _session.RecomputeAll();
                RestoreFromSession();   // a group switches the commit policy to all-or-nothing
                _status.Text = "Loaded " + names.Count + " route(s) from the library.";
            }
        }

        private void OnSaveSelected(object sender, EventArgs e)
        {
            WriteToSession();
            // Only runs the session reports as saveable count, so checked runs it excludes are
            // silently left out.
            var saveable = _session.SaveableSelected();
            if (saveable.Count == 0) { _status.Text = "Select one or more rebuildable runs to save."; return; }
            int saved = 0;
            foreach (var it in saveable)
            {
                // Overwrites any library entry with the same template. A failure shows a message
                // for that run, and the loop continues with the rest.
                try { _library.Save(it.Template, overwrite: true); saved++; }
                catch (Exception ex) { MessageBox.Show(this, "Could not save '" + it.Name + "':\n" + ex.Message, Text); }
            }
            // The count covers successes only.
            _status.Text = "Saved " + saved + " route(s) to the library.";
        }

        private void OnSaveGroup(object sender, EventArgs e)
        {
            WriteToSession();
            var saveable = _session.SaveableSelected();
            if (saveable.Count == 0) { _status.Text = "Select one or more rebuildable runs to save as a group."; return; }
            // The group's creation time is UTC round-trip text in the invariant culture.
            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            // The name lists at most three runs. With five runs A to E it reads "Group: A, B, C,
            // …".
            var name = "Group: " + string.Join(", ", saveable.Take(3).Select(i => i.Name)) + (saveable.Count > 3 ? ", …" : "");
            try
            {
                // Each group gets a fresh GUID in "N" form (32 digits, no hyphens). Saving does
                // not overwrite, so a failure is reported in a message box.
                _library.SaveGroup(ConduitRouteGroup.Create(Guid.NewGuid().ToString("N"), name, null, saveable.Select(i => i.Template), now), overwrite: false);
                _status.Text = "Saved route group '" + name + "' (" + saveable.Count + " run(s)) to the library.";
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not save the route group:\n" + ex.Message, Text); }
        }

        private void OnMap(object sender, EventArgs e)
        {
            WriteToSession();
            // Only runs carrying a mapping contribute. Unmatched type and level names are merged
            // without duplicates across runs.
            var mapped = _session.Items.Where(i => i?.Mapping != null).ToList();
            var types = mapped.SelectMany(i => i.Mapping.UnmatchedTypeNames).Distinct().ToList();
            var levels = mapped.SelectMany(i => i.Mapping.UnmatchedLevelNames).Distinct().ToList();
            // With nothing unmatched, no dialog opens. The hint depends on whether any mapped runs
            // exist at all.
            if (types.Count == 0 && levels.Count == 0) { _status.Text = mapped.Count == 0 ? "Scan or load runs first." : "Every recorded type and level is in the host model."; return; }
            // The dialog is given the session's own user map collections alongside host types and
            // levels.
            using (var dlg = new MappingDialog(types, _session.HostTypes, levels, _session.HostLevels,
                _session.UserTypeMap, _session.UserTypeIdMap, _session.UserLevelMap))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // After OK, every run is recomputed against the session's maps. Only the list is
                // refilled, and the other controls keep values already written above.
                _session.RecomputeAll();
                FillRuns();
            }
        }
    }
}
