using System.Collections.Generic;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// One discovered run + the diagnostics that come with it.
    /// </summary>
    public sealed class DiscoveredRun
    {
        public bool Supported;
        public ConduitRunTemplate Template;
        public string SourceLabel;   // e.g. "Conduit 12345"
        /// <summary>
        /// Starts as an empty list rather than null, so diagnostics can be appended without first
        /// checking.
        /// </summary>
        public List<RunDiagnostic> Diagnostics = new List<RunDiagnostic>();

        /// <summary>Ids of the source ELEMENTS that composed this run (conduits
        /// and fittings).</summary>
        public List<long> SourceElementIds = new List<long>();
    }
}
