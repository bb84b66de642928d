using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.Commands;

/// <summary>
/// Resolves the Conduit Run that a connecting conduit belongs to.
///
/// Lookup strategy:
///   1. Conduit.RunId.
///   2. Scan the connecting conduit's parameters for an ElementId param that resolves to a
///      Conduit Run. Used when RunId is invalid.
/// </summary>
internal static class ParamRunResolver
{
    /// <summary>
    /// Returns null for null input, for any exception, and when neither lookup finds a Conduit Run;
    /// failures are logged, never thrown.
    /// </summary>
    public static Element? Resolve(Document doc, Element connecting)
    {
        if (doc == null || connecting == null) return null;
        try
        {
            if (connecting is Conduit c)
            {
                var runId = c.RunId;
                // RunId alone is not trusted: the element it names must still exist and be in the
                // Conduit Run category, otherwise the parameter scan runs.
                if (runId != null && runId != ElementId.InvalidElementId)
                {
                    var runElement = doc.GetElement(runId);
                    if (IsConduitRun(runElement))
                    {
                        RunLogger.Info($"[ParamTransfer] resolved resulting run {runId.Value} via Conduit.RunId.");
                        return runElement;
                    }
                }
            }

            // The first ElementId parameter pointing at a Conduit Run wins; with several, the
            // result follows the enumeration order of Parameters.
            foreach (Parameter p in connecting.Parameters)
            {
                if (p == null || p.StorageType != StorageType.ElementId || !p.HasValue) continue;
                var id = p.AsElementId();
                if (id == null || id == ElementId.InvalidElementId) continue;
                var candidate = doc.GetElement(id);
                if (IsConduitRun(candidate))
                {
                    RunLogger.Info($"[ParamTransfer] resolved resulting run {id.Value} via parameter fallback.");
                    return candidate;
                }
            }

            RunLogger.Warn("[ParamTransfer] could not identify the resulting Conduit Run for the connecting conduit.");
        }
        catch (Exception ex)
        {
            RunLogger.Warn("ParamRunResolver.Resolve failed: " + ex.Message);
        }
        return null;
    }

    private static bool IsConduitRun(Element? e)
    {
        // An element without a category is never treated as a run.
        if (e == null || e.Category == null) return false;
        // Category id of conduit runs.
        return e.Category.Id.Value == (long)BuiltInCategory.OST_ConduitRun;
    }
}

/// <summary>
/// A single conflict that needs a user decision.
/// </summary>
public sealed class ConflictRequest
{
    public string FieldLabel { get; set; }
    /// <summary>
    /// Set to 0 when the corresponding conduit is null.
    /// </summary>
    public long Conduit1Id { get; set; }
    public long Conduit2Id { get; set; }
    public string? Value1 { get; set; }
    public string? Value2 { get; set; }
}

/// <summary>
/// Captured values per mapping row for one transfer pair.
/// </summary>
public sealed class TransferCapture
{
    public List<RowCapture> Rows = new();
}

public sealed class RowCapture
{
    /// <summary>
    /// Capture always assigns Row, so it is never null for a RowCapture it builds.
    /// </summary>
    public ParamMappingRow Row = null!;
    public CapturedValue Value1;
    public CapturedValue Value2;
}

/// <summary>
/// Outcome of applying one transfer targeting one specific conduit.
/// </summary>
public sealed class TransferPairResult
{
    /// <summary>True if any write was performed.</summary>
    public bool AnyWritten => Written > 0;
    /// <summary>
    /// Set only when the user cancels a conflict; the pair then returns with nothing planned or
    /// written.
    /// </summary>
    public bool CancelPair;
    public bool WriteFailed;
    public int Written;
    public int SkippedBlank;
    public int SkippedPolicy;
    public int ConflictsResolved;
    /// <summary>
    /// RunNeedsBinding means the Run target parameter was not found on the run; RunUnresolved means
    /// no run was found at all.
    /// </summary>
    public bool RunNeedsBinding;
    public bool RunUnresolved;
    public List<string> Notes = new();
}
