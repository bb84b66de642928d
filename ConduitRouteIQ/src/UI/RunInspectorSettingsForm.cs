/*
 * Shows a dialog that edits two Run Inspector settings, the bend limit in degrees and which
 * conduit-fitting types count as pull points, and returns them as a new RunLookupConfig. The
 * constructor keeps the incoming config as a read-only source and builds the controls from it,
 * checking each candidate type whose SymbolId was already saved. On OK, OnOk checks the limit and
 * rebuilds a config in which the columns are copied unchanged, the limit is replaced and the
 * pull-point list is rebuilt from the checked rows. ResultConfig is set only when that check
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ConduitRouteIQ.Core.RunLookup;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Run Inspector configuration: bend limit + approved pull-point types. These are route
    /// conventions (what counts as a reset, what angle is acceptable), NOT electrical/NEC
    /// rules — so they're configured here rather than hardcoded. No automatic
    /// detection: the pull-point list is only ever the facility's explicit choice.
    /// </summary>
    public sealed class RunInspectorSettingsForm : Form
    {
        /// <summary>
        /// Read only: it seeds the controls and supplies the columns copied into the result, and is
        /// not written to.
        /// </summary>
        private readonly RunLookupConfig _source;
        private readonly List<PullPointRule> _candidates;

        private TextBox _txtLimit;
        private CheckedListBox _pp;
        private Button _ok, _cancel;

        /// <summary>
        /// Stays null unless OnOk gets past the positive-limit check.
        /// </summary>
        public RunLookupConfig ResultConfig { get; private set; }

        public RunInspectorSettingsForm(RunLookupConfig current, List<PullPointRule> candidates)
        {
            _source = current ?? RunLookupConfig.CreateDefault();
            _candidates = candidates ?? new List<PullPointRule>();

            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new System.Drawing.Font("Segoe UI", 9f);

            Text = "Run Inspector Settings";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            MaximizeBox = true;
            MinimumSize = new System.Drawing.Size(420, 420);
            ClientSize = new System.Drawing.Size(460, 480);
            StartPosition = FormStartPosition.CenterParent;

            BuildUi();
            // Runs after BuildUi because _ok and _cancel are created there and would still be null
            // before it.
            Velrato.Shared.UI.IqChrome.Apply(this, ConduitRouteIQ.UI.IqUiContext.Current, _ok, _cancel, false, false, true);
        }

        private void BuildUi()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(12, 12, 12, 0) };
            top.Controls.Add(new Label { Text = "Bend limit (degrees):", AutoSize = true, Left = 0, Top = 4 });
            // Uses the invariant culture, so OnOk's first parse reads the value back. For example,
            // 360 shows as "360" and 272.5 as "272.5".
            _txtLimit = new TextBox { Left = 150, Top = 1, Width = 80, Text = _source.BendLimitDeg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) };
            top.Controls.Add(_txtLimit);
            top.Controls.Add(new Label
            {
                Left = 0, Top = 32, Width = 430, Height = 48, AutoSize = false, ForeColor = System.Drawing.SystemColors.GrayText,
                Text = "Warn only when the measured bend total exceeds this limit (small tolerance applied). " +
                       "Default 360°; use any positive value such as 270° for facility requirements. Shown as “within configured limit”, not code compliance.",
            });

            var pullLabel = new Label
            {
                Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 6, 12, 0), AutoSize = false,
                Text = "Approved pull-point types (reset bend accumulation between sections). " +
                       "Only the family/types you check are treated as pull points — never guessed by name.",
            };

            _pp = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, HorizontalScrollbar = true };
            // Candidates are matched to saved rules by SymbolId only. A saved rule whose id
            // matches no candidate has no row, so it is not kept when OnOk rebuilds the list from
            // the checked rows.
            var savedIds = new HashSet<long>();
            foreach (var r in _source.PullPoints)
            {
                if (r != null) savedIds.Add(r.SymbolId);
            }

            foreach (var c in _candidates)
            {
                int i = _pp.Items.Add(new Item(c));
                if (savedIds.Contains(c.SymbolId)) _pp.SetItemChecked(i, true);
            }

            if (_candidates.Count == 0)
            {
                // This placeholder row sets no SymbolId, and OnOk keeps only checked rows with a
                // nonzero SymbolId.
                _pp.Items.Add(new Item(new PullPointRule { Family = "(no conduit-fitting types found in this project)", Type = "" }));
            }

            var btns = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(10),
            };

            _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 84, Margin = new Padding(6, 0, 0, 0) };
            _ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 84 };
            _ok.Click += OnOk;
            btns.Controls.Add(_cancel);
            btns.Controls.Add(_ok);

            var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };
            pad.Controls.Add(_pp);

            // WinForms lays out docked controls in reverse order of addition. So top takes the top
            // edge first, then the buttons take the bottom, then the label sits under top, and the
            // Fill panel gets what is left.
            Controls.Add(pad);
            Controls.Add(pullLabel);
            Controls.Add(btns);
            Controls.Add(top);
        }

        private void OnOk(object sender, EventArgs e)
        {
            double limit;
            string raw = (_txtLimit.Text ?? "").Trim();
            // Tries the invariant culture first, then the current culture. Text that neither can
            // parse becomes 0, so "abc" fails the positive check below, as "-5" and "0" do.
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out limit))
            {
                if (!double.TryParse(raw, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out limit)) limit = 0;
            }
            if (limit <= 0)
            {
                MessageBox.Show(
                    this,
                    "Enter a positive bend limit in degrees (e.g. 360 or 270).",
                    "Run Inspector Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Setting None stops the OK button's DialogResult from closing the form, so the
                // user can correct the value while ResultConfig stays null.
                DialogResult = DialogResult.None;
                return;
            }

            // Each column definition is rebuilt field by field, and Param goes through Clone
            // rather than sharing the source reference. The columns themselves are edited in
            // RunLookupColumnsForm.
            var cfg = new RunLookupConfig();
            cfg.Columns.Clear();
            foreach (var d in _source.Columns)
            {
                if (d == null) continue;
                cfg.Columns.Add(new RunLookupColumnDef
                {
                    Key = d.Key, SemanticKey = d.SemanticKey, Label = d.Label, CustomLabel = d.CustomLabel, Visible = d.Visible,
                    Param = d.Param != null ? d.Param.Clone() : null,
                });
            }
            cfg.BendLimitDeg = limit;
            cfg.PullPoints = new List<PullPointRule>();
            // The list is replaced rather than merged, so an unchecked type drops out and only
            // checked rows with a real SymbolId are added.
            foreach (var chk in _pp.CheckedItems)
            {
                var it = chk as Item;
                if (it != null && it.Rule.SymbolId != 0)
                    cfg.PullPoints.Add(new PullPointRule { SymbolId = it.Rule.SymbolId, Family = it.Rule.Family, Type = it.Rule.Type });
            }

            cfg.Normalize();
            ResultConfig = cfg;
        }

        private sealed class Item
        {
            public readonly PullPointRule Rule;
            public Item(PullPointRule r) { Rule = r; }
            /// <summary>
            /// CheckedListBox displays each row through ToString.
            /// </summary>
            public override string ToString() => Rule.DisplayLabel();
        }
    }
}
