/*
 * Holds a fixed table of Revit categories accepted as endpoints, each with a display label and a
 * supply-from flag. Lookups scan that table by category. For categories not in it they return
 * null, false, or a default label.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Immutable once constructed; the catalog creates all instances.
    /// </summary>
    public sealed class SupportedEndpointCategory
    {
        public BuiltInCategory Category { get; }
        public string DisplayName { get; }
        public bool UsesSupplyFrom { get; }

        public SupportedEndpointCategory(BuiltInCategory category, string displayName, bool usesSupplyFrom)
        {
            Category = category;
            DisplayName = displayName;
            UsesSupplyFrom = usesSupplyFrom;
        }
    }

    public static class SupportedEndpointCategoryCatalog
    {
        /// <summary>
        /// The six entries have distinct categories, so the first match in Find is the only one.
        /// Only Electrical Equipment and Plumbing Fixtures have the supply-from flag set.
        /// </summary>
        public static readonly IReadOnlyList<SupportedEndpointCategory> All = new[]
        {
            new SupportedEndpointCategory(BuiltInCategory.OST_ElectricalFixtures, "Electrical Fixtures", false),
            new SupportedEndpointCategory(BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures", false),
            new SupportedEndpointCategory(BuiltInCategory.OST_LightingDevices, "Lighting Devices", false),
            new SupportedEndpointCategory(BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment", false),
            new SupportedEndpointCategory(BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment", true),
            new SupportedEndpointCategory(BuiltInCategory.OST_PlumbingFixtures, "Plumbing Equipment", true),
        };

        /// <summary>
        /// Linear scan of the six entries; returns null for any category not listed.
        /// </summary>
        public static SupportedEndpointCategory Find(BuiltInCategory category)
        {
            foreach (SupportedEndpointCategory item in All)
            {
                if (item.Category == category)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// An unlisted category reports false, the same as a listed category whose flag is off.
        /// </summary>
        public static bool UsesSupplyFrom(BuiltInCategory category)
        {
            SupportedEndpointCategory info = Find(category);

            return info != null && info.UsesSupplyFrom;
        }

        public static string DisplayName(BuiltInCategory category)
        {
            SupportedEndpointCategory info = Find(category);

            // Unlisted categories get the "Electrical Fixtures" label, the same as the first
            // entry, rather than null.
            return info == null ? "Electrical Fixtures" : info.DisplayName;
        }
    }
}
