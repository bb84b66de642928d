namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Pure splitter-distance math for a two-panel vertical <c>SplitContainer</c>. The WinForms
    /// control throws <c>InvalidOperationException</c> when <c>SplitterDistance</c> is set outside
    /// its valid range, and before layout a control may report a tiny client width. This class
    /// computes a distance that is valid for the CURRENT width, or reports that none exists.
    /// <para>No WinForms controls and no environment dependencies: pure math.</para></summary>
    public static class SplitLayout
    {
        /// <summary>
        /// Clamps a desired splitter distance into the valid window
        /// [<paramref name="panel1Min"/>, <paramref name="availableWidth"/> -
        /// <paramref name="panel2Min"/> - <paramref name="splitterWidth"/>].
        /// <para>Example with 1100 wide, 200/200 minimums and a 5px splitter (window [200, 895]):
        /// <c>1100</c> resolves to <c>895</c>, <c>150</c> to <c>200</c>, <c>700</c> to <c>700</c>.</para>
        /// <para>Returns <c>false</c>, leaving <paramref name="distance"/>=0, when
        /// <paramref name="availableWidth"/> is not positive or too narrow for both minimums
        /// (e.g. 300 wide under the same minimums); the caller keeps the control's value and
        /// retries on the next <c>Resize</c>/<c>Load</c>.</para></summary>
        public static bool TryClampSplitterDistance(
            int availableWidth, int panel1Min, int panel2Min, int splitterWidth,
            int desired, out int distance)
        {
            distance = 0;
            // Before layout the client width can be zero or negative.
            if (availableWidth <= 0) return false;
            // Negative inputs are treated as 0 so they cannot widen the valid window.
            if (splitterWidth < 0) splitterWidth = 0;
            if (panel1Min < 0) panel1Min = 0;
            if (panel2Min < 0) panel2Min = 0;

            int lo = panel1Min;
            // For 300 wide, 200/200 minimums and a 5px splitter, hi = 95 < lo = 200.
            int hi = availableWidth - panel2Min - splitterWidth;
            // hi < lo: no distance satisfies both minimums at this width.
            if (hi < lo) return false;

            int clamped = desired;
            if (clamped < lo) clamped = lo;
            else if (clamped > hi) clamped = hi;
            distance = clamped;
            return true;
        }

        /// <summary>Half of <paramref name="availableWidth"/>, clamped into
        /// [0, max(0, availableWidth - splitterWidth)] so no panel width goes negative
        /// (e.g. 50 wide with a 5px splitter gives 25). Panel minimums are not enforced here.
        /// A non-positive width gives 0.</summary>
        public static int SafeHalfDistance(int availableWidth, int splitterWidth)
        {
            if (availableWidth <= 0) return 0;
            if (splitterWidth < 0) splitterWidth = 0;

            int maxAvailable = availableWidth - splitterWidth;
            // A splitter wider than the control leaves no room, so the cap becomes 0.
            if (maxAvailable < 0) maxAvailable = 0;

            // Integer division rounds down, so 51 gives 25.
            int half = availableWidth / 2;
            // For 4 wide with a 5px splitter the cap is 0, so half drops from 2 to 0.
            if (half > maxAvailable) half = maxAvailable;
            if (half < 0) half = 0;
            return half;
        }
    }
}
