/*
 * Shows a modal summary of fitting checks before a rebuild and returns OK or Cancel through
 * DialogResult. The caller passes one TypeGroup per conduit type plus run totals, and the
 * constructor builds the whole layout. Each group becomes one list row, and its count lines and
 * guidance lines are gathered into a read-only text box below the list. Nothing is recomputed
 * after construction, so groups must be complete before the dialog is created.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Fitting preflight before a rebuild: one row per destination conduit type that needs attention.
    /// OK rebuilds anyway (blocking runs fail on their own); Cancel builds nothing.
    /// </summary>
    public sealed class PreflightDialog : Form
    {
        /// <summary>The runs of one destination conduit type and what its fittings say.</summary>
        public sealed class TypeGroup
        {
            /// <summary>
            /// Any of these strings may be null; the rows show null as empty text, except
            /// StatusLabel, which falls back to the severity name.
            /// </summary>
            public string RebuildUsing, BendCurrent, UnionCurrent, RecordedDisplay, BendRecorded, UnionRecorded, StatusLabel;
            public PreflightSeverity Severity;
            public int RunCount;
            public PreflightTypeCounts Counts = new PreflightTypeCounts();
            public List<string> Guidance = new List<string>();
            public PreflightGuideModel Guide = new PreflightGuideModel();
        }

        public PreflightDialog(List<TypeGroup> groups, int blockingRuns, int warningRuns, int readyRuns, int totalRuns)
        {
            Text = "Rebuild preflight — conduit type fittings";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(820, 460);
            MinimizeBox = false;
            MaximizeBox = false;

            var summary = new Label
            {
                Dock = DockStyle.Top, Height = 40, Padding = new Padding(8),
                Text = PreflightSummaryText.SelectionSummary(totalRuns, blockingRuns, warningRuns, readyRuns)
            };

            var list = new ListView { Name = "lvGroups", Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true };
            list.Columns.Add("Status", 110);
            list.Columns.Add("Runs", 45);
            list.Columns.Add("Rebuild using", 170);
            list.Columns.Add("Bend (type / recorded)", 200);
            list.Columns.Add("Union (type / recorded)", 200);
            var guidance = new List<string>();
            foreach (var g in groups)
            {
                // A null StatusLabel shows the enum name instead, for example "Blocking".
                var row = new ListViewItem(g.StatusLabel ?? g.Severity.ToString());
                row.SubItems.Add(g.RunCount.ToString());
                row.SubItems.Add(g.RebuildUsing ?? "");
                row.SubItems.Add((g.BendCurrent ?? "") + " / " + (g.BendRecorded ?? ""));
                row.SubItems.Add((g.UnionCurrent ?? "") + " / " + (g.UnionRecorded ?? ""));
                // Only blocking rows are coloured; warning and ready rows keep the default colour.
                if (g.Severity == PreflightSeverity.Blocking) row.ForeColor = Color.Firebrick;
                list.Items.Add(row);
                // Each count line is prefixed with the group's rebuild type, and the group's own
                // guidance follows indented by two spaces, so the text reads as one block per
                // type.
                foreach (var line in PreflightSummaryText.CardCountLines(g.Counts)) guidance.Add((g.RebuildUsing ?? "") + ": " + line);
                foreach (var line in g.Guidance) guidance.Add("  " + line);
            }

            var detail = new TextBox { Dock = DockStyle.Bottom, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = string.Join("\r\n", guidance) };

            var ok = new Button { Name = "btnOk", Text = "Rebuild anyway", DialogResult = DialogResult.OK, Width = 130 };
            var cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
            // RightToLeft flow puts the first-added Cancel at the right edge and OK to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            // Docking is laid out from the last-added control back to the first, so summary takes
            // the top, buttons the bottom, detail sits above the buttons, and the Fill list, added
            // first, gets the space left over.
            Controls.Add(list);
            Controls.Add(detail);
            Controls.Add(buttons);
            Controls.Add(summary);
            // Enter chooses the rebuild and Escape cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
