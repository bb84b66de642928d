namespace ConduitRouteIQ.UI
{
    /// <summary>The LengthIQ dialog's status figures for the options last shown or updated.</summary>
    public sealed class LengthIQStatusCounts
    {
        /// <summary>
        /// These are plain fields with no checks. Each count stays zero until it is set, so zero
        /// can mean either none found or not yet counted.
        /// </summary>
        public int PanelsFound;
        public int CircuitsFound;
        public int DevicesFound;
        public int ConduitFound;
        public int ExportRows;
        public int QaIssues;
        public int CircuitsWithConduit;
        /// <summary>A warning when the collected data looks inconsistent; null when none.</summary>
        public string InconsistencyWarning;
        public double LoadSeconds;
        /// <summary>The panel and circuit lists for the options the counts were made with (set by Update Counts).</summary>
        public LengthIQPanelData RefreshedPanelData;
    }
}
