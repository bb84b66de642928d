using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// Unified Bend Tool runner: one command, two family operations (rolling offset + kick 90).
    /// Saved rows record the operation + finding mode the user last used; running the tool
    /// opens a small launcher where the user picks the family op (and Kick 90’s
    /// split/offset behaviour), reusing those remembered settings by default.
    /// </summary>
    internal static class BendToolRunner
    {
        public static Result Run(ExternalCommandData commandData, ref string message,
            BendOperation initialOp)
        {
            string title = TitleOf(initialOp);
            if (!App.LicenseGate.Ensure("routing.execute", title)) return Result.Cancelled;

            UIDocument uidoc = commandData?.Application?.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null)
            {
                TaskDialog.Show(title, "Open a project first.");
                return Result.Cancelled;
            }

            if (doc.IsReadOnly)
            {
                TaskDialog.Show(title, "The document is read-only.");
                return Result.Cancelled;
            }

            // Remember the last launcher choice (op + mode). Fall back to package defaults.
            BendToolSettings   settings = BendToolSettingsStore.LoadOrDefaults();
            ParamMappingConfig mapCfg   = ParamTransferStore.ReadConfig(doc);

            // Launcher → (op chosen) → Pick Points vs Repeat Pairs. The mapping dialog is opened from
            // the launcher through the callback below.
            BendOperation pickedOp; double pickedAngle; bool pickedAllowFallback, repeatPairs;
            Func<ParamMappingConfig, ParamMappingConfig> openMap = current => ShowMappingDialog(doc, current);
            using (var form = new BendToolForm(initialOp, settings, mapCfg, openMap))
            {
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                pickedOp        = form.Operation;
                pickedAngle     = form.AngleDegrees;
                pickedAllowFallback = form.AllowFallback;
                repeatPairs     = form.RepeatPairs;

                // Persist the operation + the full settings set together.
                BendToolSettingsStore.SaveOperation(pickedOp, form.ActiveSettings);

                // The launcher may have edited/saved the mapping config — use the current one for this run.
                mapCfg = form.TransferConfig;
                if (mapCfg != null && (mapCfg.Enabled || mapCfg.OverwriteExisting || mapCfg.ActiveRows().Count > 0))
                    ParamTransferStore.SaveConfigStandalone(doc, mapCfg);
            }

            string opTitle = TitleOf(pickedOp);
            RunLogger.BeginSession("ConduitRouteIQ", repeatPairs ? opTitle + " (repeat pairs)" : opTitle);

            ParamTransferContext transfer = BuildTransfer(mapCfg, repeatPairs);

            if (repeatPairs)
                return RunBatch(uidoc, doc, pickedOp, pickedAngle, pickedAllowFallback, transfer);

            if (!ResolveTwoConduits(uidoc, doc, pickedOp, out var c1, out var c2, out var resolveResult))
                return resolveResult;

            return pickedOp == BendOperation.Kick90
                ? Kick90Command.RunCore(doc, c1, c2, pickedAngle, pickedAllowFallback, null, transfer)
                : RollingOffsetCommand.RunCore(doc, c1, c2, pickedAngle, null, transfer);
        }

        // ---- Parameter transfer wiring --------------------------------------------------

        private static ParamTransferContext BuildTransfer(ParamMappingConfig cfg, bool repeat)
        {
            if (cfg == null || !cfg.Enabled || cfg.ActiveRows().Count == 0) return null;
            return new ParamTransferContext(cfg, ResolveConflict, repeat);
        }

        private static ConflictChoice ResolveConflict(ConflictRequest req)
        {
            var choice = ParamConflictForm.Ask(null, req.FieldLabel,
                req.Conduit1Id, req.Value1,
                req.Conduit2Id, req.Value2);
            switch (choice)
            {
                case PairConflictChoice.UseConduit1: return ConflictChoice.UseConduit1;
                case PairConflictChoice.UseConduit2: return ConflictChoice.UseConduit2;
                case PairConflictChoice.CancelPair:  return ConflictChoice.CancelPair;
                default:                             return ConflictChoice.SkipField;
            }
        }

        private static ParamMappingConfig ShowMappingDialog(Document doc, ParamMappingConfig current)
        {
            try
            {
                var conduitParams = ConduitParameterCatalog.DiscoverForCategory(
                    doc, BuiltInCategory.OST_Conduit);
                var fittingParams = ConduitParameterCatalog.DiscoverForCategory(
                    doc, BuiltInCategory.OST_ConduitFitting);
                var tradeSizeParams = ConduitParameterCatalog.DiscoverForCategory(
                    doc, BuiltInCategory.OST_ConduitRun);

                using (var form = new ParamMappingForm(current,
                    conduitParams, conduitParams, fittingParams, tradeSizeParams))
                {
                    if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
                    var cfg = form.ResultConfig;
                    ParamTransferStore.SaveConfigStandalone(doc, cfg);
                    return cfg;
                }
            }
            catch (System.Exception ex)
            {
                RunLogger.Error("Parameter mapping dialog failed", ex);
                TaskDialog.Show("ConduitRouteIQ",
                    "The parameter mapping could not be opened.\n\n" + ex.Message);
                return null;
            }
        }

        // ---- Repeat conduit pairs --------------------------------------------------------

        private static Result RunBatch(UIDocument uidoc, Document doc, BendOperation op,
            double angleDeg, bool allowFallback, ParamTransferContext transfer)
        {
            string title = TitleOf(op);
            var outcome = new BendBatchOutcome();
            var highlighter = new PairHighlighter(doc, doc.ActiveView);

            // All successful pair edits commit together — one grouped undo (press Undo once to
            // revert the whole repeated-pairs session). Failed picks never write a transaction.
            TransactionGroup outer = null;
            try
            {
                outer = new TransactionGroup(doc, title + " — repeat pairs");
                outer.Start();

                // If conduits are already selected when the user starts the command, use that
                // preselected pair for exactly ONE conversion (a one-time shortcut), then fall into
                // the normal repeated point-and-pick flow below for any further pairs.
                bool firstPairPending = true;
                while (true)
                {
                    Conduit c1;
                    Conduit c2;
                    if (firstPairPending)
                    {
                        firstPairPending = false;
                        if (TryUsePreselectedPair(uidoc, doc, out c1, out c2))
                        {
                            // Same colour-coding as pick mode, so both runs of the command behave identically.
                            highlighter.Apply(c1, PairHighlighter.FirstColor);
                            highlighter.Apply(c2, PairHighlighter.SecondColor);
                        }
                        else if (!TryPickPair(uidoc, doc, highlighter, out c1, out c2))
                        {
                            break; // Esc pressed - normal end of batch.
                        }
                    }
                    else if (!TryPickPair(uidoc, doc, highlighter, out c1, out c2))
                    {
                        break; // Esc pressed - normal end of batch.
                    }

                    if (c1.Id == c2.Id)
                    {
                        // Count BEFORE restoring, so the batch summary reports the attempt;
                        // a failed pair writes nothing, so continuing is safe here.
                        outcome.RecordFailure("the same conduit was selected twice");
                        highlighter.RestoreAll();
                        continue;
                    }

                    var report = new BendToolReport { Quiet = true };
                    Result pairResult = op == BendOperation.Kick90
                        ? Kick90Command.RunCore(doc, c1, c2, angleDeg, allowFallback, report, transfer)
                        : RollingOffsetCommand.RunCore(doc, c1, c2, angleDeg, report, transfer);

                    if (pairResult == Result.Succeeded)
                    {
                        outcome.RecordSuccess();
                        RunLogger.Info($"[BendTool] repeat: pair {outcome.Created + outcome.Failed} created " +
                                       $"({c1.Id.Value}, {c2.Id.Value})");
                    }
                    else
                    {
                        outcome.RecordFailure(report.LastMessage);
                        RunLogger.Info($"[BendTool] repeat: pair failed ({c1.Id.Value}, {c2.Id.Value}) — " +
                                       outcome.FailureReasons[outcome.Failed - 1]);
                    }

                    // Clear the blue/green overlay after EVERY pair — success or failure — so the
                    // next pick and the final summary see no stray colours in this view.
                    highlighter.RestoreAll();
                }

                // Always end the preview; the group's final verdict decides what persists.
                highlighter.RestoreAll();

                if (outcome.AnySuccess)
                {
                    // Assimilate collapses the per-pair transactions into ONE group so a single
                    // undo press reverts everything. If it does not report Committed, roll back
                    // rather than keep an empty/partial group silently.
                    var status = outer.Assimilate();
                    if (status != TransactionStatus.Committed)
                    {
                        try { if (outer.GetStatus() == TransactionStatus.Started) outer.RollBack(); } catch { }
                        RunLogger.Error($"[BendTool] repeat: outer group assimilate returned {status} — nothing kept.");
                        TaskDialog.Show(title,
                            "The repeat session could not be committed, so nothing was kept.");
                        return Result.Failed;
                    }
                }
                else
                {
                    if (outer.GetStatus() == TransactionStatus.Started) outer.RollBack();
                }
            }
            catch (Exception ex)
            {
                RunLogger.Error($"{title} repeat-pairs failed", ex);
                try { if (outer != null && outer.GetStatus() == TransactionStatus.Started) outer.RollBack(); } catch { }
                TaskDialog.Show(title,
                    "The repeat session stopped on an unexpected error and was rolled back. " +
                    "Nothing from this session was kept.\n\n" + ex.Message);
                return Result.Failed;
            }
            finally
            {
                if (outer != null) { try { outer.Dispose(); } catch { } }
            }

            string summary = outcome.BuildSummary(title, angleDeg);
            string xferSummary = transfer != null ? transfer.SessionSummary() : null;
            if (!string.IsNullOrEmpty(xferSummary))
                summary = string.IsNullOrEmpty(summary) ? xferSummary : summary + "\n\n" + xferSummary;
            if (summary != null) TaskDialog.Show(title, summary);

            return outcome.AnySuccess ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// One blue/green pick pair. Esc cleanly ends the batch without throwing or failing.
        /// The first pick is coloured as soon as it is accepted (so it stays visible while the
        /// user picks its partner), and the partner is coloured once it has been chosen.
        /// <see cref="RunBatch"/> restores every override after each attempt, so the model
        /// graphics return to normal.
        /// </summary>
        private static bool TryPickPair(UIDocument uidoc, Document doc, PairHighlighter highlighter,
            out Conduit c1, out Conduit c2)
        {
            c1 = null;
            c2 = null;
            var filter = new ConduitSelectionFilter();

            try
            {
                Reference r1 = uidoc.Selection.PickObject(ObjectType.Element, filter, NextPairPrompt);
                c1 = doc.GetElement(r1) as Conduit;
                if (c1 != null) highlighter.Apply(c1, PairHighlighter.FirstColor);

                Reference r2 = uidoc.Selection.PickObject(ObjectType.Element, filter, SecondConduitPrompt);
                c2 = doc.GetElement(r2) as Conduit;
                if (c2 != null) highlighter.Apply(c2, PairHighlighter.SecondColor);

                return c1 != null && c2 != null;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc anywhere in the pair ends the batch cleanly.
                return false;
            }
        }

        private const string NextPairPrompt = "Select the next pair — Esc to finish.";
        private const string SecondConduitPrompt = "Select the second conduit of the pair — Esc to finish.";

        /// <summary>
        /// Single-run shortcut for "I already selected my two conduits": when the active UI
        /// selection is exactly two conduits, the tool uses that preselected pair directly and
        /// skips all point-picking. The selection is never cleared. Read-only; no transaction
        /// work happens here.
        /// </summary>
        private static bool TryUsePreselectedPair(UIDocument uidoc, Document doc, out Conduit c1, out Conduit c2)
        {
            c1 = null;
            c2 = null;
            System.Collections.Generic.ICollection<ElementId> ids = null;
            try { ids = uidoc.Selection.GetElementIds(); }
            catch { ids = null; }
            if (ids == null || ids.Count != 2) return false;

            var conduits = new System.Collections.Generic.List<Conduit>(2);
            foreach (var id in ids)
                if (doc.GetElement(id) is Conduit cd) conduits.Add(cd);

            if (conduits.Count != 2) return false; // selection contains a non-conduit → point-pick

            c1 = conduits[0];
            c2 = conduits[1];
            return true;
        }

        private static string TitleOf(BendOperation op)
        {
            return op == BendOperation.Kick90 ? "Kick 90" : "Rolling Offset";
        }

        private static bool ResolveTwoConduits(UIDocument uidoc, Document doc, BendOperation op,
            out Conduit c1, out Conduit c2, out Result result)
        {
            c1 = null;
            c2 = null;
            result = Result.Cancelled;
            string title = TitleOf(op);

            // If two conduits are already selected when the run starts, use them directly.
            if (TryUsePreselectedPair(uidoc, doc, out c1, out c2))
            {
                RunLogger.Info($"[BendTool] {title}: using two preselected conduits " +
                               $"{c1.Id.Value}, {c2.Id.Value}");
                result = Result.Succeeded;
                return true;
            }

            string prompt = op == BendOperation.Kick90
                ? "Select two conduits to join with a kick 90 (kick on the first, 90° on the second)"
                : "Select two parallel conduits to join with a rolling offset";

            IList<Reference> refs;
            try
            {
                refs = uidoc.Selection.PickObjects(ObjectType.Element, new ConduitSelectionFilter(), prompt);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                result = Result.Cancelled;
                return false;
            }

            if (refs == null || refs.Count != 2)
            {
                TaskDialog.Show(title, "Select exactly two conduits.");
                result = Result.Cancelled;
                return false;
            }

            c1 = doc.GetElement(refs[0]) as Conduit;
            c2 = doc.GetElement(refs[1]) as Conduit;
            if (c1 == null || c2 == null)
            {
                TaskDialog.Show(title, "Both selected elements must be conduits.");
                result = Result.Cancelled;
                return false;
            }

            result = Result.Succeeded;
            return true;
        }

        private sealed class ConduitSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Conduit;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }

    /// <summary>Report sink that buffers messages instead of opening one dialog per pair.</summary>
    internal sealed class BendToolReport
    {
        public string LastMessage { get; private set; }
        public bool Quiet { get; set; }

        public void Show(string title, string message)
        {
            LastMessage = message;
            if (!Quiet) TaskDialog.Show(title, message);
        }
    }
}
