using System.Collections.Generic;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunLookup;

namespace ConduitRouteIQ.Commands
{
    /// <summary>What the Run Inspector window asks its external event to do.</summary>
    public class RunLookupRequest
    {
        public RunLookupActionKind Kind { get; set; }
        /// <summary>Collect: the seed elements and the scope.</summary>
        public List<ElementId> SeedIds { get; set; }
        public LookupScope Scope { get; set; }
        /// <summary>ShowInModel: the elements to select and show.</summary>
        public List<ElementId> ShowIds { get; set; }
    }
}
