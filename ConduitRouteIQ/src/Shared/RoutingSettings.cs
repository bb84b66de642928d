/*
 * Holds the Route Conduit dialog's last-used choices as a data contract, so only members marked
 * DataMember are written and read back. Most property names match the read-back properties of
 * PanelToDeviceRoutingForm, and its ApplyDefaults, ApplySortAndCategoryDefaults and
 * ApplyZoneDefaults take these values as arguments.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ConduitRouteIQ.Core.CircuitRouting;

namespace ConduitRouteIQ.Shared
{
    /// <summary>The Route Conduit dialog's last-used values, kept in settings.json by SettingsStore.</summary>
    [DataContract]
    public sealed class RoutingSettings
    {
        [DataMember] public string ConduitTypeName { get; set; }
        [DataMember] public string TradeSizeText { get; set; }
        /// <summary>
        /// UseStraight90, RightOption and LeftOption together describe one route shape. A new
        /// instance starts on Straight-90. When more than one is set, the dialog's ApplyDefaults
        /// picks Left-L first, then Right-L.
        /// </summary>
        [DataMember] public bool UseStraight90 { get; set; } = true;
        [DataMember] public bool RightOption { get; set; }
        [DataMember] public bool LeftOption { get; set; }
        [DataMember] public bool RouteSideLeft { get; set; }
        [DataMember] public bool RouteSideRight { get; set; } = true;
        [DataMember] public double RouteSideShiftFeet { get; set; }
        /// <summary>
        /// A new instance starts at 4 ft offset and 10 ft rise. The dialog's ApplyDefaults clamps
        /// these to -100..100 and 0..100.
        /// </summary>
        [DataMember] public double OffsetFeet { get; set; } = 4.0;
        [DataMember] public double RiseFeet { get; set; } = 10.0;
        [DataMember] public bool AutoOffsetDuplicateRuns { get; set; }
        [DataMember] public double DuplicateOffsetFeet { get; set; } = 0.5;
        [DataMember] public bool UseParallelConduits { get; set; }
        [DataMember] public int ParallelCount { get; set; } = 2;
        [DataMember] public double ParallelSpacingFeet { get; set; } = 0.5;
        /// <summary>
        /// Index fields store list positions, not values, so reordering a dialog list changes what
        /// a saved index selects.
        /// </summary>
        [DataMember] public int ParallelSideModeIndex { get; set; }
        [DataMember] public bool ColorByCircuit { get; set; }
        [DataMember] public bool Use277Palette { get; set; }
        [DataMember] public bool FullBoat { get; set; }
        [DataMember] public bool UseNativeParams { get; set; }
        [DataMember] public bool UseCompanySharedParams { get; set; } = true;
        [DataMember] public bool UseLinkedModel { get; set; }
        [DataMember] public string SelectedLinkName { get; set; }
        [DataMember] public int SortModeIndex { get; set; }
        [DataMember] public int DeviceCategoryIndex { get; set; }
        [DataMember] public bool AutoDetectCircuitAndCategory { get; set; }
        /// <summary>
        /// This has no initializer, so a newly constructed instance holds null here, not an empty
        /// list.
        /// </summary>
        [DataMember] public List<ProjectRuleSet> CircuitCategoryRuleSets { get; set; }
        [DataMember] public int RouteMethodIndex { get; set; }
        [DataMember] public int ZoneSourceIndex { get; set; }
    }
}
