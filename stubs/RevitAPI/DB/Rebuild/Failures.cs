// Stand-in for Autodesk Revit's API (RevitAPI.dll): failure handling of transactions (posted failures, the
// failures preprocessor, roll-back on unresolved errors), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity
    {
        Warning = 1,
        Error = 2,
        DocumentCorruption = 3,
    }

    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithRollBack = 3,
    }

    /// <summary>Called when a transaction commits, before Revit resolves the failures posted in it.</summary>
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>How a transaction handles its failures.</summary>
    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor _preprocessor;
        internal bool _clearAfterRollback;
        internal FailureHandlingOptions() { }
        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { _preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { _clearAfterRollback = clearAfterRollback; return this; }
    }

    /// <summary>One failure posted in a transaction.</summary>
    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        private readonly string _description;
        private readonly List<ElementId> _failing, _additional;

        internal FailureMessageAccessor(FailureSeverity severity, string description, IEnumerable<ElementId> failing, IEnumerable<ElementId> additional)
        {
            _severity = severity;
            _description = description ?? "";
            _failing = (failing ?? Enumerable.Empty<ElementId>()).ToList();
            _additional = (additional ?? Enumerable.Empty<ElementId>()).ToList();
        }

        public FailureSeverity GetSeverity() => _severity;
        public string GetDescriptionText() => _description;
        public ICollection<ElementId> GetFailingElementIds() => _failing.ToList();
        public ICollection<ElementId> GetAdditionalElementIds() => _additional.ToList();
    }

    /// <summary>The failures of a committing transaction, as the preprocessor sees them.</summary>
    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages;
        internal FailuresAccessor(List<FailureMessageAccessor> messages) { _messages = messages; }

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

        /// <summary>Removes a warning; errors cannot be deleted, as in Revit.</summary>
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure == null) throw new ArgumentNullException(nameof(failure));
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new ArgumentException("Only warnings can be deleted.", nameof(failure));
            _messages.Remove(failure);
        }
    }

    public partial class Document
    {
        /// <summary>Stand-in only: a creation call reports a failure of the open transaction (Revit's PostFailure); it is resolved when that transaction commits.</summary>
        internal void PostFailure(FailureSeverity severity, string description, params ElementId[] failing)
        {
            EnsureModifiable();
            var transaction = (Transaction)OpenScopes.Last(s => s.Owner is Transaction).Owner;
            transaction._posted.Add(new FailureMessageAccessor(severity, description, failing, null));
        }
    }

    public partial class Transaction
    {
        private FailureHandlingOptions _failureOptions = new FailureHandlingOptions();
        /// <summary>Failures posted while this transaction is open; a roll-back drops them with it.</summary>
        internal readonly List<FailureMessageAccessor> _posted = new List<FailureMessageAccessor>();

        public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions.Copy();

        public void SetFailureHandlingOptions(FailureHandlingOptions options) =>
            _failureOptions = (options ?? throw new ArgumentNullException(nameof(options))).Copy();

        /// <summary>
        /// Commit as Revit does: the preprocessor sees the posted failures; a roll-back answer, or an error
        /// still standing after it, rolls the transaction back (status RolledBack). Warnings left are accepted.
        /// </summary>
        private TransactionStatus CommitWithFailureHandling()
        {
            var posted = _posted.ToList();
            _posted.Clear();
            bool rollBack = false;
            if (posted.Count > 0)
            {
                var accessor = new FailuresAccessor(posted);
                var answer = _failureOptions._preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
                rollBack = answer == FailureProcessingResult.ProceedWithRollBack ||
                    accessor.GetFailureMessages().Any(f => f.GetSeverity() >= FailureSeverity.Error);
            }
            return _scope.End(!rollBack);
        }
    }
}
