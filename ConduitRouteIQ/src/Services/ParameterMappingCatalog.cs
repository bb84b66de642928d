/*
 * Maps semantic roles such as panel, circuit and supply source to candidate parameter names, and
 * reads or writes element parameters through those lists. ParameterMappingCatalog supplies the
 * default definitions. ParameterMappingService indexes them by semantic and orders each name list
 * according to its mode. Reads fall through name matches, built-in parameters and name-contains
 * keys in turn. Writes search by name, then by contains key, and check the found parameter's
 * storage type before setting it.
 */
using System.Linq;
using ConduitRouteIQ.Shared;

namespace ConduitRouteIQ.Services
{
    public static class ParameterMappingCatalog
    {
        /// <summary>
        /// Each entry pairs a semantic with two candidate name lists. The service's mode decides
        /// which of the two lists is tried first.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ParameterMapDefinition> CreateDefault()
        {
            return new System.Collections.Generic.List<ParameterMapDefinition>
            {
                new ParameterMapDefinition(
                    ParameterSemantic.Panel,
                    new[] { "_valvilia_Panel_", "_valvilia_Panel" },
                    new[] { "Panel Name", "Panel" }),
                new ParameterMapDefinition(
                    ParameterSemantic.Circuit,
                    new[] { "_valvilia_Circuit_", "_valvilia_Circuit" },
                    new[] { "Circuit Number", "Circuit", "CircuitNumber", "Circuit #" }),
                new ParameterMapDefinition(
                    ParameterSemantic.SupplyFrom,
                    new[] { "_valvilia_Supply From" },
                    new[] { "Supply From", "SupplyFrom" }),
                new ParameterMapDefinition(
                    ParameterSemantic.ComponentFrom,
                    new[] { "_valvilia_Component_From" },
                    new[] { "Component From", "From" }),
                new ParameterMapDefinition(
                    ParameterSemantic.ComponentLength,
                    new[] { "_valvilia_Component Length" },
                    new[] { "Component Length", "Length" }),
            };
        }
    }

    public sealed class ParameterMappingService
    {
        public ParameterMapMode Mode { get; private set; }

        private readonly System.Collections.Generic.Dictionary<ParameterSemantic, ParameterMapDefinition> _definitions;

        public ParameterMappingService(ParameterMapMode mode)
            : this(mode, ParameterMappingCatalog.CreateDefault())
        {
        }

        public ParameterMappingService(ParameterMapMode mode, System.Collections.Generic.IEnumerable<ParameterMapDefinition> definitions)
        {
            Mode = mode;
            // Groups by semantic and keeps the first definition of each, so later duplicates are
            // ignored. Null definitions give an empty map, and every semantic then has no names.
            _definitions = (definitions ?? System.Linq.Enumerable.Empty<ParameterMapDefinition>())
                .GroupBy(x => x.Semantic)
                .ToDictionary(g => g.Key, g => g.First());
        }

        public System.Collections.Generic.IReadOnlyList<string> GetPreferredNames(ParameterSemantic semantic)
        {
            ParameterMapDefinition definition;
            if (!_definitions.TryGetValue(semantic, out definition))
                return new string[0];

            // NativeRevit mode tries native names before shared names, and every other mode does
            // the reverse. Distinct then drops names repeated case-insensitively, keeping the
            // earlier position.
            if (Mode == ParameterMapMode.NativeRevit)
            {
                return System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Concat(definition.NativeNames, definition.CompanySharedNames),
                        System.StringComparer.CurrentCultureIgnoreCase));
            }

            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Concat(definition.CompanySharedNames, definition.NativeNames),
                    System.StringComparer.CurrentCultureIgnoreCase));
        }

        public bool TryGetString(Autodesk.Revit.DB.Element e, ParameterSemantic semantic, out string value)
        {
            // The out value is filled in even when the method returns false.
            value = GetString(e, semantic);
            return !string.IsNullOrWhiteSpace(value);
        }

        public string GetString(Autodesk.Revit.DB.Element e, ParameterSemantic semantic)
        {
            if (e == null) return null;
            // Reads in three stages, and the first non-blank result wins: named parameters in
            // preferred order, then the built-in parameters for the semantic, then parameters
            // whose names contain the semantic's fallback keys.
            string value = Utilities.ParameterReadUtil.GetStringByNames(e, GetPreferredNames(semantic));
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();

            string builtIn = Utilities.ParameterReadUtil.GetStringByBuiltInParameters(
                e, Utilities.ParameterSemanticBuiltIns.GetBuiltInParameters(semantic));
            if (!string.IsNullOrWhiteSpace(builtIn)) return builtIn.Trim();

            // The result of this last stage is returned without trimming and may be null.
            return Utilities.ParameterReadUtil.GetStringByContains(
                e, Utilities.ParameterSemanticFallbacks.GetContainsKeys(semantic));
        }

        public Autodesk.Revit.DB.Parameter FindFirstMatchingParameter(Autodesk.Revit.DB.Element e, ParameterSemantic semantic)
        {
            if (e == null) return null;
            // Unlike GetString, this skips the built-in stage, so it can return null for an
            // element where GetString still finds a value.
            var p = Utilities.ParameterReadUtil.FindFirstReadableParameter(e, GetPreferredNames(semantic));
            if (p != null) return p;
            return Utilities.ParameterReadUtil.FindFirstReadableByContains(
                e, Utilities.ParameterSemanticFallbacks.GetContainsKeys(semantic));
        }

        public bool SetString(Autodesk.Revit.DB.Element e, ParameterSemantic semantic, string value)
        {
            if (e == null) return false;
            // Writes go to the first writable parameter found by preferred name, or otherwise by
            // contains key.
            var p = Utilities.ParameterReadUtil.FindFirstWritableParameter(e, GetPreferredNames(semantic))
                ?? Utilities.ParameterReadUtil.FindFirstWritableByContains(e, Utilities.ParameterSemanticFallbacks.GetContainsKeys(semantic));
            if (p == null) return false;
            // Only string storage accepts the value, and null is written as an empty string. If
            // the matching parameter is not a string, the method returns false without looking
            // further.
            if (p.StorageType == Autodesk.Revit.DB.StorageType.String)
            {
                p.Set(value ?? string.Empty);
                return true;
            }
            return false;
        }

        public bool SetLength(Autodesk.Revit.DB.Element e, ParameterSemantic semantic, double roundedFeet)
        {
            if (e == null) return false;
            var p = Utilities.ParameterReadUtil.FindFirstWritableParameter(e, GetPreferredNames(semantic))
                ?? Utilities.ParameterReadUtil.FindFirstWritableByContains(e, Utilities.ParameterSemanticFallbacks.GetContainsKeys(semantic));
            if (p == null) return false;
            // The roundedFeet value is stored according to the found parameter's storage type.
            switch (p.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.Double:
                    // Double storage receives the feet value as it is, which is Revit's internal
                    // length unit.
                    p.Set(roundedFeet);
                    return true;
                case Autodesk.Revit.DB.StorageType.Integer:
                    // Integer storage rounds half away from zero: 2.5 becomes 3 and -2.5 becomes
                    // -3.
                    p.Set((int)System.Math.Round(roundedFeet, 0, System.MidpointRounding.AwayFromZero));
                    return true;
                case Autodesk.Revit.DB.StorageType.String:
                    // String storage is formatted with the current culture, so 12.5 becomes "12.5
                    // ft" or "12,5 ft" depending on the culture.
                    p.Set(string.Format("{0} ft", roundedFeet));
                    return true;
                default:
                    // Other storage types, such as element ids, are not written.
                    return false;
            }
        }
    }
}
