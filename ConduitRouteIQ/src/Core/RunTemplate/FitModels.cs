using System.Collections.Generic;
using System.Linq;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>One end of a fit: the picked world point, and whether it sits on a connector.</summary>
    public sealed class FitEndpoint
    {
        public FitEndpoint(Vec3 point) { Point = point; }

        public Vec3 Point { get; }
        public bool IsConnector { get; set; }
        public double DiameterFeet { get; set; }
    }

    /// <summary>What <see cref="FitSolver"/> is asked to do: place the recorded run from
    /// <see cref="Start"/> and stretch it so that it ends at <see cref="End"/>.</summary>
    public sealed class FitRequest
    {
        /// <summary>
        /// Both ends default to the origin, so a request left at its defaults asks for a run that
        /// starts and ends at the same point.
        /// </summary>
        public FitEndpoint Start { get; set; } = new FitEndpoint(Vec3.Zero);
        public FitEndpoint End { get; set; } = new FitEndpoint(Vec3.Zero);
        public double RotationDeg { get; set; }
        public bool Mirror { get; set; }
        public bool Reverse { get; set; }
        /// <summary>
        /// This is used only when StretchSegmentIndices is empty. A non-empty list turns
        /// recommendation off.
        /// </summary>
        public bool AutoRecommendStretch { get; set; } = true;
        /// <summary>
        /// Both lists hold template segment Index values, not positions. A segment in both lists is
        /// treated as locked.
        /// </summary>
        public List<int> StretchSegmentIndices { get; } = new List<int>();
        public List<int> LockedSegmentIndices { get; } = new List<int>();
        public string OverrideConduitTypeName { get; set; }
        /// <summary>
        /// This is applied only when greater than zero. OverrideConduitTypeName is applied only
        /// when not blank.
        /// </summary>
        public double OverrideDiameterFeet { get; set; }
    }

    /// <summary>Recorded versus proposed length of one segment.</summary>
    public sealed class FitSegmentReport
    {
        public int Index { get; set; }
        public double OriginalLengthFeet { get; set; }
        public double ProposedLengthFeet { get; set; }
        public bool Stretched { get; set; }
        public double DeltaFeet => ProposedLengthFeet - OriginalLengthFeet;
    }

    /// <summary>The outcome of a fit: the rebuilt plan(s), per-segment reports and diagnostics.</summary>
    public sealed class FitResult
    {
        public bool Ok { get; set; }
        public RunFeasibility Feasibility { get; set; }
        public List<RunRebuildPlan> Plans { get; } = new List<RunRebuildPlan>();
        public List<RunDiagnostic> Diagnostics { get; } = new List<RunDiagnostic>();
        public List<FitSegmentReport> SegmentReports { get; set; } = new List<FitSegmentReport>();
        public List<int> UsedStretchIndices { get; set; } = new List<int>();
        /// <summary>
        /// This is the whole gap when no segment may stretch, and otherwise the least-squares
        /// residual.
        /// </summary>
        public Vec3 UnresolvedDisplacement { get; set; }
        public bool HasUnresolved { get; set; }
        public double OriginalTotalLengthFeet { get; set; }
        public double ProposedTotalLengthFeet { get; set; }

        public int ErrorCount => Diagnostics.Count(d => d.Severity == RunDiagnosticSeverity.Error);
        public int WarningCount => Diagnostics.Count(d => d.Severity == RunDiagnosticSeverity.Warning);
    }
}
