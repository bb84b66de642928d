using System;
using System.Drawing;
using System.Windows.Forms;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Modeless progress window of Route Conduit: runs placed of the planned total, a status line and Cancel.
    /// It is updated on the command's thread, so each update pumps the message queue for Cancel to be seen.
    /// </summary>
    public sealed class ProgressForm : Form
    {
        private readonly ProgressBar _bar;
        private readonly Label _status;
        private readonly Label _counts;

        public bool IsCanceled { get; private set; }

        /// <summary>
        /// The owner argument is not used by this constructor.
        /// </summary>
        public ProgressForm(string title, int plannedTotal, IWin32Window owner)
        {
            Text = "ConduitRouteIQ — " + title;
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 130);

            _status = new Label { Left = 12, Top = 12, Width = 436, Height = 34, Text = title };
            // The maximum is kept at 1 or more, so a zero or negative total still leaves a valid
            // range above the minimum of 0.
            _bar = new ProgressBar { Left = 12, Top = 50, Width = 436, Height = 20, Minimum = 0, Maximum = Math.Max(1, plannedTotal) };
            _counts = new Label { Left = 12, Top = 78, Width = 300, Height = 20 };
            var cancel = new Button { Text = "Cancel", Left = 373, Top = 92, Width = 75, Height = 26 };
            // Cancel only raises the flag and changes the text; the form stays open, and the
            // command must check IsCanceled or the result of PreRun to stop.
            cancel.Click += (s, e) => { IsCanceled = true; _status.Text = "Canceling…"; };
            Controls.AddRange(new Control[] { _status, _bar, _counts, cancel });
            CancelButton = cancel;
        }

        public void SetPlanned(int planned)
        {
            _bar.Maximum = Math.Max(1, planned);
            Pump();
        }

        public void SetStatus(int value, int created, int total, string text, bool force)
        {
            // The maximum is set before the value, and the value is clamped to 0..Maximum, because
            // assigning a ProgressBar value outside its range throws.
            _bar.Maximum = Math.Max(1, total);
            _bar.Value = Math.Max(0, Math.Min(value, _bar.Maximum));
            _counts.Text = "Runs created: " + created + " of " + total;
            if (text != null) _status.Text = text;
            // With force set, the window repaints at once instead of waiting for the pump.
            if (force) Refresh();
            Pump();
        }

        /// <summary>Before run <paramref name="nextIndex"/>: shows it; false when the user canceled.</summary>
        public bool PreRun(int nextIndex, int completed, int total, string text)
        {
            // The bar shows the completed count, not nextIndex, so it only advances once a run has
            // finished.
            SetStatus(completed, completed, total, "Run " + nextIndex + "/" + total + " — " + text, false);
            return !IsCanceled;
        }

        /// <summary>After run <paramref name="index"/>.</summary>
        public void PostRun(int index, int completed, int total, string text)
        {
            SetStatus(completed, completed, total, "Run " + index + "/" + total + " — " + text, false);
        }

        private void Pump()
        {
            // Messages, including the Cancel click, are processed only while the form is visible;
            // a hidden form never sees Cancel.
            if (Visible) Application.DoEvents();
        }
    }
}
