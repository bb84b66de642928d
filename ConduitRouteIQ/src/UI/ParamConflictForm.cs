/*
 * A modal WinForms dialog that shows one field's two differing conduit values and records which of
 * four choices the user picked. Ask builds the form, shows it, and reads back Choice. Each
 * button's Click handler writes Choice, and the button's DialogResult then closes the dialog. If
 * the dialog closes any other way, Choice keeps its default.
 */
using System.Drawing;
using System.Windows.Forms;
using Velrato.Shared.UI;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Per-pair, per-field conflict dialog: two conduits have different non-blank values for the same
    /// field, so the user picks which value becomes the new pair portion's. "Use conduit 1" is the
    /// preselected button. Skipping a field leaves that field's parameter untouched on the new pair
    /// portion; cancelling the pair reverts the whole connection.
    /// </summary>
    public sealed class ParamConflictForm : Form
    {
        /// <summary>
        /// Set only by a button's Click handler or by the constructor default. Ask reads it after
        /// ShowDialog returns.
        /// </summary>
        public PairConflictChoice Choice { get; private set; }

        public ParamConflictForm(string fieldLabel, long conduit1Id, string value1, long conduit2Id, string value2)
        {
            // This is the default for any close that does not go through a button, such as the
            // title-bar close box. That kind of close yields SkipField, not CancelPair.
            Choice = PairConflictChoice.SkipField;
            // Null inputs are replaced with placeholder text, so the labels and the intro sentence
            // never show an empty gap.
            BuildUi(fieldLabel ?? "(field)", conduit1Id, value1 ?? "(blank)", conduit2Id, value2 ?? "(blank)");
            IqChrome.Apply(this, IqUiContext.Current, null, null, false, false, true);
        }

        private void BuildUi(string fieldLabel, long c1, string v1, long c2, string v2)
        {
            Text            = "ConduitRouteIQ — Parameter value conflict";
            AutoScaleMode   = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            // The font must be set before the Bold calls further down, because Bold derives its
            // bold font from the form's Font.
            Font            = new Font("Segoe UI", 9F);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox     = false;
            MaximizeBox     = false;
            ShowInTaskbar   = false;
            BackColor       = Color.White;
            AutoSize        = true;
            AutoSizeMode    = AutoSizeMode.GrowAndShrink;
            // A width floor with zero height lets AutoSize grow the dialog vertically to fit the
            // wrapped text.
            MinimumSize     = new Size(460, 0);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 4, Padding = new Padding(14)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 4; i++)
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // MaximumSize has width 440 and height 0, so long text wraps at 440 pixels and the
            // label grows downward.
            var intro = new Label
            {
                AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(3, 2, 3, 8),
                Text = $"Both conduits have a different value for \"{fieldLabel}\". Choose which to transfer to " +
                       $"the new connecting conduit and fittings. Nothing is changed on the original conduits."
            };
            layout.Controls.Add(intro, 0, 0);

            var valueRow = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 2,
                Margin = new Padding(3, 2, 3, 8)
            };
            valueRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            valueRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            valueRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            valueRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            valueRow.Controls.Add(Bold($"Conduit 1  (id {c1}):"), 0, 0);
            valueRow.Controls.Add(new Label { AutoSize = true, Text = v1, Margin = new Padding(10, 3, 3, 3) }, 1, 0);
            valueRow.Controls.Add(Bold($"Conduit 2  (id {c2}):"), 0, 1);
            valueRow.Controls.Add(new Label { AutoSize = true, Text = v2, Margin = new Padding(10, 3, 3, 3) }, 1, 1);
            layout.Controls.Add(valueRow, 0, 1);

            var footnote = new Label
            {
                AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Color.FromArgb(0x5A, 0x5A, 0x5A),
                Margin = new Padding(3, 2, 3, 8),
                Text = "Use conduit 1 is preselected. \"Skip this field\" leaves this one field unwritten; " +
                       "\"Cancel pair\" rolls back the whole connection for this pair."
            };
            layout.Controls.Add(footnote, 0, 2);

            // RightToLeft flow puts the first-added control on the right. Read from left to right,
            // the buttons appear as Use conduit 1, Use conduit 2, Skip this field, Cancel pair.
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0)
            };
            var cancelPair = MakeButton("Cancel pair", PairConflictChoice.CancelPair, DialogResult.Cancel);
            var skip       = MakeButton("Skip this field", PairConflictChoice.SkipField, DialogResult.OK);
            var use2       = MakeButton($"Use conduit 2", PairConflictChoice.UseConduit2, DialogResult.OK);
            var use1       = MakeButton($"Use conduit 1", PairConflictChoice.UseConduit1, DialogResult.OK);
            buttons.Controls.Add(cancelPair);
            buttons.Controls.Add(skip);
            buttons.Controls.Add(use2);
            buttons.Controls.Add(use1);
            layout.Controls.Add(buttons, 0, 3);

            Controls.Add(layout);
            // Enter triggers Use conduit 1, which matches the preselection described in the
            // footnote.
            AcceptButton  = use1;
            // Esc performs a click on Cancel pair, so its handler sets Choice to CancelPair, not
            // the SkipField default.
            CancelButton  = cancelPair;
            ActiveControl = use1;
        }

        private Button MakeButton(string text, PairConflictChoice choice, DialogResult dr)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, MinimumSize = new Size(96, 0), Margin = new Padding(6, 0, 0, 0),
                DialogResult = dr
            };
            // The handler runs before ShowDialog returns, so Choice is set by the time Ask reads
            // it.
            b.Click += (s, e) => Choice = choice;
            return b;
        }

        private Label Bold(string text)
        {
            // A new Font is built from the current form Font each time this is called.
            return new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Text = text, Margin = new Padding(3) };
        }

        /// <summary>
        /// The result of ShowDialog is ignored, and only Choice decides the outcome. Both Skip this
        /// field and Use conduit 1 close with OK, for example, but they return different choices.
        /// </summary>
        public static PairConflictChoice Ask(IWin32Window owner, string fieldLabel,
                                             long conduit1Id, string value1, long conduit2Id, string value2)
        {
            using (var dlg = new ParamConflictForm(fieldLabel, conduit1Id, value1, conduit2Id, value2))
            {
                dlg.ShowDialog(owner);
                // Choice is read inside the using block, before the dialog is disposed.
                return dlg.Choice;
            }
        }
    }
}
