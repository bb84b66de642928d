using Autodesk.Revit.DB;

namespace ConduitRouteIQ.Services;

/// <summary>The conduit type's original coupling (union) assignment, before a modeled rule retargets it.</summary>
public sealed class UnionRuleBackup
{
    /// <summary>
    /// Distinguishes "nothing captured" from a captured original that was itself unassigned.
    /// </summary>
    public bool Captured;
    public ElementId OriginalUnionId = ElementId.InvalidElementId;
    public string OriginalDescription = "(none)";
}
