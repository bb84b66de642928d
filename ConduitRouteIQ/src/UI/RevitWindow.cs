using System;
using System.Windows.Forms;

namespace ConduitRouteIQ.UI
{
    /// <summary>The host's main window as a WinForms owner (from <c>UIApplication.MainWindowHandle</c>).</summary>
    public sealed class RevitWindow : IWin32Window
    {
        /// <summary>
        /// This only wraps the handle so that WinForms dialogs can take the host window as owner;
        /// the handle is not checked.
        /// </summary>
        public RevitWindow(IntPtr handle) { Handle = handle; }

        public IntPtr Handle { get; }
    }
}
