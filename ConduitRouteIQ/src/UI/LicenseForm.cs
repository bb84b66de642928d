/*
 * Shows the state an ILicenseService reports and lets the user paste a key to activate it. Seat
 * management is added only when the service also implements IOnlineLicenseService and reports
 * online mode engaged. The constructor builds the controls once, then fills them through
 * RefreshStatus. Every action handler calls RefreshStatus again after the service has done its
 * work, so the labels behind each result message already show the new state. Each call into the
 * service is wrapped so that an exception becomes a false result with a message, and whether the
 * online rows and buttons exist is decided only while BuildUi runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Velrato.Shared.UI;
using ConduitRouteIQ.Core.Licensing;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Licensing dialog. Shows the current license state plus a paste-key Activate flow.
    /// <para>When the license service supports online licensing and reports online mode engaged, the
    /// dialog also shows seat usage and offers Refresh, Deactivate and (when a purchase page is
    /// configured) Buy more seats.</para>
    /// </summary>
    public sealed class LicenseForm : Form
    {
        /// <summary>
        /// Activate, GetLicense and the diagnostics cast all go through this reference.
        /// </summary>
        private readonly ILicenseService _license;
        /// <summary>
        /// Same object as _license when it implements the online interface, otherwise null. Refresh
        /// and Deactivate use it without a null check because those buttons are created only when
        /// OnlineEngaged was true.
        /// </summary>
        private readonly IOnlineLicenseService _online;   // non-null only when the service supports online licensing

        private Label _statusValue;
        private Label _licenseeValue;
        private Label _expiryValue;
        private Label _messageValue;
        /// <summary>
        /// RefreshStatus tests this field rather than OnlineEngaged, so the seat row is filled only
        /// if BuildUi created it.
        /// </summary>
        private Label _seatsValue;    // null when online isn't engaged
        private TextBox _keyBox;

        private Button _btnActivate;
        /// <summary>
        /// Enabled only while the online status reports an authorization on this computer; see
        /// RefreshStatus.
        /// </summary>
        private Button _btnDeactivate; // null when online isn't engaged
        /// <summary>
        /// Created only when online mode is engaged and a non-empty purchase URL is available;
        /// otherwise null.
        /// </summary>
        private Button _btnBuySeats;
        /// <summary>
        /// Created only when online mode is engaged; otherwise null.
        /// </summary>
        private Button _btnRefresh;

        public LicenseForm(ILicenseService license)
        {
            _license = license;
            // The "as" cast yields null for services without online support, which OnlineEngaged
            // and SafePurchaseUrl treat as offline.
            _online = license as IOnlineLicenseService;
            // The controls must exist before RefreshStatus writes into the labels.
            BuildUi();
            RefreshStatus();
        }

        /// <summary>True when the license service supports online licensing and reports online mode
        /// engaged. Evaluated defensively.</summary>
        private bool OnlineEngaged
        {
            get
            {
                // An exception from IsOnlineEngaged is swallowed and read as offline, so a failing
                // online layer gives the offline layout instead of failing construction.
                try { return _online != null && _online.IsOnlineEngaged; }
                catch { return false; }
            }
        }

        private void BuildUi()
        {
            Text = "ConduitRouteIQ — License";
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            // The extra 60 of height makes room for the Computers row and the seat buttons that
            // only the online layout adds.
            ClientSize = new Size(560, OnlineEngaged ? 420 : 360); // online: a status row and a second row of buttons more
            MinimumSize = new Size(480, 330);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
            };
            // The root has three rows: status auto-sized at the top, activation taking all
            // leftover height, and buttons auto-sized at the bottom. Resizing the form therefore
            // only grows the key box.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // ---- Current status panel (read-only) ----
            var status = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
            };
            status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _statusValue = AddStatusRow(status, "Status");
            // A bold copy of the form font makes the status word stand out; its colour is set per
            // status in RefreshStatus.
            _statusValue.Font = new Font(Font, FontStyle.Bold);
            _licenseeValue = AddStatusRow(status, "Licensed to");
            _expiryValue = AddStatusRow(status, "Expires");
            // Row order here is display order, because AddStatusRow appends one row per call.
            if (OnlineEngaged)
                _seatsValue = AddStatusRow(status, "Computers");
            _messageValue = AddStatusRow(status, "Details");

            var statusGroup = new GroupBox
            {
                Text = "Current license",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(3, 3, 3, 10),
            };
            statusGroup.Controls.Add(status);
            root.Controls.Add(statusGroup, 0, 0);

            // ---- Activation panel ----
            var activateGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
            };
            activateGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            activateGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var keyHint = new Label
            {
                // Hint covering both signed offline keys (CRIQ1.…) and, when online is engaged, online keys (AX-…).
                Text = (OnlineEngaged
                           ? "Paste the license key you received (online keys start with AX-; signed offline keys CRIQ1.xxxx.xxxx also work)."
                           : "Paste the license key you received (format: CRIQ1.xxxx.xxxx)." ) + "\r\n" +
                       "Line breaks and spaces from copy/paste are fine — they're ignored.",
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 4),
            };
            // Multiline keeps a key pasted across several lines whole, and monospace makes similar
            // characters easier to compare.
            _keyBox = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 0, 3, 4),
                Font = new Font(FontFamily.GenericMonospace, Font.Size),
            };
            activateGrid.Controls.Add(keyHint, 0, 0);
            activateGrid.Controls.Add(_keyBox, 0, 1);

            var actGroup = new GroupBox
            {
                Text = "Activate",
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(3, 0, 3, 6),
            };
            actGroup.Controls.Add(activateGrid);
            root.Controls.Add(actGroup, 0, 1);

            // ---- Buttons ----
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 6, 0, 0),
            };
            // DialogResult Cancel closes the modal dialog on click without a handler.
            var btnClose = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.Cancel };

            _btnActivate = new Button { Text = "&Activate", AutoSize = true, MinimumSize = new Size(90, 30) };
            _btnActivate.Click += OnActivate;

            var btnDiag = new Button { Text = "Copy &Diagnostics", AutoSize = true, MinimumSize = new Size(120, 30) };
            btnDiag.Click += OnCopyDiagnostics;

            // Order in RightToLeft flow: the FIRST added appears rightmost. Keep Close right-most, then
            // Activate, then the seat-management buttons (only when online is engaged) to the left.
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(_btnActivate);
            if (OnlineEngaged)
            {
                _btnRefresh = new Button { Text = "&Refresh", AutoSize = true, MinimumSize = new Size(90, 30) };
                // Refresh runs OnValidate, which revalidates online and then reloads the status.
                _btnRefresh.Click += OnValidate;
                buttons.Controls.Add(_btnRefresh);

                _btnDeactivate = new Button { Text = "&Deactivate this computer", AutoSize = true, MinimumSize = new Size(170, 30) };
                _btnDeactivate.Click += OnDeactivate;
                buttons.Controls.Add(_btnDeactivate);

                // The purchase URL is checked once, at build time, to decide whether the button
                // exists at all.
                if (!string.IsNullOrEmpty(SafePurchaseUrl()))
                {
                    _btnBuySeats = new Button { Text = "&Buy more seats", AutoSize = true, MinimumSize = new Size(120, 30) };
                    _btnBuySeats.Click += OnBuySeats;
                    buttons.Controls.Add(_btnBuySeats);
                }
            }
            // Added last in the right-to-left flow, so Copy Diagnostics sits leftmost.
            buttons.Controls.Add(btnDiag);
            root.Controls.Add(buttons, 0, 2);

            Controls.Add(root);
            // A multiline TextBox does not accept Enter by default, so pressing Enter in the key
            // box triggers Activate; Esc triggers Close.
            AcceptButton = _btnActivate;
            CancelButton = btnClose;
        }

        /// <summary>
        /// Appends a caption/value row to a two-column table and returns the value label for later
        /// updates.
        /// </summary>
        private static Label AddStatusRow(TableLayoutPanel t, string caption)
        {
            // RowCount starts at zero and grows by one per call. Status, Licensed to and Expires
            // therefore get rows 0, 1 and 2, and Details gets 3, or 4 when the Computers row is
            // present.
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 4, 12, 2) }, 0, row);
            // The dash is shown until RefreshStatus writes a value.
            var valueLabel = new Label { Text = "—", AutoSize = true, Margin = new Padding(3, 4, 3, 2) };
            t.Controls.Add(valueLabel, 1, row);
            return valueLabel;
        }

        /// <summary>
        /// Reloads the license from the service and rewrites the value labels. It runs after
        /// construction and after each Activate, Refresh and Deactivate.
        /// </summary>
        private void RefreshStatus()
        {
            LicenseInfo info = null;
            // A null service and a thrown exception both lead to the Unavailable display.
            try { info = _license != null ? _license.GetLicense() : null; } catch { info = null; }

            if (info == null)
            {
                _statusValue.Text = "Unavailable";
                _licenseeValue.Text = _expiryValue.Text = _messageValue.Text = "—";
                return;
            }

            // Valid is green and shows the edition, and Trial uses the normal text colour. Expired
            // and any other status are red, and those other statuses show their enum name.
            switch (info.Status)
            {
                case LicenseStatus.Valid:
                    // A Valid license with no edition reads "Licensed (Commercial)".
                    _statusValue.Text = "Licensed (" + (info.Edition ?? "Commercial") + ")";
                    _statusValue.ForeColor = Color.FromArgb(0, 120, 0);
                    break;
                case LicenseStatus.Trial:
                    _statusValue.Text = "Trial";
                    _statusValue.ForeColor = SystemColors.ControlText;
                    break;
                case LicenseStatus.Expired:
                    _statusValue.Text = "Expired";
                    _statusValue.ForeColor = Color.FromArgb(170, 30, 30);
                    break;
                default:
                    _statusValue.Text = info.Status.ToString();
                    _statusValue.ForeColor = Color.FromArgb(170, 30, 30);
                    break;
            }
            _licenseeValue.Text = info.LicensedTo ?? "—";
            // A date is shown as yyyy-MM-dd with a "(UTC)" suffix; no expiry value means a
            // perpetual license.
            _expiryValue.Text = info.ExpiryUtc.HasValue
                ? info.ExpiryUtc.Value.ToString("yyyy-MM-dd") + " (UTC)"
                : "Never (perpetual)";
            _messageValue.Text = info.Message ?? "—";

            if (_seatsValue != null)
            {
                OnlineLicenseStatus online = null;
                try { online = _online.GetOnlineStatus(); } catch { online = null; }
                // Seat counts need an authorization and a positive limit; for example, 3 in use
                // with a limit of 5 reads "3 of 5 in use". A limit of zero falls through to the
                // no-activation text.
                if (online != null && online.HasAuthorization && online.SeatLimit > 0)
                    _seatsValue.Text = online.SeatsInUse + " of " + online.SeatLimit + " in use";
                else
                    _seatsValue.Text = "No online activation on this computer";
                // Without an authorization there is nothing to release, so Deactivate is disabled
                // then, including when the status call throws.
                if (_btnDeactivate != null)
                    _btnDeactivate.Enabled = online != null && online.HasAuthorization;
            }
        }

        /// <summary>
        /// Returns the purchase URL, or null when there is no online service or the getter throws.
        /// Callers treat null and empty alike.
        /// </summary>
        private string SafePurchaseUrl()
        {
            try { return _online != null ? _online.PurchaseUrl : null; } catch { return null; }
        }

        /// <summary>
        /// Handler for Refresh: asks the online service to revalidate, reloads the labels, then
        /// shows the service's message, with a warning icon on failure.
        /// </summary>
        private void OnValidate(object sender, EventArgs e)
        {
            string message;
            bool ok;
            try
            {
                ok = _online.Validate(out message);
            }
            catch (Exception ex)
            {
                ok = false;
                // An exception is reported in the same dialog as a failed validation, prefixed so
                // the user can tell which step failed.
                message = "Re-validation failed: " + ex.Message;
            }
            RefreshStatus();
            MessageBox.Show(this, message, "ConduitRouteIQ",
                MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void OnDeactivate(object sender, EventArgs e)
        {
            // Button2 makes No the default, so pressing Enter on this prompt does not release the
            // seat.
            var confirm = MessageBox.Show(this,
                "Release this computer's activation?\r\n\r\nIts seat becomes free for another computer. " +
                "You can re-activate here later with the same license key while online.",
                "ConduitRouteIQ — Deactivate this computer", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            string message;
            bool ok;
            try
            {
                ok = _online.Deactivate(out message);
            }
            catch (Exception ex)
            {
                ok = false;
                message = "Deactivation failed: " + ex.Message;
            }
            // Status reloads before the message box, so the seat row and the Deactivate button
            // already reflect the release.
            RefreshStatus();
            MessageBox.Show(this, message, "ConduitRouteIQ",
                MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void OnBuySeats(object sender, EventArgs e)
        {
            // The URL is read again at click time rather than captured when the button was built.
            var url = SafePurchaseUrl();
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The URL is included so the user can open it by hand.
                MessageBox.Show(this, "Could not open the purchase page:\r\n" + ex.Message + "\r\n\r\n" + url,
                    "ConduitRouteIQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnCopyDiagnostics(object sender, EventArgs e)
        {
            try
            {
                string txt;
                // Services implementing ILicenseDiagnostics supply their own report; otherwise a
                // short report with status and message is built here.
                var diag = _license as ILicenseDiagnostics;
                if (diag != null)
                    txt = diag.GetDiagnostics();
                else
                {
                    LicenseInfo info = null;
                    // A failure here is ignored, so the basic report is still copied, with status
                    // "unavailable".
                    try { info = _license != null ? _license.GetLicense() : null; } catch { }
                    txt = "=== ConduitRouteIQ License Diagnostics (basic) ===\r\n" +
                          "Status:  " + (info != null ? info.Status.ToString() : "unavailable") + "\r\n" +
                          "Message: " + (info != null ? info.Message : "-");
                }
                // Clipboard.SetText throws on null or empty text. That lands in the catch below
                // along with any other clipboard failure.
                Clipboard.SetText(txt);
                MessageBox.Show(this, "License diagnostics copied to the clipboard.\r\nPaste them into your support request.",
                    "ConduitRouteIQ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not copy diagnostics: " + ex.Message, "ConduitRouteIQ",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Handler for Activate: sends the key box text to the service and reports the result.
        /// </summary>
        private void OnActivate(object sender, EventArgs e)
        {
            // The text is passed unchanged; this dialog strips no spaces or line breaks itself.
            string key = _keyBox.Text ?? string.Empty;
            string message;
            bool ok;
            try
            {
                ok = _license.Activate(key, out message);
            }
            catch (Exception ex)
            {
                ok = false;
                message = "Activation failed: " + ex.Message;
            }
            // Reloading first means a successful activation already shows as Licensed when the
            // message appears.
            RefreshStatus();
            MessageBox.Show(this, message, "ConduitRouteIQ",
                MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // The key is cleared only on success, so a rejected key stays in the box to be
            // corrected.
            if (ok)
                _keyBox.Clear();
        }
    }
}
