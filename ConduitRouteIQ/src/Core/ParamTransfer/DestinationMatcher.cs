/*
 * Picks the parameter that a mapping's source parameter should write to, from the parameters
 * available at the destination. An exact identity match wins first. Otherwise the code falls back
 * to a candidate with the same display name and a compatible storage type, and that candidate is
 * taken only if it is the only one. The outcome is one of DestMatchResult's three statuses.
 */
using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    public enum DestMatchStatus { NoCandidate, Ambiguous, Matched }

    // Destination match result
    public sealed class DestMatchResult
    {
        public DestMatchStatus Status { get; private set; }
        public ParamIdentity Match { get; private set; }

        /// <summary>
        /// Match is set only for Matched; NoCandidate and Ambiguous carry null.
        /// </summary>
        private DestMatchResult(DestMatchStatus status, ParamIdentity match)
        {
            Status = status;
            Match = match;
        }

        public static DestMatchResult None()
        {
            return new DestMatchResult(DestMatchStatus.NoCandidate, null);
        }

        public static DestMatchResult Ambiguous()
        {
            return new DestMatchResult(DestMatchStatus.Ambiguous, null);
        }

        public static DestMatchResult Found(ParamIdentity m)
        {
            return new DestMatchResult(DestMatchStatus.Matched, m);
        }
    }

    // Given a mapping's SOURCE identity, find the best-matching destination identity within a list
    public static class DestinationMatcher
    {
        public static DestMatchResult MatchDestination(ParamIdentity source, IList<ParamIdentity> available)
        {
            // A None source, or an empty or null list, can never match.
            if (source == null || source.IsNone || available == null || available.Count == 0)
                return DestMatchResult.None();

            // Tie 1: exactly the same parameter (GUID / BuiltInParameter id / ParameterElement id).
            for (int i = 0; i < available.Count; i++)
            {
                ParamIdentity cand = available[i];
                if (cand == null || cand.IsNone) continue;
                // The first identity match in list order is returned, and its display name and
                // storage type are not checked.
                if (cand.SameParameterAs(source))
                    return DestMatchResult.Found(cand);
            }

            // Without a name there is nothing for the fallback to compare, so no name-based match
            // is attempted.
            if (string.IsNullOrEmpty(source.DisplayName)) return DestMatchResult.None();

            // Tie 2 / 3: same DisplayName + compatible storage type.
            ParamIdentity single = null;
            int count = 0;
            for (int i = 0; i < available.Count; i++)
            {
                ParamIdentity cand = available[i];
                if (cand == null || cand.IsNone) continue;
                if (!string.Equals(cand.DisplayName, source.DisplayName, StringComparison.Ordinal)) continue;
                if (!TypeCompatibility.IsCompatible(source.StorageType, cand.StorageType)) continue;
                count++;
                // single ends up as the last qualifying candidate, but it is used only when count
                // is exactly 1.
                single = cand;
            }

            if (count == 1) return DestMatchResult.Found(single);
            // If two candidates are both named "Length" and both are type-compatible, the result
            // is Ambiguous instead of a guess.
            if (count > 1) return DestMatchResult.Ambiguous();
            return DestMatchResult.None();
        }
    }
}
