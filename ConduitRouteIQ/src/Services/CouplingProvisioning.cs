using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services;

/// <summary>
/// Result of provisioning the coupling family types a run's fitting plan
/// needs into the ACTIVE project document.
///
/// Order of preference:
///   1. A type already loaded in the host is reused outright.
///   2. Otherwise the SOURCE family is transferred out of the Revit link that
///      the run was traced from.
/// Every provisioned need ends as loaded / acquired / failed with a reason.
/// A family is never fabricated.
/// </summary>
public sealed class CouplingProvisionResult
{
    public int AcquiredCount;
    public int AlreadyLoadedCount;

    /// <summary>Provisioned symbol per family type this run actually needs.</summary>
    public Dictionary<FittingTypeKey, FamilySymbol> Cache =
        new Dictionary<FittingTypeKey, FamilySymbol>();

    /// <summary>Needs that could not be provisioned, with the reason for the record.</summary>
    public Dictionary<FittingTypeKey, string> Failures =
        new Dictionary<FittingTypeKey, string>();
}

public static class CouplingProvisioning
{
    /// <summary>
    /// Ensure every typed coupling family/type named by the run's fitting
    /// plan is a real, loaded <see cref="FamilySymbol"/> in the host document.
    /// Families already in the host are found there; a link that is not
    /// loaded degrades that need to a failure rather than throwing.
    /// Must run inside a Revit transaction (the caller's) — loading a family
    /// is a model modification.
    /// </summary>
    public static CouplingProvisionResult Ensure(Document host, IList<CouplingNeed> needs)
    {
        var result = new CouplingProvisionResult();
        // Null host, null or empty needs give an empty result with zero counts; no lookup or load
        // is attempted.
        if (host == null || needs == null || needs.Count == 0) return result;

        // Record the first source link per type.
        var linkByKey = new Dictionary<FittingTypeKey, long>();
        var keys = new List<FittingTypeKey>();
        foreach (var need in needs)
        {
            var key = new FittingTypeKey(need.Family, need.Type);
            // Needs without a recorded family type are dropped silently and appear in neither
            // Cache nor Failures.
            if (!FittingFidelity.HasRecordedType(key.Family, key.Type)) continue;
            keys.Add(key);
            // Keys may repeat; for a repeated type the first need's link is the one used to
            // acquire it.
            if (!linkByKey.ContainsKey(key)) linkByKey[key] = need.LinkInstanceId;
        }

        // Handles returned to the provisioner are indexes into this list; -1 means not present in
        // the host.
        var symbols = new List<FamilySymbol>();
        var outcomes = FittingProvisioner.Provision(
            keys,
            key =>
            {
                FamilySymbol existing = FindHostSymbol(host, key.Family, key.Type);
                if (existing == null) return -1;
                symbols.Add(existing);
                return symbols.Count - 1;
            },
            key =>
            {
                try
                {
                    long link;
                    // Every key was registered together with its link above, so this lookup finds
                    // a value.
                    linkByKey.TryGetValue(key, out link);
                    FamilySymbol acquired = Acquire(host, key.Family, key.Type, link);
                    if (acquired == null)
                        return ProvisionAcquire.Fail("source family '" + key + "' could not be acquired from the link");
                    symbols.Add(acquired);
                    return ProvisionAcquire.Ok(symbols.Count - 1);
                }
                catch (Exception ex)
                {
                    // Any exception becomes a recorded failure for this type, so one unloaded link
                    // does not abort the remaining needs.
                    return ProvisionAcquire.Fail(ex.Message);
                }
            });

        foreach (var pair in outcomes)
        {
            // The bounds check keeps a stale or negative-side handle from indexing past the list.
            if (pair.Value.Usable && pair.Value.SymbolHandle < symbols.Count)
            {
                result.Cache[pair.Key] = symbols[pair.Value.SymbolHandle];
                // Every usable outcome other than Acquired is counted as already loaded.
                if (pair.Value.Status == ProvisionStatus.Acquired) result.AcquiredCount++;
                else result.AlreadyLoadedCount++;
            }
            else
            {
                result.Failures[pair.Key] = pair.Value.Reason ?? "unavailable";
            }
        }

        RunLogger.Info("[Provision] couplings: " + result.AlreadyLoadedCount
            + " already loaded, " + result.AcquiredCount + " acquired from link, "
            + result.Failures.Count + " failed.");
        return result;
    }

    /// <summary>A loaded conduit fitting type in the host document, by family + type name.</summary>
    private static FamilySymbol FindHostSymbol(Document host, string family, string type)
    {
        try
        {
            foreach (var fs in new FilteredElementCollector(host)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_ConduitFitting)
                .Cast<FamilySymbol>())
            {
                // Matching ignores case under the current culture and returns the first match.
                if (string.Equals(fs.Family?.Name, family, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(fs.Name, type, StringComparison.CurrentCultureIgnoreCase))
                    return fs;
            }
        }
        catch (Exception ex) { RunLogger.Warn("FindHostSymbol failed: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Copy the named family from the loaded source link into the host
    /// (<see cref="Document.EditFamily"/> +
    /// <see cref="Document.LoadFamily(Document, IFamilyLoadOptions)"/>).
    /// </summary>
    private static FamilySymbol Acquire(Document host, string family, string type,
        long linkInstanceId)
    {
        var link = host.GetElement(new ElementId(linkInstanceId)) as RevitLinkInstance;
        Document linkDoc = null;
        // An unloaded link yields null; any exception is folded into the same "not loaded" error
        // below.
        try { if (link != null) linkDoc = link.GetLinkDocument(); }
        catch { }
        if (linkDoc == null)
            throw new InvalidOperationException("the source link is not loaded, so '"
                + family + "' cannot be acquired");

        Family src = new FilteredElementCollector(linkDoc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .FirstOrDefault(f => string.Equals(f.Name, family, StringComparison.CurrentCultureIgnoreCase));
        if (src == null)
            throw new InvalidOperationException("family '" + family + "' was not found in the linked document");
        // EditFamily is only attempted on editable families.
        if (!src.IsEditable)
            throw new InvalidOperationException("family '" + family + "' is not editable and cannot be transferred");

        Document edit = linkDoc.EditFamily(src);
        if (edit == null)
            throw new InvalidOperationException("could not open family '" + family + "' for transfer (EditFamily returned null)");
        try
        {
            // The family document is closed unsaved even when loading throws, so no editing
            // document stays open.
            edit.LoadFamily(host, new CouplingLoadOptions());
        }
        finally
        {
            try { edit.Close(false); }
            catch { }
        }

        // Loading brings in the family, not a specific type, so the needed type is looked up again
        // afterwards.
        FamilySymbol loaded = FindHostSymbol(host, family, type);
        if (loaded == null)
            throw new InvalidOperationException("family '" + family + "' loaded but type '" + type + "' was not found");
        return loaded;
    }

    /// <summary>
    /// Load options for the transfer: continue loading when the family is
    /// already present, keep existing parameter values, and keep the
    /// project's version of shared nested families.
    /// </summary>
    private sealed class CouplingLoadOptions : IFamilyLoadOptions
    {
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            // Returning true keeps loading when the family already exists, while host parameter
            // values are kept.
            overwriteParameterValues = false;
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
            out FamilySource source, out bool overwriteParameterValues)
        {
            // Shared nested families keep the host project's version.
            source = FamilySource.Project;
            overwriteParameterValues = false;
            return true;
        }
    }
}
