namespace ConduitRouteIQ.Services
{
    /// <summary>What happened to one run of a batch rebuild.</summary>
    public sealed class BatchRunResult
    {
        public string Name;
        public string Message;
        /// <summary>
        /// Built and Skipped are never both true. Outcome stays null for a run that was never
        /// attempted.
        /// </summary>
        public bool Built;
        public bool Skipped;
        public RunRebuildOutcome Outcome;
    }
}
