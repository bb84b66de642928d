/*
 * Turns each failure Revit reports at commit into a severity-tagged record with element ids, hands
 * it to the model supplied at construction, and sets aside the accessors of warning-severity
 * failures. After the loop, the model's static decision over this batch chooses what to do: delete
 * those warnings and continue, roll back, or continue untouched.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Real-Revit implementation of <c>Autodesk.Revit.DB.IFailuresPreprocessor</c>
    /// for the template-rebuild transaction. Revit calls
    /// <see cref="PreprocessFailures"/> when the transaction is committed.
    ///
    /// Every failure is captured into the <see cref="RebuildFailureModel"/>; the model
    /// decides the action. For "delete warnings and continue" the warning-severity
    /// failures are deleted and the transaction commits; a rollback decision rolls
    /// the transaction back.
    /// </summary>
    public sealed class RebuildFailuresPreprocessor : Autodesk.Revit.DB.IFailuresPreprocessor
    {
        private readonly RebuildFailureModel _model;

        public RebuildFailuresPreprocessor(RebuildFailureModel model)
        {
            _model = model;
        }

        public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(
            Autodesk.Revit.DB.FailuresAccessor failuresAccessor)
        {
            // A list local to this call, so Decide judges only this commit's failures, whatever
            // else the shared model has accumulated.
            var captured = new List<CapturedFailure>();
            // Warnings are queued rather than deleted in the loop, so nothing is removed until the
            // decision is known; a rollback leaves them in place.
            var toDelete = new List<Autodesk.Revit.DB.FailureMessageAccessor>();

            foreach (Autodesk.Revit.DB.FailureMessageAccessor f in failuresAccessor.GetFailureMessages())
            {
                CapturedSeverity sev = Map(f.GetSeverity());
                string desc = SafeDescription(f);
                List<long> failing = Ids(f.GetFailingElementIds());
                List<long> additional = Ids(f.GetAdditionalElementIds());

                _model.Capture(sev, desc, failing, additional);
                captured.Add(new CapturedFailure { Severity = sev, Description = desc, FailingElementIds = failing, AdditionalElementIds = additional });

                // Because Map sends every severity that is neither Error nor DocumentCorruption to
                // Warning, all such failures end up queued here.
                if (sev == CapturedSeverity.Warning)
                    toDelete.Add(f);
            }

            FailureAction action = RebuildFailureModel.Decide(captured);

            if (action == FailureAction.DeleteWarningsAndContinue)
            {
                foreach (Autodesk.Revit.DB.FailureMessageAccessor f in toDelete)
                    failuresAccessor.DeleteWarning(f);
                return Autodesk.Revit.DB.FailureProcessingResult.Continue;
            }

            // Rollback (hard failure captured) or Continue (clean — nothing to act on).
            return action == FailureAction.Rollback
                ? Autodesk.Revit.DB.FailureProcessingResult.ProceedWithRollBack
                : Autodesk.Revit.DB.FailureProcessingResult.Continue;
        }

        /// <summary>
        /// Only two severities are matched explicitly; any other value, including None, falls
        /// through to Warning.
        /// </summary>
        private static CapturedSeverity Map(Autodesk.Revit.DB.FailureSeverity s)
        {
            if (s == Autodesk.Revit.DB.FailureSeverity.DocumentCorruption) return CapturedSeverity.DocumentCorruption;
            if (s == Autodesk.Revit.DB.FailureSeverity.Error) return CapturedSeverity.Error;
            return CapturedSeverity.Warning;
        }

        private static string SafeDescription(Autodesk.Revit.DB.FailureMessageAccessor m)
        {
            try { return m.GetDescriptionText(); }
            catch { return "(no description)"; }
        }

        /// <summary>
        /// Null ids are skipped and a null collection gives an empty list; for example, three ids
        /// with one null yield two values.
        /// </summary>
        private static List<long> Ids(ICollection<Autodesk.Revit.DB.ElementId> ids)
        {
            var result = new List<long>();
            if (ids == null) return result;
            foreach (Autodesk.Revit.DB.ElementId id in ids)
            {
                if (id != null)
                    result.Add(id.Value);
            }
            return result;
        }
    }
}
