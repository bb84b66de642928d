using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ConduitRouteIQ.Core.CircuitRouting
{
    // -----------------------------------------------------------------------------------------
    //  CircuitRouteIQ application - rule persistence.
    //
    //  Rules map an electrical circuit's revit system type / classification raw strings to a
    //  RoutingCategory token. Project-first: a ProjectRuleSet keyed by an empty ProjectKey
    //  holds "global" rules (apply to every project); non-empty keys are per-project rules.
    //
    //  Token stability is load-bearing: token values ARE the serialized form on disk, so
    //  editing an existing token breaks every stored rule.
    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// One rule: raw Revit Electrical strings (as read off an ElectricalSystem) -> RoutingCategory token.
    /// Either of the two raw-match fields may be empty/null. A null/empty field on a STORED rule
    /// is a wildcard.
    /// </summary>
    [DataContract]
    public sealed class CircuitCategoryRule
    {
        [DataMember(EmitDefaultValue = false)] public string SystemTypeRaw { get; set; }          // e.g. "Power", "Lighting"
        [DataMember(EmitDefaultValue = false)] public string LoadClassificationRaw { get; set; } // e.g. "Receptacle", "Motors"
        [DataMember] public string RoutingCategoryToken { get; set; }
        [DataMember] public bool UserRemembered { get; set; } // true = confirmed via the "mapping unknown" prompt

        public CircuitCategoryRule() { }

        public CircuitCategoryRule(string systemTypeRaw, string loadClassificationRaw,
                                   string routingCategoryToken, bool userRemembered)
        {
            SystemTypeRaw = systemTypeRaw;
            LoadClassificationRaw = loadClassificationRaw;
            RoutingCategoryToken = routingCategoryToken;
            UserRemembered = userRemembered;
        }
    }

    /// <summary>
    /// A set of rules for one project (non-empty ProjectKey) or globally (empty ProjectKey).
    /// </summary>
    [DataContract]
    public sealed class ProjectRuleSet
    {
        [DataMember(EmitDefaultValue = false)] public string ProjectKey { get; set; }
        [DataMember] public List<CircuitCategoryRule> Rules { get; set; }

        public ProjectRuleSet() { Rules = new List<CircuitCategoryRule>(); }

        public ProjectRuleSet(string projectKey) { ProjectKey = projectKey; Rules = new List<CircuitCategoryRule>(); }

        /// <summary>True for the shared/global ruleset (empty project key), which applies to every project.</summary>
        public bool IsGlobal { get { return string.IsNullOrEmpty(ProjectKey); } }
    }

    /// <summary>
    /// Default rule set. Tokens here are the single source of truth for
    /// "system type / classification raw string -> RoutingCategory".
    /// </summary>
    public static class CircuitCategoryDefaults
    {
        public static List<CircuitCategoryRule> CreateDefault()
        {
            // Most-specific rules come FIRST: classification rows, then the SystemType-only
            // backstops.
            return new List<CircuitCategoryRule>
            {
                // Lighting
                new CircuitCategoryRule("", "LIGHTING", "OST_LightingDevices", false),

                // Receptacles
                new CircuitCategoryRule("", "RECEPTACLES", "OST_ElectricalFixtures", false),
                new CircuitCategoryRule("", "RECEPTACLE", "OST_ElectricalFixtures", false),

                // Normal power, emergency, and life safety
                new CircuitCategoryRule("", "NORMAL POWER", "OST_ElectricalFixtures", false),
                new CircuitCategoryRule("", "EMERGENCY", "OST_ElectricalFixtures", false),
                new CircuitCategoryRule("", "LIFE SAFETY", "OST_ElectricalFixtures", false),
                new CircuitCategoryRule("", "UPS", "OST_ElectricalFixtures", false),

                // Mechanical motors and control circuits
                new CircuitCategoryRule("", "MECHANICAL", "OST_MechanicalEquipment", false),

                // Last-chance SystemType-only catch-alls.
                new CircuitCategoryRule("POWER", "", "OST_ElectricalFixtures", false),
                new CircuitCategoryRule("LIGHTING", "", "OST_LightingDevices", false),
            };
        }
    }

    /// <summary>
    /// Outcome of pushing one electrical system through the resolver + mapping prompt flow.
    /// </summary>
    public sealed class MappingResult
    {
        public MappingOutcome Outcome { get; set; }
        public string RoutingCategoryToken { get; set; }       // null on Skipped/Cancelled
        public int? DeviceCategoryIndex { get; set; }          // populated by the "Other..." advanced override; may be null

        public bool IsMapped
        {
            get { return Outcome == MappingOutcome.Mapped || Outcome == MappingOutcome.RememberedMapping; }
        }

        public static MappingResult NeedsManual(MappingOutcome outcome)
        {
            return new MappingResult { Outcome = outcome, RoutingCategoryToken = null, DeviceCategoryIndex = null };
        }
    }
}
