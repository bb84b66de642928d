using System.Collections.Generic;
using ConduitRouteIQ.Shared;

namespace ConduitRouteIQ.Utilities
{
    /// <summary>
    /// Contains-key fallbacks for the named semantics that lack built-ins
    /// (<see cref="ParameterSemantic.SupplyFrom"/>, <see cref="ParameterSemantic.ComponentFrom"/>,
    /// <see cref="ParameterSemantic.ComponentLength"/>). Panel and circuit use
    /// <see cref="ParameterSemanticBuiltIns"/> first, then these containment keys.
    /// </summary>
    public static class ParameterSemanticFallbacks
    {
        /// <summary>
        /// Keys run from most specific to broadest. Broad keys such as "from", "supply" and
        /// "length" are contained in many unrelated parameter names.
        /// </summary>
        public static IReadOnlyList<string> GetContainsKeys(ParameterSemantic semantic)
        {
            switch (semantic)
            {
                case ParameterSemantic.Panel:
                    return new[] { "panel" };
                case ParameterSemantic.Circuit:
                    return new[] { "circuit" };
                case ParameterSemantic.SupplyFrom:
                    return new[] { "supply from", "supply" };
                case ParameterSemantic.ComponentFrom:
                    return new[] { "component from", "from" };
                case ParameterSemantic.ComponentLength:
                    return new[] { "component length", "length" };
                default:
                    // Unlisted semantics get an empty array, never null.
                    return new string[0];
            }
        }
    }
}
