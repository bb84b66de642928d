namespace ConduitRouteIQ.Core.ParamTransfer;

// ---------- semantic field for label-based routing ----------
public enum SemanticField
{
    /// <summary>
    /// None is the default and marks a column with no semantic slot.
    /// </summary>
    None,
    Circuit,
    From,
    To,
}

// ---------- slot model ----------
