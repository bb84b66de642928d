// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's TransactionStatus also has Pending, Error and Proceed, which this stub leaves out,
    /// so no call here can report that a commit was left pending in failure handling or ended in
    /// error; only the four states below ever occur.
    /// </summary>
    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
    }

    /// <summary>
    /// Stand-in only: what transactions, sub-transactions and groups share. Start takes a snapshot of
    /// the whole document, RollBack writes it back, Commit forgets it. Only the innermost open scope may end.
    /// </summary>
    internal sealed class TransactionScope
    {
        private ModelSnapshot _snapshot;
        internal readonly Document Doc;
        internal readonly object Owner;
        internal TransactionStatus Status = TransactionStatus.Uninitialized;

        internal TransactionScope(Document document, object owner)
        {
            Doc = document ?? throw new ArgumentNullException(nameof(document));
            Owner = owner;
        }

        internal TransactionStatus Begin()
        {
            if (Status == TransactionStatus.Started) throw new InvalidOperationException(Owner.GetType().Name + " has already been started.");
            _snapshot = ModelSnapshot.Take(Doc);
            Doc.OpenScopes.Add(this);
            return Status = TransactionStatus.Started;
        }

        internal TransactionStatus End(bool keep)
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException(Owner.GetType().Name + " has not been started.");
            if (!ReferenceEquals(Doc.OpenScopes.LastOrDefault(), this))
                throw new InvalidOperationException(Owner.GetType().Name + " cannot end while an inner transaction, sub-transaction or group is still open.");
            Doc.OpenScopes.RemoveAt(Doc.OpenScopes.Count - 1);
            if (!keep) _snapshot.Restore();
            _snapshot = null;
            Status = keep ? TransactionStatus.Committed : TransactionStatus.RolledBack;
            if (Owner is Transaction || (!keep && Owner is TransactionGroup)) Doc.RaiseChanged();
            return Status;
        }

        /// <summary>A scope left open is rolled back when disposed (inner scopes first), as in Revit.</summary>
        internal void Dispose()
        {
            if (Status != TransactionStatus.Started) return;
            while (Doc.OpenScopes.Count > 0 && !ReferenceEquals(Doc.OpenScopes.Last(), this)) Doc.OpenScopes.Last().End(false);
            End(false);
        }
    }

    public partial class Transaction : IDisposable
    {
        private readonly TransactionScope _scope;
        private string _name;

        public Transaction(Document document) { _scope = new TransactionScope(document, this); }
        public Transaction(Document document, string name) : this(document) { _name = name; }

        public TransactionStatus GetStatus() => _scope.Status;

        public TransactionStatus Start()
        {
            var doc = _scope.Doc;
            if (string.IsNullOrEmpty(_name)) throw new InvalidOperationException("A transaction needs a name.");
            if (doc.IsReadOnly) throw new InvalidOperationException("The document '" + doc.Title + "' is read-only.");
            if (doc.InReadOnlyCommand) throw new InvalidOperationException("Transactions cannot be started in a read-only external command.");
            if (doc.IsModifiable) throw new InvalidOperationException("Another transaction is already open in the document.");
            return _scope.Begin();
        }

        public TransactionStatus Start(string name) { _name = name; return Start(); }
        public TransactionStatus Commit() => CommitWithFailureHandling();
        public TransactionStatus RollBack() => _scope.End(false);
        public void Dispose() => _scope.Dispose();
    }

    /// <summary>A part of an open transaction that can be undone on its own.</summary>
    public partial class SubTransaction : IDisposable
    {
        private readonly TransactionScope _scope;

        public SubTransaction(Document document) { _scope = new TransactionScope(document, this); }

        public TransactionStatus Start()
        {
            if (!_scope.Doc.IsModifiable) throw new InvalidOperationException("A sub-transaction can only start inside an open transaction.");
            return _scope.Begin();
        }

        public TransactionStatus Commit() => _scope.End(true);
        public TransactionStatus RollBack() => _scope.End(false);
        public void Dispose() => _scope.Dispose();
    }

    /// <summary>Transactions kept or undone together.</summary>
    public partial class TransactionGroup : IDisposable
    {
        private readonly TransactionScope _scope;
        private string _name;

        public TransactionGroup(Document document) { _scope = new TransactionScope(document, this); }
        public TransactionGroup(Document document, string name) : this(document) { _name = name; }

        public TransactionStatus GetStatus() => _scope.Status;

        public TransactionStatus Start()
        {
            if (_scope.Doc.IsModifiable) throw new InvalidOperationException("A transaction group cannot start while a transaction is open.");
            return _scope.Begin();
        }

        public TransactionStatus Start(string name) { _name = name; return Start(); }
        /// <summary>Keeps the group's transactions, merged into one.</summary>
        public TransactionStatus Assimilate() => _scope.End(true);
        public TransactionStatus RollBack() => _scope.End(false);
        public void Dispose() => _scope.Dispose();
    }
}
