/*
 * Holds the result of a run rebuild as public mutable fields: a success flag, counts, a total
 * length, diagnostic lists and the ids of created elements.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Outcome of a run rebuild.
    /// </summary>
    public sealed class RunRebuildOutcome
    {
        /// <summary>
        /// Defaults to false, so an outcome stays unsuccessful until something sets it.
        /// </summary>
        public bool Success;
        public string RunInstanceId;
        public int ConduitsCreated;
        public int ElbowsCreated;
        public int CouplingsCreated;
        public double TotalLengthFeet;
        public int OpenEndpoints;
        public int ConnectedEndpoints;

        public int SkippedParameters;

        /// <summary>
        /// Both diagnostic lists start empty rather than null, so callers can add to or iterate
        /// them without a null check.
        /// </summary>
        public List<RunDiagnostic> Warnings = new List<RunDiagnostic>();
        public List<RunDiagnostic> Failures = new List<RunDiagnostic>();

        /// <summary>All element ids created during this run.</summary>
        public List<ElementId> CreatedElementIds = new List<ElementId>();
    }
}
