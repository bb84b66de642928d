/*
 * Builds a fixed-size About dialog in code: the constructor stores the license service and lays
 * out a single-column table of labels, a link and a Close button. The version text comes from
 * assembly attributes and the license text from the injected service. Both helpers turn failures
 * into fallback text, so building the dialog does not fail on missing version data or an
 * unreadable license. The link opens the website through the shell and reports any failure in a
 * message box instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ConduitRouteIQ.Core.Licensing;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// About dialog for ConduitRouteIQ: product name, version, copyright, website link,
    /// license state and support address.
    /// </summary>
    public sealed class AboutForm : Form
    {
        private const string CopyrightText = "© 2026 QuareNex LLC. All rights reserved.";
        private const string WebsiteDisplay = "quarenex.example";
        private const string WebsiteUrl = "https://quarenex.example";
        private const string SupportText = "Support: support@quarenex.example";

        /// <summary>
        /// May be null; DescribeLicense then reports the license as unavailable instead of failing.
        /// </summary>
        private readonly ILicenseService _license;

        public AboutForm(ILicenseService license)
        {
            _license = license;
            // Must run after _license is assigned, because building the status label calls
            // DescribeLicense, which reads it.
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "About ConduitRouteIQ";
            AutoScaleMode = AutoScaleMode.Font;
            // Assigned before any control is created, because the title label derives its bold
            // font from this Font's family and size.
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            ClientSize = new Size(400, 250);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(16)
            };
            for (int i = 0; i < 5; i++)
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label lblTitle = new Label
            {
                Text = "ConduitRouteIQ",
                AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size + 3, FontStyle.Bold),
                Margin = new Padding(3, 0, 3, 2)
            };
            root.Controls.Add(lblTitle, 0, 0);

            Label lblVersion = new Label
            {
                Text = "Version " + GetProductVersion(),
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(3, 0, 3, 10)
            };
            root.Controls.Add(lblVersion, 0, 1);

            Label lblCopy = new Label
            {
                Text = CopyrightText,
                AutoSize = true,
                Margin = new Padding(3, 0, 3, 2)
            };
            root.Controls.Add(lblCopy, 0, 2);

            LinkLabel lblWeb = new LinkLabel
            {
                Text = WebsiteDisplay,
                AutoSize = true,
                Margin = new Padding(3, 0, 3, 10)
            };
            lblWeb.LinkClicked += (s, e) => OpenWebsite();
            root.Controls.Add(lblWeb, 0, 3);

            Label lblStatus = new Label
            {
                Text = DescribeLicense() + "\r\n" + SupportText,
                AutoSize = true,
                ForeColor = SystemColors.ControlText,
                Margin = new Padding(3, 0, 3, 6)
            };
            root.Controls.Add(lblStatus, 0, 4);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            Button btnClose = new Button
            {
                Text = "Close",
                AutoSize = true,
                MinimumSize = new Size(90, 30),
                DialogResult = DialogResult.OK
            };
            buttons.Controls.Add(btnClose);
            root.Controls.Add(buttons, 0, 5);

            Controls.Add(root);
            // The same button serves as Accept and Cancel, so both Enter and Escape close the
            // dialog with DialogResult.OK.
            AcceptButton = btnClose;
            CancelButton = btnClose;
        }

        /// <summary>Version from the assembly informational version, trimmed of build metadata.</summary>
        private static string GetProductVersion()
        {
            try
            {
                Assembly asm = typeof(AboutForm).Assembly;
                AssemblyInformationalVersionAttribute info =
                    asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                {
                    string v = info.InformationalVersion;
                    // Drops build metadata after '+': "1.4.2+build7" becomes "1.4.2". The plus > 0
                    // test keeps the whole string when '+' is absent or the first character.
                    int plus = v.IndexOf('+');
                    return plus > 0 ? v.Substring(0, plus) : v;
                }
                Version av = asm.GetName().Version;
                return av != null ? av.ToString() : "unknown";
            }
            catch
            {
                // Any reflection failure yields "unknown", so the dialog still opens.
                return "unknown";
            }
        }

        /// <summary>One-line license state for the About dialog (never throws).</summary>
        private string DescribeLicense()
        {
            LicenseInfo info = null;
            try
            {
                // An exception from GetLicense leaves info null, which falls through to the
                // unavailable message.
                info = _license != null ? _license.GetLicense() : null;
            }
            catch
            {
                // unreadable license -> reported as unavailable below
            }

            if (info == null)
                return "License: unavailable";

            switch (info.Status)
            {
                case LicenseStatus.Valid:
                    // A null Edition is shown as "Commercial".
                    return "License: Licensed (" + (info.Edition ?? "Commercial") + ")";
                case LicenseStatus.Trial:
                    if (info.ExpiryUtc.HasValue)
                    {
                        TimeSpan remaining = info.ExpiryUtc.Value - DateTime.UtcNow;
                        // Ceiling rounds partial days up: 1.2 days left shows 2, 0.3 shows 1. Once
                        // expired the value is zero or negative, and the next line clamps it to 0.
                        int days = (int)Math.Ceiling(remaining.TotalDays);
                        if (days < 0) days = 0;
                        // Only exactly 1 takes the singular "day"; 0 shows "0 days".
                        return "License: Trial (" + days + " day" + (days == 1 ? "" : "s") + " remaining)";
                    }
                    return "License: Trial";
                case LicenseStatus.Expired:
                    return "License: Trial expired";
                default:
                    // Any other status is shown by its enum name.
                    return "License: " + info.Status;
            }
        }

        private void OpenWebsite()
        {
            try
            {
                // UseShellExecute = true lets the operating system open the URL in the default
                // browser, instead of treating it as an executable path.
                ProcessStartInfo psi = new ProcessStartInfo(WebsiteUrl)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Owned by this form, so the message appears modal over the About dialog.
                MessageBox.Show(this,
                    "Could not open the website. Please visit quarenex.example manually.\r\n\r\n" + ex.Message,
                    "ConduitRouteIQ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
    }
}
