using System.Collections.Generic;
using ConduitRouteIQ.Shared;
using Autodesk.Revit.DB;

namespace ConduitRouteIQ.Utilities
{
    /// <summary>
    /// Built-ins are only promised for <see cref="ParameterSemantic.Panel"/> and
    /// <see cref="ParameterSemantic.Circuit"/>. The built-in parameters are given by their
    /// numeric ids rather than by enum member names.
    /// </summary>
    public static class ParameterSemanticBuiltIns
    {
        /// <summary>
        /// Each call returns a new array. Semantics other than Panel and Circuit get an empty
        /// array, never null.
        /// </summary>
        public static IReadOnlyList<BuiltInParameter> GetBuiltInParameters(ParameterSemantic semantic)
        {
            switch (semantic)
            {
                case ParameterSemantic.Panel:
                    return new[] { (BuiltInParameter)(-1140104) };
                case ParameterSemantic.Circuit:
                    return new[] { (BuiltInParameter)(-1140103) };
                default:
                    return new BuiltInParameter[0];
            }
        }
    }
}
