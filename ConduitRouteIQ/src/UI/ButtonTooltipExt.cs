namespace ConduitRouteIQ.UI
{
    internal static class ButtonTooltipExt
    {
        /// <summary>
        /// A single ToolTip instance is shared across all controls.
        /// </summary>
        private static readonly System.Windows.Forms.ToolTip Tip = new();
        public static void Tooltip(this System.Windows.Forms.Control c, string text)
        {
            // Exceptions from SetToolTip are swallowed and never reach the caller.
            try { Tip.SetToolTip(c, text); } catch { }
        }
    }
}
