namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// A single readable diagnostic attached to a rebuild plan or a batch item.
    /// Pure and Revit-free so the planner and verifier can be exercised
    /// offline; the dialog/panel just reads these to show callouts, reasons,
    /// and blockers.
    /// </summary>
    public sealed class RunDiagnostic
    {
        public RunDiagnosticSeverity Severity { get; }
        public string Code { get; }
        public string Message { get; }
        /// <summary>Sequence index the diagnostic applies to (-1 = run-level).</summary>
        public int SequenceIndex { get; }
        /// <summary>The host element id this diagnostic concerns (0 = run-level).</summary>
        public long ElementId { get; }

        /// <summary>
        /// The defaults -1 and 0 mark a run-level diagnostic, matching the property docs.
        /// </summary>
        public RunDiagnostic(RunDiagnosticSeverity severity, string code, string message, int sequenceIndex = -1,
                             long elementId = 0)
        {
            Severity = severity;
            Code = code;
            Message = message;
            SequenceIndex = sequenceIndex;
            ElementId = elementId;
        }

        /// <summary>A positive fact ("this is a 90° elbow") the operator can review.</summary>
        public static RunDiagnostic Info(string code, string message, int seq = -1, long id = 0)
            => new RunDiagnostic(RunDiagnosticSeverity.Info, code, message, seq, id);

        /// <summary>Review-before-approval (e.g. 45° bend callout).</summary>
        public static RunDiagnostic Warning(string code, string message, int seq = -1, long id = 0)
            => new RunDiagnostic(RunDiagnosticSeverity.Warning, code, message, seq, id);

        /// <summary>Build/verification blocker.</summary>
        public static RunDiagnostic Error(string code, string message, int seq = -1, long id = 0)
            => new RunDiagnostic(RunDiagnosticSeverity.Error, code, message, seq, id);

        /// <summary>A single compact, readable line for a dialog/panel.</summary>
        public override string ToString()
        {
            // Only a non-negative index adds a suffix, e.g. "Warning CODE [#3]: text"; ElementId
            // is never shown.
            string where = SequenceIndex >= 0 ? $" [#{SequenceIndex}]" : "";
            return $"{Severity} {Code}{where}: {Message}";
        }
    }
}
