/*
 * Shows a dialog for choosing which columns Run Inspector displays: three built-in columns
 * (Circuit, From, To) toggled by checkboxes, plus any number of parameter columns picked from a
 * searchable checklist. Checked parameter keys live in _checked, apart from the list rows, because
 * RebuildList clears and refills the rows whenever the search text or "show selected only"
 * changes. OnItemCheck keeps _checked in step with user clicks, while _suppress keeps
 * RebuildList's own check updates from touching it. On OK, BuildResult builds a new config from
 * the built-in checkboxes and the checked keys, and copies the bend limit and pull points
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Core.RunLookup;
using Velrato.Shared.UI;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Column picker for Run Inspector: built-in semantic checkboxes, then a search box with a
    /// scrollable parameter checklist (tooltip on hover, horizontal scroll). No move arrows.
    /// </summary>
    public sealed class RunLookupColumnsForm : Form
    {
        private readonly RunLookupConfig _source;
        private readonly List<LookupColumn> _available;

        private CheckBox _chkCircuit, _chkFrom, _chkTo;
        private CheckBox _chkSelectedOnly;
        private TextBox _search;
        private CheckedListBox _list;
        private Label _counts;
        private ToolTip _tip;
        private Button _ok, _cancel;

        /// <summary>
        /// True while RebuildList fills the list, so that OnItemCheck ignores the ItemCheck events
        /// raised by SetItemChecked.
        /// </summary>
        private bool _suppress;

        // Live selection state, separate from _list.Items because items are rebuilt on every filter
        // change. Keyed off LookupColumn.Key.
        private readonly Dictionary<string, LookupColumn> _byKey = new Dictionary<string, LookupColumn>(StringComparer.Ordinal);
        private readonly HashSet<string> _checked = new HashSet<string>(StringComparer.Ordinal);

        public RunLookupConfig ResultConfig { get; private set; }

        public RunLookupColumnsForm(RunLookupConfig current, List<LookupColumn> available)
        {
            _source = current ?? RunLookupConfig.CreateDefault();
            _available = available ?? new List<LookupColumn>();

            foreach (var col in _available)
            {
                // Columns with a null or empty key are left out of the map, so BuildResult cannot
                // emit them. When keys repeat, the last column wins.
                if (col != null && !string.IsNullOrEmpty(col.Key)) _byKey[col.Key] = col;
            }

            foreach (var d in _source.Columns)
            {
                // Only saved non-built-in columns seed the selection. Built-in columns are driven
                // by the three checkboxes instead.
                if (d != null && d.Semantic == SemanticField.None && !string.IsNullOrEmpty(d.Key))
                    _checked.Add(d.Key);
            }

            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new System.Drawing.Font("Segoe UI", 9f);

            Text = "Run Inspector Columns";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            MaximizeBox = true;
            MinimumSize = new System.Drawing.Size(380, 420);
            ClientSize = new System.Drawing.Size(420, 480);
            StartPosition = FormStartPosition.CenterParent;

            BuildUi();

            // Must follow BuildUi, since both use _list and _counts, which BuildUi creates.
            RebuildList();
            UpdateCounts();
            IqChrome.Apply(this, IqUiContext.Current, _ok, _cancel, false, false, true);
        }

        private void BuildUi()
        {
            _tip = new ToolTip();

            var semPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 10, 10, 4) };
            semPanel.Controls.Add(new Label { Text = "Built-in:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            _chkCircuit = new CheckBox { Text = "Circuit", AutoSize = true, Checked = SemVisible(SemanticField.Circuit) };
            _chkFrom = new CheckBox { Text = "From", AutoSize = true, Checked = SemVisible(SemanticField.From) };
            _chkTo = new CheckBox { Text = "To", AutoSize = true, Checked = SemVisible(SemanticField.To) };
            semPanel.Controls.Add(_chkCircuit);
            semPanel.Controls.Add(_chkFrom);
            semPanel.Controls.Add(_chkTo);

            var searchPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 0, 10, 4) };
            searchPanel.Controls.Add(new Label { Text = "Search:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            _search = new TextBox { Width = 180 };
            _search.TextChanged += (s, e) => { RebuildList(); UpdateCounts(); };
            searchPanel.Controls.Add(_search);

            var btnClear = new Button { Text = "Clear", AutoSize = true, Margin = new Padding(4, 1, 8, 1) };
            // Clearing the text raises TextChanged, and that event does the rebuild.
            btnClear.Click += (s, e) => { _search.Text = ""; };
            searchPanel.Controls.Add(btnClear);

            _chkSelectedOnly = new CheckBox { Text = "Show selected only", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            _chkSelectedOnly.CheckedChanged += (s, e) => { RebuildList(); UpdateCounts(); };
            searchPanel.Controls.Add(_chkSelectedOnly);

            var lblParams = new Label
            {
                Dock = DockStyle.Top, Text = "Extra parameter columns", AutoSize = false, Height = 20,
                Padding = new Padding(10, 0, 0, 0), Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
            };

            _list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, HorizontalScrollbar = true };
            _list.ItemCheck += OnItemCheck;
            _list.MouseMove += OnListMouseMove;

            _counts = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };

            var btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(10),
            };
            _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 84, Margin = new Padding(6, 0, 0, 0) };
            _ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 84 };
            _ok.Click += (s, e) => { BuildResult(); };
            btnPanel.Controls.Add(_cancel);
            btnPanel.Controls.Add(_ok);

            var listPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 0) };
            listPad.Controls.Add(_list);

            // The Fill panel is added first and semPanel last, because docking is laid out in
            // reverse order of addition. This stacks semPanel and searchPanel at the top, the
            // buttons and counts at the bottom, the label under the search row, and the list in
            // the remaining space.
            Controls.Add(listPad);
            Controls.Add(lblParams);
            Controls.Add(_counts);
            Controls.Add(btnPanel);
            Controls.Add(searchPanel);
            Controls.Add(semPanel);
        }

        private bool SemVisible(SemanticField f)
        {
            foreach (var d in _source.Columns)
            {
                // The first saved definition for the field decides. If none is saved the box
                // starts checked, so a config without built-in entries shows all three.
                if (d != null && d.Semantic == f) return d.Visible;
            }
            return true;
        }

        private void RebuildList()
        {
            // Reset in finally so that an exception while filling cannot leave OnItemCheck
            // ignoring clicks for good.
            _suppress = true;
            try
            {
                _list.BeginUpdate();
                _list.Items.Clear();

                string[] terms = SplitTerms(_search.Text);
                bool selectedOnly = _chkSelectedOnly.Checked;
                int maxW = 0;
                foreach (var col in _available)
                {
                    if (col == null) continue;
                    string full = col.FullName ?? col.Label ?? "";
                    // A row must pass both filters. With "Show selected only" on and search "elec
                    // len", a checked column named "Electrical Length" is listed, but an unchecked
                    // one is not.
                    if (selectedOnly && !_checked.Contains(col.Key)) continue;
                    if (!MatchesAll(full, terms)) continue;

                    int i = _list.Items.Add(new Item(col, full));
                    _list.SetItemChecked(i, _checked.Contains(col.Key));
                    if (full.Length > maxW) maxW = full.Length;
                }

                // Width is estimated at about 7 pixels per character: a 40-character name gives
                // 280, and an empty list still gets 10.
                _list.HorizontalExtent = Math.Max(10, maxW * 7);
                _list.EndUpdate();
            }
            finally
            {
                _suppress = false;
            }
        }

        private static string[] SplitTerms(string q)
        {
            // For example, "  wire   size " becomes ["wire", "size"], and blank input gives no
            // terms, so every column matches.
            if (string.IsNullOrWhiteSpace(q)) return new string[0];
            return q.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool MatchesAll(string name, string[] terms)
        {
            if (terms.Length == 0) return true;
            foreach (var t in terms)
            {
                // Every term must appear somewhere in the name, in any order and ignoring case.
                if (name.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            return true;
        }

        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_suppress) return;
            // ItemCheck fires before the check state changes, so e.NewValue is used rather than
            // the row's current state.
            var item = _list.Items[e.Index] as Item;
            if (item == null) return;
            if (e.NewValue == CheckState.Checked) _checked.Add(item.Column.Key);
            else _checked.Remove(item.Column.Key);
            // Posts UpdateCounts to run after this handler returns, instead of calling it inside
            // the ItemCheck event.
            BeginInvoke(new Action(UpdateCounts));
        }

        private void OnListMouseMove(object sender, MouseEventArgs e)
        {
            int idx = _list.IndexFromPoint(e.Location);
            string tip = "";
            if (idx >= 0 && idx < _list.Items.Count && _list.Items[idx] is Item item) tip = item.Full;
            // Updates the tooltip only when the hovered row's text differs, so it is not reset on
            // every mouse move over the same row.
            if (_tip.GetToolTip(_list) != tip) _tip.SetToolTip(_list, tip);
        }

        private void UpdateCounts()
        {
            // "shown" counts the filtered rows; "selected" counts all checked keys, including ones
            // hidden by the filter.
            _counts.Text = _list.Items.Count + " shown   •   " + _checked.Count + " selected";
        }

        private void BuildResult()
        {
            var cfg = new RunLookupConfig();
            cfg.Columns.Clear();
            // This form does not edit the bend limit or the pull points, so they are carried over
            // from the source into a new list.
            cfg.BendLimitDeg = _source.BendLimitDeg;
            cfg.PullPoints = new List<PullPointRule>(_source.PullPoints ?? new List<PullPointRule>());

            // The three built-in columns always come first, in this order, and their visibility
            // comes from the checkboxes.
            cfg.Columns.Add(CopySemantic(SemanticField.Circuit, _chkCircuit.Checked));
            cfg.Columns.Add(CopySemantic(SemanticField.From, _chkFrom.Checked));
            cfg.Columns.Add(CopySemantic(SemanticField.To, _chkTo.Checked));

            foreach (var key in _checked)
            {
                LookupColumn col;
                // A checked key with no available column, such as a saved parameter missing from
                // the available list, is skipped and does not reach the result.
                if (!_byKey.TryGetValue(key, out col)) continue;
                cfg.Columns.Add(new RunLookupColumnDef
                {
                    Key = col.Key, SemanticKey = "Custom", Label = col.Label, CustomLabel = col.Label, Visible = true,
                    Param = col.Identity != null ? col.Identity.Clone() : ParamIdentity.None(),
                });
            }

            cfg.Normalize();
            ResultConfig = cfg;
        }

        private RunLookupColumnDef CopySemantic(SemanticField f, bool visible)
        {
            // Reuses the first saved definition for the field, keeping its key, label, custom
            // label and a clone of its Param, with fallbacks for a null key or an empty label.
            // Only Visible is taken from the checkbox.
            string key = SemanticFields.KeyOf(f);
            foreach (var d in _source.Columns)
            {
                if (d != null && d.Semantic == f)
                {
                    return new RunLookupColumnDef
                    {
                        Key = d.Key ?? key, SemanticKey = key, Label = string.IsNullOrEmpty(d.Label) ? SemanticFields.LabelOf(f) : d.Label,
                        CustomLabel = d.CustomLabel, Visible = visible,
                        Param = d.Param != null ? d.Param.Clone() : ParamIdentity.None(),
                    };
                }
            }

            // With no saved definition, the key and label come from SemanticFields and the
            // parameter is None.
            return new RunLookupColumnDef { Key = key, SemanticKey = key, Label = SemanticFields.LabelOf(f), Visible = visible, Param = ParamIdentity.None() };
        }

        private sealed class Item
        {
            public readonly LookupColumn Column;
            public readonly string Full;
            public Item(LookupColumn c, string full) { Column = c; Full = full; }
            /// <summary>
            /// Full is both the row text and the hover tooltip.
            /// </summary>
            public override string ToString() => Full;
        }
    }
}
