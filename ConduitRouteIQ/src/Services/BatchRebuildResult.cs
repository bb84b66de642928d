using System.Collections.Generic;

namespace ConduitRouteIQ.Services
{
    /// <summary>The outcome of a batch rebuild: per-run results, counts, commit and residual audit.</summary>
    public sealed class BatchRebuildResult
    {
        public List<BatchRunResult> Runs = new List<BatchRunResult>();
        public int Attempted;
        public int Succeeded;
        public int Failed;
        public int Skipped;
        public bool Committed;
        /// <summary>
        /// CreatedElementCount covers every id any member reported, built or rolled back.
        /// KeptElementCount counts only the built ids that still resolve after commit.
        /// </summary>
        public int CreatedElementCount;
        public int RolledBackElementCount;
        public int KeptElementCount;
        /// <summary>Ids that should be gone after a rollback but still resolve.</summary>
        public List<long> ResidualElementIds = new List<long>();
        public List<string> FailedRunNames = new List<string>();
        public List<string> FailedRunReasons = new List<string>();
    }
}
