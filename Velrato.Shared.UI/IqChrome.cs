using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Velrato.Shared.UI
{
    /// <summary>The common frame of every shared dialog: owner, centring, theme,
    /// default buttons, copy shortcut and remembered geometry.</summary>
    public static class IqChrome
    {
        /// <summary>Make <paramref name="form"/> owned by the host window.</summary>
        public static void Own(Form form, IntPtr ownerHwnd)
        {
            if (form == null || ownerHwnd == IntPtr.Zero) return;
            // Only a WinForms Form can become the owner. An existing owner is kept, and a form is
            // never made its own owner.
            if (Control.FromHandle(ownerHwnd) is Form owner && !ReferenceEquals(owner, form) && form.Owner == null)
                form.Owner = owner;
        }

        /// <summary>Centre over the owner window, or over the screen when there is none.</summary>
        public static void CenterOverOwner(Form form, IntPtr ownerHwnd)
        {
            if (form == null) return;
            Control owner = ownerHwnd != IntPtr.Zero ? Control.FromHandle(ownerHwnd) : null;
            // The owner's client area is converted to screen coordinates, so centring ignores its
            // title bar and borders.
            Rectangle area = owner != null ? owner.RectangleToScreen(owner.ClientRectangle)
                                           : Screen.FromControl(form).WorkingArea;
            form.Location = new Point(area.X + (area.Width - form.Width) / 2,
                                      area.Y + Math.Max(0, (area.Height - form.Height) / 2));
        }

        /// <summary>Apply the shared frame. <paramref name="copyButton"/> lets Ctrl+Shift+C copy
        /// the dialog's text; <paramref name="applyBranding"/> prefixes the title with the plug-in
        /// name; <paramref name="rememberGeometry"/> keeps the window's place between runs.</summary>
        public static void Apply(Form form, IqHostContext ctx, Button ok = null, Button cancel = null,
                                 bool copyButton = false, bool applyBranding = false, bool rememberGeometry = false)
        {
            if (form == null) return;
            form.Font = IqTheme.Body;
            if (ok != null) form.AcceptButton = ok;
            if (cancel != null) form.CancelButton = cancel;

            IntPtr owner = ctx != null && ctx.Owner != null ? ctx.Owner.Handle : IntPtr.Zero;
            if (owner != IntPtr.Zero)
            {
                // Ownership is bound once the form's handle exists. Before that it is deferred to
                // HandleCreated, where Own's Owner == null check stops a recreated handle from
                // rebinding.
                if (form.IsHandleCreated) Own(form, owner);
                else form.HandleCreated += (s, e) => Own(form, owner);
            }

            string plugin = ctx != null && !string.IsNullOrEmpty(ctx.PluginName) ? ctx.PluginName : null;
            // The prefix check keeps a second Apply call from branding the title twice.
            if (applyBranding && plugin != null && !form.Text.StartsWith(plugin, StringComparison.Ordinal))
                form.Text = plugin + " — " + form.Text;

            if (copyButton)
            {
                // KeyPreview lets the form see Ctrl+Shift+C even when a child control has focus.
                form.KeyPreview = true;
                form.KeyDown += (s, e) =>
                {
                    if (e.Control && e.Shift && e.KeyCode == Keys.C)
                        IqClipboard.SetText(TextOf(form));
                };
            }

            if (rememberGeometry)
                WindowStateManager.Track(form, (plugin ?? "Shared") + "." + form.GetType().Name);
        }

        private static string TextOf(Control root)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Control c in root.Controls)
            {
                // Button captions are left out. Text is collected depth-first, a container's own
                // text before its children's.
                if (c.Visible && !string.IsNullOrWhiteSpace(c.Text) && !(c is Button)) sb.AppendLine(c.Text);
                if (c.HasChildren) sb.Append(TextOf(c));
            }
            return sb.ToString();
        }
    }
}
