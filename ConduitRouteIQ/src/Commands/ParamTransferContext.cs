/*
 * Copies a configured set of parameter values from two selected conduits onto the connecting
 * conduit, any new fittings and, optionally, the resolved Conduit Run, and keeps running totals
 * over a batch of pairs. Callers use Capture before routing and then pass its result to Apply.
 * Apply classifies each captured row, asks the resolver about conflicts, and builds a plan of
 * writes through PlanTarget. It then runs every planned write in one transaction that is rolled
 * back on the first failure. Pairs that get past Apply's early exits feed Accumulate, whose totals
 * drive SessionSummary; PairSummary formats a single pair's result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// Transfer of a configured shared-parameter set from each selected Conduit pair to the resulting
    /// conduit, fittings and, optionally, the parent Conduit Run. Never connects, disconnects, creates
    /// fittings, edits geometry, or changes bindings.
    ///
    /// The mapping table and Overwrite policy are fixed for the whole batch, which keeps the per-pair
    /// logic synchronously callable.
    /// </summary>
    public sealed class ParamTransferContext
    {
        /// <summary>
        /// May be null, in which case Enabled is false and both Capture and Apply return empty
        /// results without touching the document.
        /// </summary>
        private readonly ParamMappingConfig _config;
        /// <summary>
        /// May be null; AskConflict then treats every conflict as SkipField instead of prompting.
        /// </summary>
        private readonly Func<ConflictRequest, ConflictChoice> _conflictResolver;
        private readonly bool _quiet;

        /// <summary>
        /// Batch totals are changed only by Accumulate. A pair that returns early (disabled, empty
        /// capture or CancelPair) adds nothing, while a pair with nothing planned or with a failed
        /// write still counts in PairsWithTransfer.
        /// </summary>
        public int PairsWithTransfer { get; private set; }
        public int TotalWritten { get; private set; }
        public int TotalSkipped { get; private set; }
        public int TotalConflicts { get; private set; }
        public int TotalWriteFailures { get; private set; }
        /// <summary>
        /// Sticky flag: once any accumulated pair needs a Run binding it stays true for the rest of
        /// the batch.
        /// </summary>
        public bool AnyRunNeedsBinding { get; private set; }

        /// <summary>
        /// Distinct from <see cref="AnyRunNeedsBinding"/> (a binding configuration problem): this
        /// covers a connection that never resolved to a Run at all, so the user is told what
        /// happened and how to check, never handed the fix directly.
        /// </summary>
        public bool AnyRunUnresolved { get; private set; }

        public ParamTransferContext(ParamMappingConfig config, Func<ConflictRequest, ConflictChoice> conflictResolver, bool quiet)
        {
            _config = config;
            _conflictResolver = conflictResolver;
            _quiet = quiet;
        }

        /// <summary>
        /// Calls ActiveRows on every check, so a config whose active rows are all gone disables
        /// transfer just like a null or switched-off config.
        /// </summary>
        public bool Enabled => _config != null && _config.Enabled && _config.ActiveRows().Count > 0;

        public bool OverwriteExisting => _config != null && _config.OverwriteExisting;

        /// <summary>
        /// Capture the mapped source parameter values from BOTH selected conduits BEFORE
        /// the route runs — the API may delete a conduit while merging, so reading AFTER that
        /// point risks a stale element. Reads only; no transaction opened.
        /// </summary>
        public TransferCapture Capture(Document doc, Conduit c1, Conduit c2)
        {
            // When disabled, the capture has no rows, and Apply later returns at its own early
            // check without resolving anything.
            TransferCapture cap = new TransferCapture();
            if (!Enabled) return cap;

            // One RowCapture per active row, in ActiveRows order; Value1 always comes from c1 and
            // Value2 from c2, which is how AskConflict maps UseConduit1 back to a value.
            foreach (ParamMappingRow row in _config.ActiveRows())
            {
                cap.Rows.Add(new RowCapture
                {
                    Row = row,
                    Value1 = ReadSource(c1, row.Source),
                    Value2 = ReadSource(c2, row.Source),
                });
            }
            return cap;
        }

        private static CapturedValue ReadSource(Element e, ParamIdentity src)
        {
            Parameter p = ParamResolver.Resolve(e, src);
            // A parameter that cannot be resolved still yields a blank carrying the identity's
            // expected type, or None when the identity itself is null.
            if (p == null) return CapturedValue.Blank(src?.StorageType ?? MirrorStorageType.None);
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Integer: return p.HasValue ? CapturedValue.FromInteger(p.AsInteger()) : CapturedValue.Blank(MirrorStorageType.Integer);
                    case StorageType.Double: return p.HasValue ? CapturedValue.FromDouble(p.AsDouble()) : CapturedValue.Blank(MirrorStorageType.Double);
                    // Strings skip the HasValue check, so whatever AsString returns, including
                    // null or empty, goes straight to FromString.
                    case StorageType.String: return CapturedValue.FromString(p.AsString());
                    // The ElementId is kept as its numeric Value; TryWrite rebuilds an ElementId
                    // from that number.
                    case StorageType.ElementId: return p.HasValue ? CapturedValue.FromElementId(p.AsElementId().Value) : CapturedValue.Blank(MirrorStorageType.ElementId);
                    default: return CapturedValue.Blank(MirrorStorageType.None);
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged and turned into a typeless blank, so one bad parameter
                // does not stop the rest of the capture.
                RunLogger.Warn("ParamTransfer.ReadSource failed: " + ex.Message);
                return CapturedValue.Blank(MirrorStorageType.None);
            }
        }

        /// <summary>
        /// Apply captured values onto the new fitting(s) and (optionally) the resulting Conduit Run, in
        /// one transaction. Called AFTER the connection result is considered — never changes that.
        /// </summary>
        public TransferPairResult Apply(Document doc, Conduit c1, Conduit c2, TransferCapture capture,
                                        Conduit connecting, IList<FamilyInstance> newFittings)
        {
            TransferPairResult result = new TransferPairResult();
            if (!Enabled || capture == null || capture.Rows.Count == 0) return result;

            // Resolved once per pair, before the row loop; a null run switches every row that has
            // a Run destination onto the "could not be identified" path below.
            Element run = ParamRunResolver.Resolve(doc, connecting);

            List<PlannedWrite> plan = new List<PlannedWrite>();
            foreach (RowCapture rc in capture.Rows)
            {
                // Rows classed as Skip count only as SkippedBlank and plan nothing; a
                // non-conflicting result supplies its value directly.
                SourceResolutionResult res = ValueResolver.Resolve(rc.Value1, rc.Value2);
                if (res.Kind == SourceResolution.Skip)
                {
                    result.SkippedBlank++;
                    continue;
                }

                CapturedValue value;
                if (res.Kind == SourceResolution.Conflict)
                {
                    ConflictChoice choice = AskConflict(rc, c1, c2);
                    if (choice == ConflictChoice.CancelPair)
                    {
                        // Cancelling returns before any transaction and before Accumulate, so
                        // writes already planned for earlier rows are dropped and this pair adds
                        // nothing to the batch totals.
                        result.CancelPair = true;
                        return result; // nothing written, nothing else applied
                    }
                    if (choice == ConflictChoice.SkipField)
                    {
                        result.SkippedPolicy++;
                        result.Notes.Add($"conflict on \"{rc.Row.Label()}\" skipped by user");
                        continue;
                    }
                    result.ConflictsResolved++;
                    // Any choice other than CancelPair, SkipField or UseConduit1 takes Value2.
                    value = choice == ConflictChoice.UseConduit1 ? rc.Value1 : rc.Value2;
                }
                else
                {
                    value = res.Value;
                }

                // The same value is offered to the connecting conduit, every new fitting and the
                // run; PlanTarget filters out targets that are missing, unmapped, read-only,
                // incompatible or protected by the Overwrite policy.
                PlanTarget(plan, result, rc.Row.Label(), rc.Row.DestConduit, value, connecting, "Conduit");
                if (newFittings != null)
                {
                    foreach (FamilyInstance f in newFittings)
                        PlanTarget(plan, result, rc.Row.Label(), rc.Row.DestFitting, value, f, "Conduit Fittings");
                }
                if (run != null)
                {
                    PlanTarget(plan, result, rc.Row.Label(), rc.Row.DestRun, value, run, "Conduit Runs");
                }
                else if (rc.Row.DestRun != null && !rc.Row.DestRun.IsNone)
                {
                    // A mapped Run target exists but the connected pair never resolved to a Run.
                    // Reported separately from the category-not-bound hint below, since there is
                    // no binding problem to fix.
                    result.SkippedPolicy++;
                    // Sets the flag behind RunHintSuffix's "could not be identified" note, which
                    // is separate from the binding note.
                    result.RunUnresolved = true;
                    result.Notes.Add($"\"{rc.Row.Label()}\" → Conduit Runs skipped (the resulting Conduit Run could not be identified after regeneration)");
                }
            }

            // With nothing to write, no transaction is opened, but skip counts and Run flags are
            // still added to the batch totals.
            if (plan.Count == 0) { Accumulate(result); return result; }

            try
            {
                using (Transaction t = new Transaction(doc, "ConduitRouteIQ — transfer parameters"))
                {
                    // Every write in the plan shares this one transaction, so a pair's parameter
                    // changes land together or not at all.
                    t.Start();
                    foreach (PlannedWrite w in plan)
                    {
                        if (!TryWrite(w.Target, w.Value, out string why))
                        {
                            // ALL-OR-NOTHING (by design): one failure abandons the ENTIRE pair's
                            // transaction — valid fields already written to EARLIER targets in the same
                            // plan are rolled back too, not kept. No post-failure retry, no per-field
                            // partial commit: a partially-transferred connection is no better to the
                            // user than a clearly-reported failed one.
                            RunLogger.Warn($"[ParamTransfer] write failed on {w.Describe()}: {why}");
                            result.WriteFailed = true;
                            result.Notes.Add($"write failed for \"{w.FieldLabel}\" -> {w.CategoryTag} ({why}); parameter changes for this pair were rolled back");
                            try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                            // Report and continue the batch — never abort the remaining pairs.
                            Accumulate(result);
                            return result;
                        }
                        // Counts each successful Set before the commit; a failed commit or an
                        // exception resets it to zero.
                        result.Written++;
                    }
                    // Even after every Set succeeds, a commit that does not reach Committed is
                    // reported as a failure with nothing written.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        result.WriteFailed = true;
                        result.Written = 0; // nothing landed — do not overstate success
                        result.Notes.Add("parameter transfer could not be committed; no values were written");
                        try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions thrown anywhere in the transaction block, such as a start
                // failure; Written is zeroed so the summaries never claim values landed.
                RunLogger.Error("[ParamTransfer] apply failed", ex);
                result.WriteFailed = true;
                result.Written = 0;
                result.Notes.Add($"parameter transfer error: {ex.Message}");
            }

            Accumulate(result);
            return result;
        }

        /// <summary>
        /// One planned assignment: the already resolved destination Parameter plus the value and
        /// the labels used in notes and logs.
        /// </summary>
        private sealed class PlannedWrite
        {
            public Parameter Target;
            public CapturedValue Value;
            public string FieldLabel;
            public string CategoryTag;
            public string Describe() => $"{FieldLabel} -> {CategoryTag}";
        }

        /// <summary>
        /// Checks run in a fixed order: unmapped destination or null target returns silently with
        /// no count, then a missing parameter, read-only, type mismatch and the Overwrite policy
        /// each add one SkippedPolicy and a note. Each target counts separately, so a row whose
        /// parameter is missing on two new fittings adds two skips.
        /// </summary>
        private void PlanTarget(List<PlannedWrite> plan, TransferPairResult result, string fieldLabel,
                                ParamIdentity destId, CapturedValue value, Element target, string categoryTag)
        {
            if (destId == null || destId.IsNone || target == null) return;
            // Run targets are recognised only by this literal tag, so it must match the string
            // Apply passes for the run.
            bool isRunTarget = categoryTag == "Conduit Runs";

            Parameter dest = ParamResolver.Resolve(target, destId);
            if (dest == null)
            {
                result.SkippedPolicy++;
                if (isRunTarget)
                {
                    // Only a missing parameter on the run sets the binding hint; a missing
                    // parameter on a conduit or fitting gets the plain "not found" note.
                    result.RunNeedsBinding = true;
                    result.Notes.Add($"\"{fieldLabel}\" → Conduit Runs skipped — the parameter \"{destId.DisplayName ?? "?"}\" is not available on the Conduit Runs category. Add an INSTANCE binding for it to Conduit Runs (ConduitRouteIQ does not create or change bindings).");
                }
                else
                {
                    result.Notes.Add($"\"{fieldLabel}\" → {categoryTag} skipped (target parameter not found)");
                }
                return;
            }
            if (dest.IsReadOnly)
            {
                result.SkippedPolicy++;
                result.Notes.Add($"\"{fieldLabel}\" -> {categoryTag} skipped (target is read-only)");
                return;
            }

            MirrorStorageType destType = ParamResolver.ToMirror(dest.StorageType);
            // Compatibility is checked here at planning time, while TryWrite applies its own
            // per-type rules again when it writes.
            if (!TypeCompatibility.IsCompatible(value.StorageType, destType))
            {
                result.SkippedPolicy++;
                result.Notes.Add($"\"{fieldLabel}\" -> {categoryTag} skipped (incompatible types)");
                return;
            }

            // With Overwrite off, a destination that already holds a value is left alone; see
            // IsPopulated for what counts as holding one.
            if (!OverwriteExisting && IsPopulated(dest))
            {
                result.SkippedPolicy++;
                result.Notes.Add($"\"{fieldLabel}\" -> {categoryTag} preserved (already populated; Overwrite is off)");
                return;
            }

            plan.Add(new PlannedWrite { Target = dest, Value = value, FieldLabel = fieldLabel, CategoryTag = categoryTag });
        }

        private ConflictChoice AskConflict(RowCapture rc, Conduit c1, Conduit c2)
        {
            // No resolver means the field is skipped instead of cancelling the pair or guessing a
            // side.
            if (_conflictResolver == null) return ConflictChoice.SkipField;
            ConflictRequest req = new ConflictRequest
            {
                FieldLabel = rc.Row.Label(),
                Conduit1Id = c1?.Id.Value ?? 0,
                Conduit2Id = c2?.Id.Value ?? 0,
                Value1 = rc.Value1.Display(),
                Value2 = rc.Value2.Display(),
            };
            // An exception from the resolver is logged and treated as SkipField, so the pair
            // carries on with its other rows.
            try { return _conflictResolver(req); }
            catch (Exception ex) { RunLogger.Warn("[ParamTransfer] conflict resolver threw: " + ex.Message); return ConflictChoice.SkipField; }
        }

        private void Accumulate(TransferPairResult r)
        {
            PairsWithTransfer++;
            TotalWritten += r.Written;
            // Blank skips and policy skips, including not-found, read-only, type, Overwrite and
            // unresolved-run skips, are merged into one batch total.
            TotalSkipped += r.SkippedBlank + r.SkippedPolicy;
            TotalConflicts += r.ConflictsResolved;
            if (r.WriteFailed) TotalWriteFailures++;
            if (r.RunNeedsBinding) AnyRunNeedsBinding = true;
            if (r.RunUnresolved) AnyRunUnresolved = true;
        }

        private static bool IsPopulated(Parameter p)
        {
            try
            {
                // For strings, an empty value counts as unpopulated so it can be filled; other
                // types rely on HasValue.
                if (p.StorageType == StorageType.String) return !string.IsNullOrEmpty(p.AsString());
                return p.HasValue;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false with a reason on a type mismatch, a false Set or an exception; Apply then
        /// rolls back the whole pair.
        /// </summary>
        private static bool TryWrite(Parameter dest, CapturedValue val, out string why)
        {
            why = null;
            try
            {
                bool ok;
                switch (dest.StorageType)
                {
                    case StorageType.String:
                        // String targets accept any source type through ToStringValue, so a number
                        // can land in a text parameter.
                        ok = dest.Set(ToStringValue(val));
                        break;
                    case StorageType.Integer:
                        if (val.StorageType != MirrorStorageType.Integer) { why = "integer target needs an integer source"; return false; }
                        // Only Integer sources are accepted here, and the stored value is narrowed
                        // to int before Set.
                        ok = dest.Set((int)val.IntegerOrId);
                        break;
                    case StorageType.Double:
                        // An Integer value is accepted INTO a Double target (widened). Only sources
                        // that are neither Double nor Integer are rejected.
                        if (val.StorageType == MirrorStorageType.Double) ok = dest.Set(val.Double);
                        else if (val.StorageType == MirrorStorageType.Integer) ok = dest.Set((double)val.IntegerOrId);
                        else { why = "double target needs a numeric source"; return false; }
                        break;
                    case StorageType.ElementId:
                        if (val.StorageType != MirrorStorageType.ElementId) { why = "element-id target needs an element-id source"; return false; }
                        // Rebuilds the ElementId from the numeric value captured in ReadSource.
                        ok = dest.Set(new ElementId(val.IntegerOrId));
                        break;
                    default:
                        why = "unsupported destination storage type";
                        return false;
                }
                // Set can report failure without throwing; that case is turned into a reason
                // string as well.
                if (!ok) why = "Parameter.Set returned false";
                return ok;
            }
            catch (Exception ex) { why = ex.Message; return false; }
        }

        /// <summary>
        /// Formats a captured value for a text target. For example, 2.5 becomes "2.5", 3.0 becomes
        /// "3" and 0.1234567 becomes "0.123457". ElementId and blank sources give an empty string.
        /// </summary>
        private static string ToStringValue(CapturedValue v)
        {
            switch (v.StorageType)
            {
                case MirrorStorageType.String: return v.String ?? string.Empty;
                // Invariant culture keeps the decimal separator a dot whatever the user's locale.
                case MirrorStorageType.Integer: return v.IntegerOrId.ToString(CultureInfo.InvariantCulture);
                case MirrorStorageType.Double: return v.Double.ToString("0.######", CultureInfo.InvariantCulture);
                default: return string.Empty;
            }
        }

        /// <summary>Pair-summary text fragment, or null when there is nothing to report.</summary>
        public static string PairSummary(TransferPairResult r)
        {
            if (r == null) return null;
            // A failure message takes priority over all counts, since a failed pair has nothing
            // written.
            if (r.WriteFailed) return "Parameter transfer failed for this pair — the geometry was kept, but no parameter values were written.";
            // A pair whose only outcome was blank skips gives no summary at all.
            if (r.Written == 0 && r.SkippedPolicy == 0 && r.ConflictsResolved == 0) return null;
            string s = $"Parameter transfer: {r.Written} value(s) written";
            if (r.ConflictsResolved > 0) s += $", {r.ConflictsResolved} conflict(s) resolved";
            int skipped = r.SkippedBlank + r.SkippedPolicy;
            if (skipped > 0) s += $", {skipped} skipped";
            s += ".";
            s += RunHintSuffix(r.RunNeedsBinding, r.RunUnresolved);
            return s;
        }

        /// <summary>
        /// Either or both notes can be added, each after a blank line, so one summary can show the
        /// binding hint and the unresolved-run hint together.
        /// </summary>
        private static string RunHintSuffix(bool needsBinding, bool unresolved)
        {
            string s = "";
            if (needsBinding)
                s += "\n\nNote: a mapped Conduit Runs parameter is not bound to the Conduit Runs category, so it was not written. Add an INSTANCE binding for that parameter to Conduit Runs (Manage ▸ Project Parameters, or Shared Parameters), then run again. ConduitRouteIQ never creates or changes bindings.";
            if (unresolved)
                s += "\n\nNote: the resulting Conduit Run could not be identified, so run values were not written. Verify the connected conduits form a Conduit Run.";
            return s;
        }

        /// <summary>Optional session-end report.</summary>
        public string SessionSummary()
        {
            // Returns null when transfer is disabled or no pair reached Accumulate.
            if (!Enabled || PairsWithTransfer == 0) return null;
            // A batch whose only outcome was skips, with no binding or unresolved-run flag,
            // produces no report.
            if (TotalWritten == 0 && TotalConflicts == 0 && TotalWriteFailures == 0 && !AnyRunNeedsBinding && !AnyRunUnresolved) return null;
            string s = $"Parameter transfer: {TotalWritten} value(s) written across {PairsWithTransfer} pair(s)";
            if (TotalConflicts > 0) s += $", {TotalConflicts} conflict(s) resolved";
            if (TotalSkipped > 0) s += $", {TotalSkipped} skipped";
            // Counts pairs, not fields: each pair with a failed write or commit adds exactly one
            // here.
            if (TotalWriteFailures > 0) s += $", {TotalWriteFailures} pair(s) had a transfer failure (geometry kept)";
            s += ".";
            s += RunHintSuffix(AnyRunNeedsBinding, AnyRunUnresolved);
            return s;
        }
    }
}
