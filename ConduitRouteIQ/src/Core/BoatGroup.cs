using System.Collections.Generic;

namespace ConduitRouteIQ.Core
{
    /// <summary>A boat-group token with its numbers and ignored tokens.</summary>
    public sealed class BoatGroup
    {
        public string Token;
        /// <summary>
        /// A set, so a number given twice is kept once. The fields start null.
        /// </summary>
        public HashSet<string> Numbers;
        public List<string> IgnoredTokens;
    }
}
