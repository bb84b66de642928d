using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.LengthReporting
{
    /// <summary>One device's contribution to its circuit total (taken-off device detail).</summary>
    public sealed class DeviceDetailRecord
    {
        public string PanelName;
        public string CircuitNumber;
        public string DeviceName;
        public long ElementIdValue;
        public double DistanceFt;
        public string CalculationMethod;   // DrivingDistance | Straight-Line Fallback | Panel Proxy
    }

    /// <summary>Neutral circuit snapshot (built by the reporting bridge; input to the calculator).</summary>
    public sealed class CircuitInfo
    {
        public string PanelName;
        public string CircuitNumber;
        public string Description;
        public int DeviceCount;
        public double ElectricalLengthFt;
        public bool HasPanel;
        public bool HasPanelLocation;
        /// <summary>
        /// Coordinates are doubles that default to 0, so HasPanelLocation, not a zero value, tells
        /// whether they were set.
        /// </summary>
        public double PanelX, PanelY, PanelZ;
        public bool HasDeviceLocation;
        /// <summary>
        /// Same rule applies here: read DeviceX..Z only through HasDeviceLocation.
        /// </summary>
        public double DeviceX, DeviceY, DeviceZ;
        public int DevicesMissingLocation;
        public long PanelElementIdValue;
        public long SystemElementIdValue;
        public string SourceLinkName;     // linked model the circuit resolved from, null for host
        // How the circuit was discovered.
        public string DiscoverySource;    // PanelLink | DeviceDriven
        public bool IsLikelyFeeder;
        public double StraightLineFt;     // panel->device over a straight line (no driving path)
        /// <summary>
        /// The reference is readonly, so fill this list in place; it can never be swapped out or be
        /// null.
        /// </summary>
        public readonly List<DeviceDetailRecord> Devices = new List<DeviceDetailRecord>();
    }

    /// <summary>One circuit's finalized length plus its QA flags.</summary>
    public sealed class CircuitLengthRecord
    {
        public string PanelName;
        public string CircuitNumber;
        public string Description;
        public int DeviceCount;
        public double PhysicalLengthFt;
        public double ElectricalLengthFt;
        public double EstimatedLengthFt;
        public double FinalLengthFt;
        public LengthSource Source;
        public LengthConfidence Confidence;
        public bool HasModeledConduit;
        public bool SharedConduitSplit;
        public string Notes;
        public long PanelElementIdValue;
        public long SystemElementIdValue;
        public string SourceLinkName;
        // 100 = clean, 0 = critical.
        public int HealthScore = 100;
        // Route efficiency as a percentage.
        public double RouteEfficiencyPercent;
        // Optional estimate outputs (null = not configured).
        public EstimateExtensions Estimate = new EstimateExtensions();
    }

    /// <summary>Optional takeoff-estimate outputs. All nullable/empty by default.</summary>
    public sealed class EstimateExtensions
    {
        public double? LaborHours;
        public double? LaborCost;
        public double? MaterialCost;
        public string CrewCode;
    }

    /// <summary>Project health hero + dashboard block.</summary>
    public sealed class ProjectHealthSummary
    {
        public int CircuitsTotal;
        public int CircuitsModeled;
        public int CircuitsEstimatedOnly;
        public int CircuitsMissing;
        public double ModeledPercent;
        public double EstimatedPercent;
        public double MissingPercent;
        public double TotalConduitFt;
        public string LongestCircuitKey;
        public double LongestCircuitFt;
        public string MostLoadedPanel;       // panel with the most devices
        public int MostLoadedPanelDevices;
        public int QaIssueCount;             // distinct QA findings in the queue
        /// <summary>
        /// Same default as the per-circuit score: an unscored summary reads as 100.
        /// </summary>
        public int ModelHealthScore = 100;   // 0 = critical
    }

    public sealed class TopListEntry
    {
        public TopListEntry() { }
        public TopListEntry(string label, double value) { Label = label; Value = value; }
        public string Label;
        public double Value;
    }

    /// <summary>Frozen report context: model identity at generation time, so an
    /// exported snapshot stays traceable after the model changes.</summary>
    public sealed class ReportMetadata
    {
        public string ModelTitle;
        public string ToolVersion;
        /// <summary>
        /// A DateTime left unset is DateTime.MinValue, not the current time.
        /// </summary>
        public DateTime GeneratedUtc;
        public string ScopeDescription;     // e.g. "Whole model - host" / "Panel selection"
        public string OptionsSnapshot;      // key calculation options in effect
    }

    public sealed class MaterialTakeoffRow
    {
        public string Material;
        public string Size;
        public int Quantity;
        public double TotalLengthFt;
    }

    public sealed class QaFinding
    {
        public QaFinding() { }
        public QaFinding(string category, string panelName, string circuitNumber, long elementIdValue, string message)
        {
            Category = category; PanelName = panelName; CircuitNumber = circuitNumber;
            ElementIdValue = elementIdValue; Message = message;
        }
        public string Category;
        public string PanelName;
        public string CircuitNumber;
        public long ElementIdValue;    // 0 when not element-specific
        public string Message;
    }

    /// <summary>Read-only instrumentation shared by the calculation pipeline and the
    /// LengthIQ tab so the UI can explain "0 scanned" instead of guessing.</summary>
    public sealed class LengthIQDiagnostics
    {
        public string DocumentTitle;
        public int ElectricalEquipmentCount;
        public int PanelCandidates;
        public int AcceptedPanels;
        public int SystemsFound;
        public int CircuitsWithPanel;
        public int CircuitsWithoutPanel;
        public int RelationshipPanels;
        public int RelationshipPanelsWithDevices;
        public int PanelsReportedToUI;
        public int UiPanelListItems;
        // Always-on quick proof line shown in the console header and the Help panel.
        public string ProofLine;
        public int UiCircuitRowsAvailable;          // circuit rows the UI has for the current Panel/Device selection
        public int UiDeviceRowsAvailable;           // device rows in the Circuits tab under that selection
        public int ExportCircuitRows;               // circuit rows the Excel Take-Off export will write
        public int ExportDeviceRows;                // device rows that export will write
        public bool ExportUsedSameResult;
        public string JoinSummary;
        public int LinkedCircuitsCollected;
        public int LinkedCircuitsWithHostConduit;
        public int DevicesFound;
        public int ConduitElementsFound;
        /// <summary>
        /// Filled only through RejectPanel, which keeps the first 20 entries.
        /// </summary>
        public readonly List<string> RejectedPanels = new List<string>();
        /// <summary>
        /// Keys are ordinal, so tags that differ only in case are counted separately.
        /// </summary>
        public readonly Dictionary<string, int> CircuitSourceCounts =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<KeyValuePair<string, long>> StageTimings =
            new List<KeyValuePair<string, long>>();
        public readonly Dictionary<string, int> DevicesRejected =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Appends without merging. A stage recorded twice appears twice, in call order.
        /// </summary>
        public void RecordStage(string stage, long ms)
        {
            StageTimings.Add(new KeyValuePair<string, long>(stage, ms));
        }

        /// <summary>
        /// A null source is counted under "(untagged)". TryGetValue leaves current at 0 on a miss,
        /// so the first sighting stores 1.
        /// </summary>
        public void CountCircuitSource(string source)
        {
            string key = source ?? "(untagged)";
            int current;
            CircuitSourceCounts.TryGetValue(key, out current);
            CircuitSourceCounts[key] = current + 1;
        }

        // 1) Linked-model systems and systems grouped by Revit category.
        public readonly List<string> LinkedModelSystems = new List<string>();
        public int SystemsByCategory;

        // 2) Selected-panel system attachment status.
        public int PanelsWithAssignedSystems;

        // 3) Lighting split out so nothing is hidden.
        public int ElectricalFixtureCount;
        public int LightingFixtureCount;
        public int LightingDeviceCount;
        public const int MaxEquipmentTypeSamples = 5;
        public readonly List<string> EquipmentTypeSamples = new List<string>();

        /// <summary>
        /// Keeps at most MaxEquipmentTypeSamples distinct, non-blank names in first-seen order.
        /// Repeats do not use up a slot, and once the list is full every later name is dropped,
        /// even a new one.
        /// </summary>
        public void SampleEquipmentType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return;
            if (EquipmentTypeSamples.Count >= MaxEquipmentTypeSamples) return;
            if (!EquipmentTypeSamples.Contains(typeName)) EquipmentTypeSamples.Add(typeName);
        }

        /// <summary>
        /// reason must not be null, because the dictionary rejects null keys. Counting otherwise
        /// works like CountCircuitSource, without its null fallback.
        /// </summary>
        public void RejectDevice(string reason)
        {
            int current;
            DevicesRejected.TryGetValue(reason, out current);
            DevicesRejected[reason] = current + 1;
        }

        // 4) Accepted panel instances' diagnostic lines.
        public const int MaxAcceptedPanelLines = 200;
        public readonly List<string> AcceptedPanelLines = new List<string>();

        /// <summary>
        /// Keeps the first 200 lines, then appends a single truncation marker, so the list tops out
        /// at 201 entries. Later lines are dropped silently.
        /// </summary>
        public void InspectAcceptedPanel(string line)
        {
            if (AcceptedPanelLines.Count < MaxAcceptedPanelLines)
            {
                AcceptedPanelLines.Add(line);
            }
            else if (AcceptedPanelLines.Count == MaxAcceptedPanelLines)
            {
                AcceptedPanelLines.Add("... (truncated at " + MaxAcceptedPanelLines + ")");
            }
            // only the detail list is bounded.
        }

        public const int MaxRejectedPanelEntries = 20;
        /// <summary>
        /// Keeps the first 20 entries as "id — reason" with no truncation marker, so a count of 20
        /// may hide further rejections.
        /// </summary>
        public void RejectPanel(long elementIdValue, string reason)
        {
            if (RejectedPanels.Count < MaxRejectedPanelEntries)
            {
                RejectedPanels.Add(elementIdValue + " — " + reason);
            }
        }

        public int CircuitsReported;
        public int ExportRowsPlanned;
        public int QaIssuesTotal;
    }

    public sealed class LengthReportResult
    {
        /// <summary>
        /// All result lists are readonly references created empty, so consumers never see null
        /// collections.
        /// </summary>
        public readonly List<CircuitLengthRecord> Records = new List<CircuitLengthRecord>();
        public readonly List<MaterialTakeoffRow> Takeoff = new List<MaterialTakeoffRow>();
        public readonly List<QaFinding> QaFindings = new List<QaFinding>();
        public readonly List<DeviceDetailRecord> DeviceDetails = new List<DeviceDetailRecord>();
        public int CircuitsReported;
        public int ConduitElementsCounted;
        public int EstimatedOnlyCircuits;
        // Collection/join diagnostics.
        public int JoinMatchedCircuits;
        public int JoinUnmatchedCircuits;
        public int JoinNormalizedMatches;
        // Fleet health + dashboard top lists.
        public ProjectHealthSummary ProjectHealth = new ProjectHealthSummary();
        public readonly List<TopListEntry> TopLongestCircuits = new List<TopListEntry>();
        public readonly List<TopListEntry> TopLongestRuns = new List<TopListEntry>();
        public readonly List<TopListEntry> TopLargestPanels = new List<TopListEntry>();
        public ReportMetadata Metadata = new ReportMetadata();
    }
}
