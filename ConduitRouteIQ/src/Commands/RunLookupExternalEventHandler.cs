using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.RunLookup;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// Runs the Run Inspector window's requests in Revit's API context: Collect (re-reads the model for
    /// the seeds and scope) and Show in Model (selects and shows elements). Works only on the document the
    /// window is bound to, while it is the active one; otherwise tells the window it is gone.
    /// </summary>
    public class RunLookupExternalEventHandler : IExternalEventHandler
    {
        private readonly object _lock = new object();
        private readonly List<RunLookupRequest> _pending = new List<RunLookupRequest>();

        public Document Doc { get; set; }
        public RunLookupConfig Config { get; set; }
        public Action<RunLookupData> OnCollected { get; set; }
        public Action OnDocumentUnavailable { get; set; }

        /// <summary>Queues the request and raises the event.</summary>
        public void Post(RunLookupRequest request, ExternalEvent ev)
        {
            if (request == null || ev == null) return;
            lock (_lock) { _pending.Add(request); }
            ev.Raise();
        }

        public void Execute(UIApplication app)
        {
            List<RunLookupRequest> requests;
            lock (_lock)
            {
                requests = new List<RunLookupRequest>(_pending);
                _pending.Clear();
            }
            if (requests.Count == 0) return;

            UIDocument uidoc = app?.ActiveUIDocument;
            if (Doc == null || !Doc.IsValidObject || uidoc == null || !Doc.Equals(uidoc.Document))
            {
                OnDocumentUnavailable?.Invoke();
                return;
            }

            foreach (RunLookupRequest r in requests)
            {
                switch (r.Kind)
                {
                    case RunLookupActionKind.Collect:
                        RunLookupData data = RunLookupCollector.Collect(Doc, r.SeedIds, r.Scope, Config);
                        OnCollected?.Invoke(data);
                        break;
                    case RunLookupActionKind.ShowInModel:
                        List<ElementId> ids = (r.ShowIds ?? new List<ElementId>()).Where(id => Doc.GetElement(id) != null).ToList();
                        if (ids.Count == 0) break;
                        uidoc.Selection.SetElementIds(ids);
                        uidoc.ShowElements(ids);
                        break;
                }
            }
        }

        public string GetName() => "ConduitRouteIQ Run Inspector";
    }
}
