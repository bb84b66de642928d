using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>A fitting type identity: family and type names, compared case-insensitively.</summary>
    public struct FittingTypeKey : IEquatable<FittingTypeKey>
    {
        public string Family;
        public string Type;

        public FittingTypeKey(string family, string type)
        {
            Family = family;
            Type = type;
        }

        public bool Equals(FittingTypeKey o)
        {
            return string.Equals(Family, o.Family, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Type, o.Type, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) { return obj is FittingTypeKey k && Equals(k); }

        public override int GetHashCode()
        {
            unchecked
            {
                // Both names are upper-cased before hashing so keys that Equals treats as equal
                // (ignoring case) also hash alike; a null name contributes 0.
                return ((Family != null ? Family.ToUpperInvariant().GetHashCode() : 0) * 397)
                     ^ (Type != null ? Type.ToUpperInvariant().GetHashCode() : 0);
            }
        }

        public override string ToString() { return (Family ?? "?") + " / " + (Type ?? "?"); }
    }

    /// <summary>
    /// Host-agnostic checks used when reporting how faithfully recorded fittings were rebuilt:
    /// recorded type presence, type resolution against a catalog, separation and type matches,
    /// and read-back verification of union type assignment and restore.
    /// </summary>
    public static class FittingFidelity
    {
        /// <summary>Separation tolerance for declaring separation-changed, in feet (1/4 inch).</summary>
        public const double SeparationTolFeet = 0.25 / 12.0;

        /// <summary>A recorded type identity exists (both names present) — the precondition for any
        /// type-caused failure claim.</summary>
        public static bool HasRecordedType(string family, string type)
        {
            // Whitespace-only names count as absent, so a key like ("  ", "X") is never resolved
            // or provisioned.
            return !string.IsNullOrWhiteSpace(family) && !string.IsNullOrWhiteSpace(type);
        }

        /// <summary>
        /// Resolve a recorded type identity against the available catalog (case-insensitive name match,
        /// family and type). Returns the index into <paramref name="available"/> or -1.
        /// </summary>
        public static int ResolveType(IList<FittingTypeKey> available, string family, string type)
        {
            // A null catalog or a key missing either name resolves to -1 without scanning.
            if (available == null || !HasRecordedType(family, type)) return -1;
            // Returns the first match, so later duplicates in the catalog are never picked.
            for (int i = 0; i < available.Count; i++)
                if (string.Equals(available[i].Family, family, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(available[i].Type, type, StringComparison.CurrentCultureIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>True when the recorded and rebuilt separations differ by no more than the tolerance.</summary>
        public static bool SeparationMatches(double sourceSepFeet, double rebuiltSepFeet, double tolFeet = SeparationTolFeet)
        {
            // The bound is inclusive: with the 1/4 inch tolerance (about 0.0208 ft), 10.00 ft
            // against 10.02 ft matches, but against 10.03 ft it does not.
            return Math.Abs(sourceSepFeet - rebuiltSepFeet) <= tolFeet;
        }

        /// <summary>True when the built family and type names match the recorded ones (case-insensitive).</summary>
        public static bool TypeMatches(string recordedFamily, string recordedType,
            string builtFamily, string builtType)
        {
            return string.Equals(recordedFamily, builtFamily, StringComparison.CurrentCultureIgnoreCase)
                && string.Equals(recordedType, builtType, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A union type assignment is only claimed applied when the value read back after the
        /// assignment matches the requested symbol id, so the count reflects the read-back, not the request.
        /// </summary>
        public static bool UnionAssignmentVerified(long requestedSymbolId, long readBackSymbolId)
        {
            // A requested id of zero or below is never verified, even when the read-back equals
            // it.
            return requestedSymbolId > 0 && requestedSymbolId == readBackSymbolId;
        }

        /// <summary>
        /// A union restore is only claimed when the read-back symbol id matches the original id.
        /// </summary>
        public static bool UnionRestoreVerified(long originalSymbolId, long readBackSymbolId)
        {
            // Unlike the assignment check, no positivity rule applies, so an original id of 0 or
            // -1 verifies whenever the read-back matches it.
            return originalSymbolId == readBackSymbolId;
        }
    }

    /// <summary>Host's answer from acquiring a fitting family from file.</summary>
    public struct ProvisionAcquire
    {
        public int Handle;
        public string Error;

        public static ProvisionAcquire Ok(int handle) { return new ProvisionAcquire { Handle = handle }; }
        /// <summary>
        /// Handle -1 is what makes Provision record this as Failed; Ok leaves Error null.
        /// </summary>
        public static ProvisionAcquire Fail(string error) { return new ProvisionAcquire { Handle = -1, Error = error }; }
    }

    /// <summary>
    /// The outcome of provisioning one fitting type. Only an outcome with a live symbol handle
    /// that did not fail is usable.
    /// </summary>
    public sealed class ProvisionOutcome
    {
        public ProvisionStatus Status;

        /// <summary>Live symbol handle. &lt; 0 means nothing observed; consult <see cref="Usable"/>.</summary>
        public int SymbolHandle = -1;

        /// <summary>Failure detail for <see cref="ProvisionStatus.Failed"/>.</summary>
        public string Reason;

        /// <summary>True when the outcome did not fail and produced a live handle.</summary>
        public bool Usable { get { return Status != ProvisionStatus.Failed && SymbolHandle >= 0; } }
    }
}
