using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Provisions recorded fitting types for a rebuild. The host injects the two calls it owns —
    /// searching its loaded catalog and loading a family from file — so the decision itself stays
    /// pure and host-agnostic.
    /// </summary>
    public static class FittingProvisioner
    {
        /// <summary>Decide every distinct needed type. The loaded catalog is searched first; a type
        /// found there is <see cref="ProvisionStatus.AlreadyLoaded"/>. Types still absent are acquired
        /// from file and recorded as <see cref="ProvisionStatus.Acquired"/> with their symbol handle,
        /// or as <see cref="ProvisionStatus.Failed"/> with the reason.</summary>
        /// <param name="needed">Recorded fitting types this rebuild will instantiate. Entries without
        /// a recorded family and type, and repeats, are skipped.</param>
        /// <param name="findInHost">Search the host's loaded fitting symbols; returns the symbol id
        /// or -1.</param>
        /// <param name="acquire">Acquire the family from file; returns a handle, or a negative handle
        /// with an error.</param>
        public static Dictionary<FittingTypeKey, ProvisionOutcome> Provision(IEnumerable<FittingTypeKey> needed,
            Func<FittingTypeKey, int> findInHost,
            Func<FittingTypeKey, ProvisionAcquire> acquire)
        {
            // A null sequence yields an empty map rather than throwing.
            var outcome = new Dictionary<FittingTypeKey, ProvisionOutcome>();
            if (needed == null) return outcome;
            foreach (var key in needed)
            {
                // Keys compare ignoring case, so ("Elbow", "A") and ("ELBOW", "a") are one entry;
                // only the first seen is provisioned and stored.
                if (!FittingFidelity.HasRecordedType(key.Family, key.Type) || outcome.ContainsKey(key)) continue;
                // With no search callback, every type is treated as not loaded and goes straight
                // to acquisition.
                int inHost = findInHost != null ? findInHost(key) : -1;
                if (inHost >= 0)
                    outcome[key] = new ProvisionOutcome { Status = ProvisionStatus.AlreadyLoaded, SymbolHandle = inHost };
                else
                {
                    // A missing acquirer turns each unloaded type into a Failed outcome instead of
                    // throwing.
                    var got = acquire != null ? acquire(key) : ProvisionAcquire.Fail("no acquirer available");
                    // Handle 0 counts as acquired; a failure with no error text gets a generic
                    // reason so Reason is never null for Failed.
                    outcome[key] = got.Handle >= 0
                        ? new ProvisionOutcome { Status = ProvisionStatus.Acquired, SymbolHandle = got.Handle }
                        : new ProvisionOutcome { Status = ProvisionStatus.Failed, Reason = got.Error ?? "acquisition failed" };
                }
            }
            return outcome;
        }
    }
}
