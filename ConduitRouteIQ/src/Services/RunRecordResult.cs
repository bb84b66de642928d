/*
 * Plain result holder made of public mutable fields; its lists start empty, so callers can add to
 * them without null checks.
 */
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core;
using ConduitRouteIQ.Core.RunTemplate;
using System.Collections.Generic;

namespace ConduitRouteIQ.Services
{
    public sealed class RunRecordResult
    {
        public bool Success;
        public bool ContainsUnsupported;
        public List<RunDiagnostic> Diagnostics = new();
        /// <summary>
        /// Template and SourceInput stay null until set, and both flags default to false.
        /// </summary>
        public ConduitRouteIQ.Core.RunTemplate.ConduitRunTemplate Template;
        public RunRecordingInput SourceInput;
        public List<ElementId> RunElementIds = new();
        public List<ElementId> OffendingElementIds = new();
    }
}
