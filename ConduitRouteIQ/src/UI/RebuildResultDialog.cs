/*
 * Builds the result window of a rebuild from a BatchResultPresentation and a detail text: a bold
 * headline coloured by tone (dark green for success or no presentation, dark orange for review,
 * firebrick for any other tone), the primary lines one per line, then the full text in a
 * scrollable read-only monospaced box.
 */
using System.Drawing;
using System.Windows.Forms;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.UI
{
    /// <summary>The outcome of a rebuild: headline in the tone's colour, the everyday lines, then the full text.</summary>
    public sealed class RebuildResultDialog : Form
    {
        public RebuildResultDialog(BatchResultPresentation presentation, string detailText)
        {
            Text = "Rebuild Conduit Runs — result";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(640, 480);
            MinimizeBox = false;
            MaximizeBox = false;

            var headline = new Label
            {
                Name = "lblHeadline", Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 8, 8, 0),
                Font = new Font(Font, FontStyle.Bold), Text = presentation?.Headline ?? "",
                ForeColor = presentation == null || presentation.Tone == BatchResultTone.Success ? Color.DarkGreen
                    : presentation.Tone == BatchResultTone.Review ? Color.DarkOrange : Color.Firebrick
            };
            var primary = new Label
            {
                Dock = DockStyle.Top, Height = 60, Padding = new Padding(8, 0, 8, 0),
                Text = presentation == null ? "" : string.Join("\n", presentation.PrimaryLines)
            };
            // The detail text is first collapsed to "\n" and then expanded, so mixed endings such
            // as "a\r\nb\nc" all become "\r\n", which the multiline TextBox needs to break lines.
            var detail = new TextBox
            {
                Name = "txtDetail", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9f), Text = (detailText ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            var close = new Button { Name = "btnClose", Text = "Close", DialogResult = DialogResult.OK, Width = 90 };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            buttons.Controls.Add(close);

            // Adding order sets docking: the Fill box, added first, gets only the space the others
            // leave, and the headline, added last, sits above the primary lines.
            Controls.Add(detail);
            Controls.Add(buttons);
            Controls.Add(primary);
            Controls.Add(headline);
            // Enter and Esc both press Close, so the dialog always ends with DialogResult.OK.
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
