using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Velrato.Shared.UI
{
    /// <summary>
    /// The canonical progress dialog, drawn with the shared theme tokens.
    ///
    /// The dialog is deliberately non-modal: it is shown with <c>Show</c> and kept
    /// responsive by pumping messages from the reporting calls, so the work runs
    /// on the caller's thread while the dialog stays painted.
    /// </summary>
    public class IqProgressDialog : Form, IqProgress
    {
        private readonly Label _stage;
        private readonly Label _detail;
        private readonly ProgressBar _bar;
        private readonly Button _cancel;

        /// <summary>
        /// Labels and bar are DialogWidth - 28 wide, i.e. 470 - 2×Pad = 442, leaving equal side
        /// margins.
        /// </summary>
        private const int Pad = 14, StageGap = 6, BarGapAbove = 14, BarHeight = 22, BarGapBelow = 14, RowH = 24, DialogWidth = 470;
        private bool _cancelRequested;
        /// <summary>
        /// Set while DoEvents runs, so a reporting call made from a pumped event does not pump
        /// again.
        /// </summary>
        private bool _busy;

        /// <summary>Set when the operator requests cancellation. The owning pass
        /// polls it at its natural safe boundaries.</summary>
        public bool CancelRequested => _cancelRequested;

        private readonly Dictionary<string, Label> _metricValues = new Dictionary<string, Label>(StringComparer.Ordinal);
        private readonly List<string> _metricOrder = new List<string>();
        private readonly bool _cancelable;
        private readonly IntPtr _ownerHandle;

        protected IqProgressDialog(IqHostContext ctx, string title, bool cancelable)
        {
            _cancelable = cancelable;
            // The owner handle is captured once here and reused for ownership and every re-centre.
            _ownerHandle = ctx != null && ctx.Owner != null ? ctx.Owner.Handle : IntPtr.Zero;

            Text = (ctx != null && !string.IsNullOrEmpty(ctx.PluginName) ? ctx.PluginName + " — " : "") + title;

            Font = IqTheme.Body;
            BackColor = IqTheme.Surface;
            ForeColor = IqTheme.TextPrimary;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Manual placement keeps Windows from positioning the dialog before OnLoad centres it.
            StartPosition = FormStartPosition.Manual; // centred over the owner on load
            // With no control box, the operator cannot close the dialog; only Cancel raises the
            // flag, and the caller closes it.
            MinimizeBox = false; MaximizeBox = false; ControlBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ShowIcon = false; ShowInTaskbar = false;

            _stage = new Label { Text = "Preparing…", Font = IqTheme.Strong,
                ForeColor = IqTheme.TextPrimary, Left = Pad, Top = Pad, Width = DialogWidth - 28, Height = 20, AutoEllipsis = true };
            _detail = new Label { Text = "", ForeColor = IqTheme.TextMuted,
                Left = Pad, Top = _stage.Bottom + StageGap, Width = DialogWidth - 28, Height = 18, AutoEllipsis = true };
            _bar = new ProgressBar { Left = Pad, Top = _detail.Bottom + BarGapAbove, Width = DialogWidth - 28, Height = BarHeight,
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Minimum = 0, Maximum = 100 };

            Controls.Add(_stage); Controls.Add(_detail); Controls.Add(_bar);

            if (cancelable)
            {
                // Cancel sits bottom-right, below the metric rows.
                _cancel = new Button { Text = "Cancel", Width = IqTheme.ButtonW, Height = IqTheme.ButtonH };
                _cancel.UseVisualStyleBackColor = true;
                // Clicking only sets the flag; the work stops when the owning pass polls it.
                // Disabling the button ignores repeat clicks. Refresh repaints at once because the
                // UI thread is busy with the work.
                _cancel.Click += (s, e) =>
                {
                    _cancelRequested = true;
                    _cancel.Enabled = false;
                    _stage.Text = "Cancelling — finishing current step…";
                    _stage.Refresh();
                };
                // Esc triggers the same handler as clicking Cancel.
                CancelButton = _cancel;
                Controls.Add(_cancel);
            }

            Relayout();

            // Ownership by the host window is delegated to IqChrome.
            if (_ownerHandle != IntPtr.Zero)
                HandleCreated += (s, e) => IqChrome.Own(this, _ownerHandle);
        }

        /// <summary>Create and show the dialog, owned by the host window when the
        /// context carries one, and pump once so it paints immediately.</summary>
        public static IqProgressDialog Show(IqHostContext ctx, string title, bool cancelable)
        {
            IqProgressDialog d = new IqProgressDialog(ctx, title, cancelable);
            if (ctx != null && ctx.Owner != null) d.Show(ctx.Owner);
            else d.Show();
            d.PumpMessages();
            return d;
        }

        /// <summary>Centre over the owning window once loaded.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            IqChrome.CenterOverOwner(this, _ownerHandle);
        }

        /// <summary>Re-center after every real size change (e.g. a metric row
        /// added), so the dialog re-centers after each Relayout instead of only
        /// on first paint.</summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Relayout in the constructor resizes before a handle exists. Centring waits for a
            // handle so it uses the real size and owner.
            if (IsHandleCreated) IqChrome.CenterOverOwner(this, _ownerHandle);
        }

        /// <summary>Set the current stage line.</summary>
        public void Stage(string text)
        {
            _stage.Text = string.IsNullOrEmpty(text) ? "Working…" : text;
            _stage.Refresh();
            PumpMessages();
        }

        /// <summary>Measured progress. <paramref name="total"/> 0 keeps the bar in
        /// its indeterminate mode while the detail line still carries the count.</summary>
        public void Report(int done, int total, string detail = null)
        {
            // A total of 0 or less shows an indeterminate bar. The detail line still updates.
            if (total <= 0) { if (_bar.Style != ProgressBarStyle.Marquee) _bar.Style = ProgressBarStyle.Marquee; }
            else
            {
                if (_bar.Style != ProgressBarStyle.Blocks) _bar.Style = ProgressBarStyle.Blocks;
                // Computed in double, so large counts cannot overflow. For example, 7 of 9 gives
                // 77.8, rounded to 78. Done above total clamps to 100, and negatives clamp to 0.
                int pct = (int)Math.Max(0, Math.Min(100, Math.Round(100.0 * done / total)));
                _bar.Value = pct;
            }
            // A null detail keeps the previous line; an empty string clears it.
            if (detail != null) { _detail.Text = detail; _detail.Refresh(); }
            _bar.Refresh();
            PumpMessages();
        }

        /// <summary>Update (or add) one labelled summary metric.</summary>
        public void Metric(string label, string value)
        {
            Label lab;
            // Labels are keyed ordinally, so "Count" and "count" make two rows. A null label
            // throws from the dictionary.
            if (!_metricValues.TryGetValue(label, out lab))
            {
                // The caption must be added immediately before its value label, because Relayout
                // finds it by that position.
                Controls.Add(new Label { Text = label, ForeColor = IqTheme.TextMuted, Left = 22, Width = 150, Height = RowH - 4 });
                lab = new Label { Text = "—", ForeColor = IqTheme.TextPrimary, Left = 182, Width = DialogWidth - 196, Height = RowH - 4, Tag = "iq-metric-value" };
                Controls.Add(lab);
                _metricValues[label] = lab;
                _metricOrder.Add(label);
                // A new row grows the dialog, and OnSizeChanged re-centres it.
                Relayout();
            }
            lab.Text = value ?? "—";
            lab.Refresh();
        }

        /// <summary>Terminal state: bar to full, stage turns to the completion
        /// message, Cancel is disabled.</summary>
        public void Complete(string message)
        {
            // Complete leaves the dialog open; the caller closes it.
            if (_bar.Style == ProgressBarStyle.Marquee) _bar.Style = ProgressBarStyle.Blocks;
            _bar.Value = 100;
            _stage.Text = message ?? "Complete";
            _stage.ForeColor = IqTheme.Success;
            if (_cancel != null) _cancel.Enabled = false;
            PumpMessages();
        }

        private void Relayout()
        {
            // Reflow metric rows and the optional Cancel button, then size to content.
            int top = _bar.Bottom + BarGapBelow;
            int rows = 0;
            foreach (string label in _metricOrder)
            {
                Label val = _metricValues[label];
                // The label is the control added immediately before its value.
                int idx = Controls.IndexOf(val) - 1;
                if (idx >= 0 && Controls[idx] is Label) Controls[idx].Top = top + rows * RowH;
                val.Top = top + rows * RowH;
                rows++;
            }
            top += rows * RowH;
            if (_cancelable && _cancel != null)
            {
                top += 10;
                _cancel.Left = DialogWidth - Pad - _cancel.Width;
                _cancel.Top = top;
                top = _cancel.Bottom;
            }
            // With no metrics and no Cancel the client height is 122: the bar ends at 94, plus 14
            // gap and 14 padding. Each metric row adds 24. Cancel adds 10 plus the button height.
            ClientSize = new System.Drawing.Size(DialogWidth, top + Pad);
        }

        /// <summary>Pump the message loop so the dialog paints and Cancel stays
        /// responsive during a long pass. A failed or reentrant pump is swallowed —
        /// the dialog is advisory and must never abort the work it reports on.</summary>
        protected void PumpMessages()
        {
            if (_busy) return;
            try { _busy = true; Application.DoEvents(); }
            catch { /* advisory: never abort the work */ }
            finally { _busy = false; }
        }
    }
}
