/*
 * Keeps the command's last dialog choices and some routing state in static fields, so they last
 * for as long as the add-in assembly stays loaded rather than for one run. Other parts of the
 * partial class read and write these fields.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.CircuitRouting;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class PanelToDeviceConduitCommand : IExternalCommand
    {
        /// <summary>
        /// Until assigned, every static field holds its type's default: null for strings and lists,
        /// false for flags, and zero for numbers and indexes.
        /// </summary>
        private static string _lastConduitTypeName;
        private static string _lastTradeSizeText;
        private static bool _lastUseStraight90;
        private static bool _lastRightOption;
        private static bool _lastLeftOption;
        private static bool _lastRouteSideLeft;
        private static bool _lastRouteSideRight;
        private static double _lastRouteSideShiftFeet;
        private static double _lastOffsetFeet;
        private static double _lastRiseFeet;
        private static bool _lastAutoOffsetDuplicateRuns;
        private static double _lastDuplicateOffsetFeet;
        private static bool _lastUseParallelConduits;
        private static int _lastParallelCount;
        private static double _lastParallelSpacingFeet;
        private static int _lastParallelSideModeIndex;
        private static bool _lastColorByCircuit;
        private static bool _lastUse277Palette;
        private static bool _lastFullBoat;
        private static bool _lastUseNativeParams;
        private static bool _lastUseCompanySharedParams;
        private static bool _lastUseLinkedModel;
        private static string _lastSelectedLinkName;
        private static int _lastRouteMethodIndex;
        private static int _lastZoneSourceIndex;
        private static List<RoutingZone> _zoneRouteOrderedZones;
        /// <summary>
        /// readonly fixes only the list instance, not its contents; records added here stay across
        /// command runs until some code removes them.
        /// </summary>
        private static readonly List<RouteRecord> _pendingZoneRouteRecords = new List<RouteRecord>();
        private const string NoMatchingDevicesHint = "No matching devices found for the selected panel using the current Device Category and Parameter Mode. Try changing Device Category or Parameter Mode.";
        private static string _lastSelectedPanelName;
        private static double _activeTradeSizeFeet;
        private static int _lastSortModeIndex;
        private static int _lastDeviceCategoryIndex;
        private static bool _lastAutoDetectCircuit;
        private static List<ProjectRuleSet> _lastCircuitRuleSets;
        private static bool _settingsLoaded;
        /// <summary>
        /// Built once when the type is initialized, in catalog order, so position i holds the
        /// category of the i-th catalog entry. Reordering the catalog changes which category a
        /// stored index selects.
        /// </summary>
        private static readonly BuiltInCategory[] SupportedDeviceCategoriesByIndex = SupportedEndpointCategoryCatalog.All.Select(c => c.Category).ToArray();
    }
}
