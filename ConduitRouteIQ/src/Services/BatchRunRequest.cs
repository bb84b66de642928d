using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services
{
    /// <summary>One run of a batch rebuild: its plan, the template it came from and its host conflict.</summary>
    public sealed class BatchRunRequest
    {
        public string Name;
        public RunRebuildPlan Plan;
        public ConduitRunTemplate Template;
        /// <summary>
        /// This may be null. The host pre-check is then skipped and only in-batch duplicates are
        /// checked.
        /// </summary>
        public ConflictResult Conflict;
        /// <summary>A route-group member: skipping it rolls the whole batch back.</summary>
        public bool RollbackIfSkipped;
    }
}
