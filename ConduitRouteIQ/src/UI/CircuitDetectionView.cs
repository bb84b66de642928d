using System.Collections.Generic;
using ConduitRouteIQ.Core.CircuitRouting;

namespace ConduitRouteIQ.UI
{
    /// <summary>What the Route Conduit dialog shows of the circuit detected from the Revit selection.</summary>
    public sealed class CircuitDetectionView
    {
        public bool AutoDetectEnabled { get; set; }
        public CircuitDetectionStatus Status { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The list is get-only, so callers fill and clear it in place rather than replacing it.
        /// </summary>
        public List<CircuitCandidateRow> Candidates { get; } = new List<CircuitCandidateRow>();
        /// <summary>
        /// -1 means no candidate is selected. Otherwise it is an index into Candidates.
        /// </summary>
        public int SelectedIndex { get; set; } = -1;
        public string PanelName { get; set; }
        public string CircuitNumber { get; set; }
        public string SystemTypeDisplay { get; set; }
        public string LoadClassification { get; set; }
    }

    /// <summary>One candidate circuit row of the detection list.</summary>
    public sealed class CircuitCandidateRow
    {
        public long Identity { get; set; }
        public string Panel { get; set; }
        public string CircuitNumber { get; set; }
        public string Name { get; set; }
        public string SystemType { get; set; }
        public string LoadClassification { get; set; }
        public string Voltage { get; set; }
        public string Poles { get; set; }
        /// <summary>
        /// Nullable, so a row can carry no proposed category at all.
        /// </summary>
        public int? ProposedCategoryIndex { get; set; }
        public string ProposedCategoryDisplay { get; set; }
    }

    /// <summary>What the dialog shows of the device category detected on the chosen panels.</summary>
    public sealed class DeviceCategoryView
    {
        public bool AutoDetectEnabled { get; set; }
        public DeviceCategoryOutcome Outcome { get; set; }
        /// <summary>
        /// -1 means no device category is chosen.
        /// </summary>
        public int DeviceCategoryIndex { get; set; } = -1;
        public string DetectedDisplay { get; set; }
        public List<string> FoundDisplays { get; set; } = new List<string>();
    }
}
