using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services;

/// <summary>
/// Reads the native fitting policy of a conduit type. Revit stores it as
/// builtin type parameters holding the ELEMENT ID of a
/// <see cref="FamilySymbol"/> — the bend fitting and the coupling
/// (union). An invalid id means the rule is unassigned.
/// </summary>
public static class ConduitTypeFittingReader
{
    /// <summary>Bend fitting assigned to the type.</summary>
    private static readonly BuiltInParameter BendFittingParam =
        (BuiltInParameter)(-1114110);

    /// <summary>Coupling assigned to the type (union family).</summary>
    private static readonly BuiltInParameter UnionFittingParam =
        BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM;

    /// <summary>
    /// Reads the conduit-type fitting policy. Null on a null type (the caller
    /// is documenting a run with no native type and must not invent policy).
    /// </summary>
    public static ConduitFittingConfig Read(ConduitType type)
    {
        // This returns null rather than an empty config, so callers can tell "no type" from "type
        // with nothing assigned".
        if (type == null) return null;
        var cfg = new ConduitFittingConfig();
        // Each property is read on its own, so one failure leaves the rest filled.
        try { cfg.ElementId = type.Id.Value; } catch { }
        try { cfg.SystemFamily = type.FamilyName; } catch { }
        try { cfg.TypeName = type.Name; } catch { }
        // Capture the host document once: FamilySymbol lookup by id goes
        // through the DOCUMENT, not the type.
        Document doc = null;
        try { doc = type.Document; } catch { }
        // The out arguments bind directly to the config's members, which therefore have to stay
        // fields, not properties.
        ReadFitting(type, doc, BendFittingParam, out cfg.BendAssigned, out cfg.BendFamily, out cfg.BendType);
        ReadFitting(type, doc, UnionFittingParam, out cfg.UnionAssigned, out cfg.UnionFamily, out cfg.UnionType);
        return cfg;
    }

    private static void ReadFitting(ConduitType type, Document doc, BuiltInParameter bip,
        out bool assigned, out string family, out string typeName)
    {
        assigned = false;
        family = null;
        typeName = null;
        try
        {
            Parameter p = type.get_Parameter(bip);
            if (p == null) return;
            ElementId id = p.AsElementId() ?? ElementId.InvalidElementId;
            if (id == ElementId.InvalidElementId) return;
            // doc is null if the earlier read threw, so type.Document is tried again here.
            FamilySymbol sym = (doc ?? type.Document).GetElement(id) as FamilySymbol;
            if (sym == null) return;                       // id points at nothing: unassigned
            // Assigned is set before the names are read, so it can be true while family or type
            // name stays null.
            assigned = true;
            try { family = sym.Family?.Name; } catch { }
            try { typeName = sym.Name; } catch { }
        }
        catch (Exception ex)
        {
            // On failure the outputs keep their unassigned defaults.
            RunLogger.Warn("Read conduit-type fitting failed (" + bip + "): " + ex.Message);
        }
    }
}
