using System.Collections.Generic;
using ConduitRouteIQ.Shared;

namespace ConduitRouteIQ.Services
{
    /// <summary>One semantic parameter and the names it is looked up by: company shared names and Revit's native names.</summary>
    public sealed class ParameterMapDefinition
    {
        public ParameterMapDefinition(ParameterSemantic semantic, string[] companySharedNames, string[] nativeNames)
        {
            Semantic = semantic;
            // Null name lists become empty arrays, so readers can iterate both lists without null
            // checks. Non-null arrays are stored as given.
            CompanySharedNames = companySharedNames ?? new string[0];
            NativeNames = nativeNames ?? new string[0];
        }

        public ParameterSemantic Semantic { get; private set; }
        public IReadOnlyList<string> CompanySharedNames { get; private set; }
        public IReadOnlyList<string> NativeNames { get; private set; }
    }
}
