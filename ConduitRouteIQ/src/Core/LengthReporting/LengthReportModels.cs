using System.Collections.Generic;

namespace ConduitRouteIQ.Core.LengthReporting
{
    /// <summary>User-selected options for one Circuit Length Report run.</summary>
    public sealed class LengthReportOptions
    {
        /// <summary>Which modeled sources to include.</summary>
        public LengthReportScope Scope;

        /// <summary>Limit the report to these panel names. Empty/null = no panel filter.</summary>
        public List<string> PanelNames;

        /// <summary>Comma/semicolon-separated circuit numbers or numeric ranges to report. Empty = all.</summary>
        public string CircuitFilterText;

        /// <summary>
        /// Explicit circuit selection (circuit numbers, or "panel / circuit" for one panel's circuit). Null or empty = no
        /// explicit selection (report every circuit, subject to the text filter).
        /// Entries are added to the filter by <see cref="LengthCalculator.BuildCircuitFilter"/>.
        /// </summary>
        public List<string> SelectedCircuitNumbers;

        /// <summary>When true, conduit inside linked Revit models is included as a separate source.</summary>
        public bool IncludeLinkedModels;

        public bool IncludePhysical = true;
        public bool IncludeCircuit = true;
        public bool IncludeEstimated = true;
        public bool IncludeHostCircuits = true;
        public bool IncludeLinkedCircuits = true;
        public bool IncludeFittings = true;
        public bool IncludeFabricationParts = true;
        public bool ExcludeDemolished = true;

        /// <summary>Estimated-length allowance percentage (default 15.0).</summary>
        public double AllowancePercent = 15.0;

        /// <summary>Estimated-length flat allowance in feet added to A-to-B length (default 10).</summary>
        public double AllowanceFlatFt = 10.0;

        /// <summary>Optional phase scoping; null when not set.</summary>
        public string PhaseName;

        public bool ExportCircuitSummary = true;
        public bool ExportMaterialTakeoff = true;
        public bool ExportQaReport = true;
        public bool ExportDeviceDetail = true;

        /// <summary>Output folder or explicit file path. Null/empty = default location.</summary>
        public string OutputPath;
    }

    /// <summary>
    /// One modeled conduit / fitting / fabrication element with its
    /// panel and circuit-number parameters.
    /// </summary>
    public sealed class ConduitSegmentInfo
    {
        public long ElementIdValue;
        public string PanelName;
        public string CircuitNumber;
        public string TypeName;
        public string SizeDisplay;

        public double LengthFt;
        public bool IsFitting;
        public bool IsFabrication;

        /// <summary>True when this segment lives in a linked Revit model.</summary>
        public bool FromLinkedModel;

        /// <summary>Display name of the linked model.</summary>
        public string LinkName;

        // ---- Modeled-route intelligence fields ----

        /// <summary>True when the element has real start/end points.</summary>
        public bool HasEndpoints;
        public double StartX;
        public double StartY;
        public double StartZ;
        public double EndX;
        public double EndY;
        public double EndZ;

        /// <summary>Set by the screening pass when the run is shorter than the tiny-segment threshold.</summary>
        public bool IsTinySegment;

        /// <summary>True when the element belongs to a non-primary design option and is excluded from totals.</summary>
        public bool InNonPrimaryDesignOption;
    }
}
