namespace ConduitRouteIQ.Core.ParamTransfer;

/// <summary>Row/value-column selector (mirrors the destination parameter's storage type).</summary>
public enum MirrorStorageType
{
    /// <summary>
    /// None is zero, so an unset selector is None.
    /// </summary>
    None,
    Integer,
    Double,
    String,
    ElementId,
}
