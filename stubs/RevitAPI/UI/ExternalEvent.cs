// Stand-in for Autodesk Revit's API (RevitAPIUI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest
    {
        Accepted = 0,
        Pending = 1,
        Denied = 2,
    }

    /// <summary>Work a modeless window asks Revit to do when Revit is ready.</summary>
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// A request to run a handler in Revit's API context. Raised events wait in a static queue that
    /// the host drains when idle (stand-in only: <see cref="RaisePending"/>); tests drain it themselves.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Queue = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        public ExternalEventRequest Raise()
        {
            lock (Queue)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (Queue.Contains(this)) return ExternalEventRequest.Pending;
                Queue.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Queue) { _disposed = true; Queue.Remove(this); }
        }

        /// <summary>Stand-in only: how many raised events wait.</summary>
        public static int PendingCount { get { lock (Queue) return Queue.Count; } }

        /// <summary>
        /// Stand-in only: runs each waiting handler once, in the order raised (events raised meanwhile wait
        /// for the next call). Transactions a handler leaves open are rolled back. A handler's exception
        /// goes to the caller after the rest have run. Returns how many ran.
        /// </summary>
        public static int RaisePending(UIApplication app)
        {
            List<ExternalEvent> batch;
            lock (Queue) { batch = new List<ExternalEvent>(Queue); Queue.Clear(); }
            Exception first = null;
            foreach (var ev in batch)
            {
                try { ev._handler.Execute(app); }
                catch (Exception ex) { if (first == null) first = ex; }
                finally { app?.ActiveUIDocument?.Document?.RollBackOpenScopes(); }
            }
            if (first != null) throw new InvalidOperationException("An external event handler failed: " + first.Message, first);
            return batch.Count;
        }
    }
}
