using System.Collections.Generic;
using System.Text;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Captured failure information for one Revit failures-processing pass, decoupled from the live
    /// FailureMessage API so it is consumable by a pure deciding overload.
    /// </summary>
    public sealed class CapturedFailure
    {
        public CapturedSeverity Severity;
        public string Description;
        public List<long> FailingElementIds = new List<long>();
        public List<long> AdditionalElementIds = new List<long>();
    }

    /// <summary>
    /// Pure, Revit-free model of a rebuild's failure-handling state.
    ///
    /// The deciding rule (Decide(captured)) encodes the total-rollback policy:
    /// any hard failure or document corruption is captured and the rebuild rolls back.
    /// A pass with only warnings deletes the warnings and continues.
    /// </summary>
    public sealed class RebuildFailureModel
    {
        private readonly List<CapturedFailure> _captured = new List<CapturedFailure>();

        /// <summary>Every failure message the processing callbacks have seen for the rebuild, in order.</summary>
        public IReadOnlyList<CapturedFailure> Captured => _captured;

        /// <summary>True once any hard failure or corruption has been seen.</summary>
        public bool RollbackRequired { get; private set; }

        /// <summary>
        /// Always false: the policy never deletes elements to resolve a failure.
        /// </summary>
        public bool EverChoseDeleteElements => false;

        /// <summary>Record one failure message from a preprocessor/resolver pass.</summary>
        public void Capture(
            CapturedSeverity severity,
            string description,
            IEnumerable<long> failingIds,
            IEnumerable<long> additionalIds)
        {
            // A null description is stored as an empty string. The id sequences are enumerated now
            // into the failure's own lists.
            var failure = new CapturedFailure
            {
                Severity = severity,
                Description = description ?? string.Empty,
            };
            if (failingIds != null) failure.FailingElementIds.AddRange(failingIds);
            if (additionalIds != null) failure.AdditionalElementIds.AddRange(additionalIds);
            _captured.Add(failure);

            // Sticky: once any Error-or-worse failure is captured, this never resets for the
            // rebuild. It relies on CapturedSeverity ranking DocumentCorruption at or above Error.
            if (severity >= CapturedSeverity.Error)
                RollbackRequired = true;
        }

        /// <summary>
        /// The action for one processing PASS, given the failures captured during that pass:
        /// any Error or DocumentCorruption yields Rollback, warnings alone are deleted and the
        /// pass continues, and a clean pass continues.
        /// </summary>
        public static FailureAction Decide(IReadOnlyList<CapturedFailure> captured)
        {
            // Static and pass-local: it looks only at the given list, not at Captured or
            // RollbackRequired. A null or empty pass continues.
            if (captured == null || captured.Count == 0)
                return FailureAction.Continue; // clean pass: no failures to process

            bool hasBlocking = false;
            bool hasWarning = false;
            for (int i = 0; i < captured.Count; i++)
            {
                if (captured[i].Severity >= CapturedSeverity.Error)
                    hasBlocking = true;
                else
                    hasWarning = true;
            }

            // A hard failure outranks warnings in the same pass. For example, [Warning, Error]
            // gives Rollback.
            if (hasBlocking)
                return FailureAction.Rollback;
            if (!hasWarning)
                return FailureAction.Continue;

            return FailureAction.DeleteWarningsAndContinue;
        }

        /// <summary>Pass-filtered deciding overload: pass the failures captured since the last yield.</summary>
        public FailureAction DecideThisPass(IReadOnlyList<CapturedFailure> passFailures)
            => Decide(passFailures);

        /// <summary>
        /// True when any captured failure is hard (Error or worse) or corruption-grade.
        /// </summary>
        public bool HasBlockingFailure()
        {
            for (int i = 0; i < _captured.Count; i++)
            {
                if (_captured[i].Severity >= CapturedSeverity.Error)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A diagnostic built from the captured hard failures, one line each with their element ids,
        /// ending with the "rolled back" sentence. Empty when nothing hard was captured.
        /// </summary>
        public string BuildDiagnostic()
        {
            var sb = new StringBuilder();
            int hardCount = 0;
            for (int i = 0; i < _captured.Count; i++)
            {
                var f = _captured[i];
                if (f.Severity < CapturedSeverity.Error)
                    continue;

                hardCount++;
                // Every severity at or above Error except DocumentCorruption is labelled "Error:
                // ". For example: "Error: text  [failing: 12, 34]".
                sb.Append(f.Severity == CapturedSeverity.DocumentCorruption ? "Corruption: " : "Error: ");
                sb.Append(f.Description);
                if (f.FailingElementIds.Count > 0)
                    sb.Append("  [failing: " + string.Join(", ", f.FailingElementIds) + "]");
                if (f.AdditionalElementIds.Count > 0)
                    sb.Append("  [additional: " + string.Join(", ", f.AdditionalElementIds) + "]");
                sb.AppendLine();
            }

            // Warnings alone produce no diagnostic, so callers get an empty string, not the
            // rollback sentence.
            if (hardCount == 0)
                return string.Empty;

            // With the total-rollback policy a captured hard failure always means the document
            // was rolled back, so the sentence reports that outcome.
            sb.Append("The rebuild was rolled back completely; no elements were deleted to resolve the failure.");

            return sb.ToString();
        }
    }
}
