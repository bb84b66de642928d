/*
 * Rebuilds a list of conduit runs inside one Revit transaction group and reports per-run results
 * and batch totals. Rebuild walks the runs in order. Each run is checked for overlap with segments
 * already built earlier in the same batch and against its precomputed host-model conflict. It is
 * then skipped, failed, or rebuilt by a fresh ConduitRunRebuilder that shares this instance's
 * coupling dictionaries. After the loop, created element ids are split into kept and discarded
 * sets, and BatchCommitDecision picks commit or full rollback. AuditResiduals then checks that
 * discarded ids no longer resolve in the document.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Versioned group rebuild: every member rebuilds inside ONE
    /// transaction group — commit only when every member builds (or the user
    /// accepts a partial result), otherwise roll back the whole batch.
    /// Mutations live here; conflict detection is pure Core.
    /// </summary>
    public sealed class BatchRebuilder
    {
        /// <summary>
        /// Revit internal units are feet, so 0.125 / 12 is 1/8 inch (about 0.0104 ft). These are
        /// passed to ConflictDetection.Detect as the point and diameter tolerances.
        /// </summary>
        private const double PtTol = 0.125 / 12.0;
        private const double DiaTol = 0.125 / 12.0;

        private readonly Document _doc;
        private readonly string _creationVersion;
        /// <summary>
        /// Optional dictionary handed unchanged to every ConduitRunRebuilder this batch creates, so
        /// all runs in the batch work against the same instance; it is null when the caller
        /// supplies none.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<
            ConduitRouteIQ.Core.RunTemplate.FittingTypeKey, Autodesk.Revit.DB.FamilySymbol> _couplingCache;
        /// <summary>
        /// Passed along the same way as the coupling cache, holding a message per fitting type key;
        /// may also be null.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<
            ConduitRouteIQ.Core.RunTemplate.FittingTypeKey, string> _couplingFailures;

        public BatchRebuilder(Document doc, string creationVersion,
            System.Collections.Generic.IDictionary<ConduitRouteIQ.Core.RunTemplate.FittingTypeKey, Autodesk.Revit.DB.FamilySymbol> couplingCache = null,
            System.Collections.Generic.IDictionary<ConduitRouteIQ.Core.RunTemplate.FittingTypeKey, string> couplingFailures = null)
        {
            _doc = doc;
            _creationVersion = creationVersion;
            _couplingCache = couplingCache;
            _couplingFailures = couplingFailures;
        }

        /// <summary>
        /// progress receives (index, total, run name) before each run, and returning false rolls
        /// back everything done so far, including runs already built. approveSummary is consulted
        /// only under ApproveSummary with at least one success and no failure.
        /// </summary>
        public BatchRebuildResult Rebuild(
            IList<BatchRunRequest> runs,
            ConflictBehavior conflictBehavior,
            BatchCommitPolicy commitPolicy,
            bool connectEnds,
            Func<int, int, string, bool> progress,
            Func<BatchRebuildResult, bool> approveSummary)
        {
            var result = new BatchRebuildResult();
            // Null or empty input returns an empty result with all counts at zero and no
            // transaction group opened.
            if (runs == null || runs.Count == 0) return result;
            // A read-only document is reported as a single "(batch)" entry and no run is
            // attempted.
            if (_doc.IsReadOnly)
            {
                result.Runs.Add(new BatchRunResult { Name = "(batch)", Message = "Document is read-only." });
                return result;
            }

            // DeleteOwn's transaction runs inside this group, so rolling the group back also
            // undoes those deletions.
            using (var tg = new TransactionGroup(_doc, "Rebuild Conduit Runs (batch)"))
            {
                try
                {
                    tg.Start();

                    // Set by any failure, including a skip that SkipOrFail turns into a failure;
                    // it blocks the approval prompt below.
                    bool anyFailed = false;

                    // Record every segment rebuilt so far IN THIS TRANSACTION
                    // (not-yet-committed siblings too), so the group's own
                    // members can't be built twice over each other.
                    var batchCreatedSegs = new List<HostConduitSeg>();

                    // Runs are handled in list order. When two runs overlap, the earlier one is
                    // built and the later one is the in-batch duplicate; under CreateAnyway both
                    // are built.
                    for (int i = 0; i < runs.Count; i++)
                    {
                        var req = runs[i];
                        if (progress != null && !progress(i, runs.Count, req.Name))
                        {
                            tg.RollBack();
                            result.Runs.Add(new BatchRunResult { Name = "(cancelled)", Message = "Cancelled by user." });
                            return result;
                        }

                        var rr = new BatchRunResult { Name = req.Name };

                        // Compared only against segments of runs that succeeded earlier in this
                        // loop; failed or skipped runs add nothing to batchCreatedSegs.
                        var conflicts = ConflictDetection.Detect(req.Plan, batchCreatedSegs, PtTol, DiaTol);
                        // With CreateAnyway an in-batch overlap is ignored and the run goes on to
                        // build.
                        bool skipDueToInBatch = conflicts.HasConflict
                                                && conflictBehavior != ConflictBehavior.CreateAnyway;

                        // SkipOrFail always returns true, so this branch always moves on to the
                        // next run. It is counted as Skipped, or as Failed when the request sets
                        // RollbackIfSkipped.
                        if (skipDueToInBatch && SkipOrFail(req, rr, result, ref anyFailed,
                                "duplicates another run in this batch"))
                        {
                            continue;
                        }

                        // req.Conflict is the caller-supplied conflict against existing host
                        // conduit. Under CreateAnyway neither branch below matches, and the run is
                        // built regardless.
                        if (req.Conflict != null && req.Conflict.HasConflict)
                        {
                            // Pre-check vs the host model.
                            if (conflictBehavior == ConflictBehavior.SkipExisting)
                            {
                                if (SkipOrFail(req, rr, result, ref anyFailed, "duplicates existing conduit"))
                                    continue;
                            }
                            else if (conflictBehavior == ConflictBehavior.ReplaceOwnOnly)
                            {
                                // Own conduit is deleted only when every conflict is own; a single
                                // foreign conflict blocks the whole run.
                                if (!req.Conflict.AllConflictsAreOwn)
                                {
                                    if (SkipOrFail(req, rr, result, ref anyFailed,
                                            "conflicts with conduit not created by this tool"))
                                        continue;
                                }
                                else if (!DeleteOwn(req.Conflict.OwnConflictHostIds, rr))
                                {
                                    // A deletion failure counts as a failed run with no build
                                    // attempt, and rr.Message already holds DeleteOwn's reason.
                                    anyFailed = true;
                                    result.Failed++;
                                    result.Runs.Add(rr);
                                    continue;
                                }
                            }
                        }

                        // Attempted counts only runs that reach a build, excluding skips and
                        // DeleteOwn failures.
                        result.Attempted++;

                        // A new rebuilder is created per run; only the coupling dictionaries carry
                        // over between runs.
                        var rebuilder = new ConduitRunRebuilder(_doc, _creationVersion, _couplingCache, _couplingFailures);
                        // A new GUID string is made for each run, so batchId differs between
                        // members of the same batch.
                        string batchId = Guid.NewGuid().ToString("D");
                        // Every member uses the same connectEnds.
                        var outcome = rebuilder.Rebuild(req.Plan, req.Template, batchId, connectEnds);
                        rr.Outcome = outcome;
                        // On success the message reads, for example, "3 conduit(s), 2 elbow(s)."
                        if (outcome.Success)
                        {
                            rr.Built = true;
                            result.Succeeded++;
                            rr.Message = outcome.ConduitsCreated + " conduit(s), " + outcome.ElbowsCreated + " elbow(s).";
                            // The planned segments are recorded, not the created elements. They
                            // are flagged CreatedByThisTool, so later runs in the loop compare
                            // against them.
                            foreach (var s in req.Plan.Segments)
                            {
                                batchCreatedSegs.Add(new HostConduitSeg
                                {
                                    Start = s.Start, End = s.End, DiameterFeet = s.DiameterFeet,
                                    CreatedByThisTool = true
                                });
                            }
                        }
                        else
                        {
                            anyFailed = true;
                            result.Failed++;
                            // Only the first failure message is kept here; the full list stays on
                            // rr.Outcome.
                            rr.Message = outcome.Failures.Count > 0
                                ? outcome.Failures[0].Message
                                : "Run failed (rolled back).";
                        }
                        result.Runs.Add(rr);
                    }

                    // Aggregate EVERY element id any member reported — the
                    // residual audit uses the complete set.
                    var committedIds = new System.Collections.Generic.List<long>();
                    var rolledBackIds = new System.Collections.Generic.List<long>();
                    // Outcome is null for skipped runs and DeleteOwn failures, so they contribute
                    // no ids.
                    foreach (var rr in result.Runs)
                    {
                        if (rr.Outcome == null || rr.Outcome.CreatedElementIds == null) continue;
                        // Ids from a failed run go to the rolled-back set even if the group is
                        // later committed, and the commit path then audits that they are gone.
                        var target = rr.Built && rr.Outcome.Success ? committedIds : rolledBackIds;
                        foreach (var id in rr.Outcome.CreatedElementIds)
                            if (id != null) target.Add(id.Value);
                    }

                    // Union of every id that must be GONE after rollback.
                    var mustBeGoneIds = new System.Collections.Generic.List<long>(committedIds);
                    mustBeGoneIds.AddRange(rolledBackIds);

                    // FailedRuns: names of members that failed to build (rolled back).
                    foreach (var rr in result.Runs)
                    {
                        // Entries from SkipOrFail under RollbackIfSkipped are not marked Skipped,
                        // so they land here, as do DeleteOwn failures. The cancel and read-only
                        // entries return earlier and never reach this point.
                        if (!rr.Built && !rr.Skipped && !string.IsNullOrEmpty(rr.Name))
                        {
                            result.FailedRunNames.Add(rr.Name);
                            result.FailedRunReasons.Add(
                                string.IsNullOrEmpty(rr.Message) ? "Run failed (rolled back)." : rr.Message);
                        }
                    }

                    // Caller approval is asked only when no member failed under
                    // the All policy.
                    bool partialApproved = false;
                    // anyFailed is true whenever Failed is above zero, so the prompt appears only
                    // for batches in which every attempted run succeeded.
                    if (result.Succeeded > 0 && !anyFailed && commitPolicy == BatchCommitPolicy.ApproveSummary)
                    {
                        // A missing callback counts as approval.
                        partialApproved = approveSummary == null || approveSummary(result);
                    }

                    // The commit-or-rollback rule lives in BatchCommitDecision; this method only
                    // carries out its result.
                    var decision = BatchCommitDecision.Decide(result.Succeeded, result.Failed,
                        commitPolicy, partialApproved);
                    if (decision == BatchFinalAction.RollBackAll)
                    {
                        tg.RollBack();
                        result.Committed = false;
                        // After a full rollback both counts equal the union. For example, 12 ids
                        // from successful runs plus 3 from failed attempts give 15 for each.
                        result.CreatedElementCount = mustBeGoneIds.Count;
                        result.RolledBackElementCount = mustBeGoneIds.Count;
                        // Residual audit: after rollback, EVERY id that should be
                        // gone MUST resolve to null. Report any residual individually.
                        AuditResiduals(mustBeGoneIds, result);
                        return result;
                    }

                    // Assimilate merges the group's transactions into a single undo step in Revit.
                    tg.Assimilate();
                    result.Committed = true;
                    result.CreatedElementCount = mustBeGoneIds.Count;
                    result.RolledBackElementCount = rolledBackIds.Count;
                    // Only committed ids that still resolve after assimilation are counted, so
                    // this can be below the number of ids the runs reported.
                    result.KeptElementCount = CountExisting(committedIds);
                    // Also audit the kept set (a committed batch must leave the
                    // rolled-back-attempt ids absent).
                    AuditResiduals(rolledBackIds, result);
                    return result;
                }
                catch (Exception ex)
                {
                    RunLogger.Error("BatchRebuilder failed — rolling back batch", ex);
                    // Rollback is attempted only while the group is still Started, which is not
                    // the case if Start itself threw. Errors from that rollback are swallowed, so
                    // the original exception's message is what reaches the result.
                    try { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); } catch { }
                    result.Committed = false;
                    result.Runs.Add(new BatchRunResult { Name = "(batch)", Message = "Batch failed and rolled back: " + ex.Message });
                    return result;
                }
            }
        }

        /// <summary>Skip a member (fail-under-All in group policy) with a reported reason.</summary>
        private static bool SkipOrFail(BatchRunRequest req, BatchRunResult rr, BatchRebuildResult result,
                                       ref bool anyFailed, string why)
        {
            // With RollbackIfSkipped, a skip is turned into a failure, which sets anyFailed and
            // blocks approval; the final action still comes from BatchCommitDecision.
            if (req.RollbackIfSkipped)
            {
                rr.Message = "Group member would be skipped (" + why
                    + ") — group rebuilds all-or-nothing, so the batch was rolled back.";
                anyFailed = true;
                result.Failed++;
                result.Runs.Add(rr);
                return true;   // caller should `continue`
            }
            // A plain skip is counted in Skipped, not Failed, and leaves anyFailed untouched.
            rr.Skipped = true;
            rr.Message = "Skipped — " + why + ".";
            result.Skipped++;
            result.Runs.Add(rr);
            return true;       // caller should `continue`
        }

        /// <summary>
        /// Residual audit: for an element-id set that should be gone, any id
        /// that still resolves to an element is a rollback failure and is
        /// reported to the caller.
        /// </summary>
        private void AuditResiduals(System.Collections.Generic.List<long> mustBeGoneIds, BatchRebuildResult result)
        {
            var residualIds = new System.Collections.Generic.List<long>();
            foreach (var idVal in mustBeGoneIds)
            {
                // A lookup that throws is treated as absence, so one bad id cannot abort the
                // audit.
                try
                {
                    var eid = new ElementId(idVal);
                    var el = _doc.GetElement(eid);
                    if (el != null)
                        residualIds.Add(idVal);
                }
                catch
                {
                    // A failed lookup counts as absence.
                }
            }

            // This replaces any earlier list, so the result holds only the set from the one audit
            // each path performs.
            result.ResidualElementIds = residualIds;

            if (residualIds.Count > 0)
            {
                RunLogger.Error("[Batch] RESIDUAL AUDIT FAILED: " + residualIds.Count
                    + " of " + mustBeGoneIds.Count
                    + " element(s) that should have been removed survived: "
                    + string.Join(",", residualIds));
            }
            else
            {
                RunLogger.Info("[Batch] residual audit OK: all " + mustBeGoneIds.Count
                    + " element(s) that should be gone were removed.");
            }
        }

        /// <summary>Count how many of the given ids still resolve.</summary>
        private int CountExisting(System.Collections.Generic.List<long> ids)
        {
            // Uses the same lookup as AuditResiduals; ids whose lookup throws are not counted.
            int n = 0;
            foreach (var idVal in ids)
            {
                try
                {
                    var eid = new ElementId(idVal);
                    var el = _doc.GetElement(eid);
                    if (el != null) n++;
                }
                catch
                {
                }
            }
            return n;
        }

        /// <summary>ReplaceOwnOnly: delete own-stamp host conduits before rebuild.</summary>
        private bool DeleteOwn(System.Collections.Generic.List<long> ownIds, BatchRunResult rr)
        {
            // A null or empty list succeeds without opening a transaction.
            if (ownIds == null || ownIds.Count == 0) return true;
            try
            {
                using (var t = new Transaction(_doc, "Replace own conduit"))
                {
                    t.Start();
                    var ids = new System.Collections.Generic.List<ElementId>();
                    foreach (var id in ownIds)
                    {
                        // Ids that no longer resolve are passed over, so conduit that is already
                        // gone does not fail the run.
                        var e = _doc.GetElement(new ElementId(id));
                        if (e != null) ids.Add(e.Id);
                    }
                    if (ids.Count > 0) _doc.Delete(ids);
                    // Any status other than Committed reports failure, and the caller then counts
                    // the run as failed.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        rr.Message = "Could not remove own duplicates.";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from Start, the lookups or Delete end here. rr.Message is then the
                // only record, since nothing is logged.
                rr.Message = "Replace-own failed: " + ex.Message;
                return false;
            }
        }
    }
}
