using System;
using System.Collections.Generic;
using System.Linq;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.Core.CircuitRouting;

/// <summary>One circuit (electrical system) an endpoint is on.</summary>
public sealed class CircuitRef
{
    public long Identity { get; set; }
    public bool IsFeeder { get; set; }
    public string SourceLinkName { get; set; }
    public string SystemUniqueId { get; set; }
    public string CircuitNumber { get; set; }
    public string SystemType { get; set; }
    public string PanelName { get; set; }
    public long PanelId { get; set; }
    public string Voltage { get; set; }
    public int? Poles { get; set; }
    public string LoadClassification { get; set; }
    public bool IsSpareOrPlaceholder { get; set; }
}

/// <summary>What one selected endpoint (device) is connected to.</summary>
public sealed class EndpointCircuits
{
    public long EndpointId { get; private set; }
    public EndpointStatus Status { get; private set; }
    public IReadOnlyList<CircuitRef> Circuits { get; private set; }

    public static EndpointCircuits WithStatus(long endpointId, EndpointStatus status) =>
        new EndpointCircuits { EndpointId = endpointId, Status = status, Circuits = new CircuitRef[0] };

    public static EndpointCircuits Mapped(long endpointId, List<CircuitRef> circuits) =>
        new EndpointCircuits { EndpointId = endpointId, Status = EndpointStatus.Mapped, Circuits = circuits ?? new List<CircuitRef>() };
}

public sealed class CircuitResolution
{
    public ResolutionOutcome Outcome { get; set; }
    public CircuitRef Circuit { get; set; }
    public IEnumerable<CircuitRef> Candidates { get; set; } = new CircuitRef[0];
}

/// <summary>The circuit common to every selected endpoint.</summary>
public static class CircuitResolutionCore
{
    public static IReadOnlyList<EndpointCircuits> Gather(IEnumerable<long> endpointIds, IEndpointCircuitProvider provider)
    {
        return endpointIds.Distinct().Select(provider.GetCircuits).Where(e => e != null).ToList();
    }

    /// <summary>
    /// Excluded (demolished) endpoints are left out; any other endpoint without circuits decides the outcome;
    /// otherwise the circuits every endpoint shares: one is Resolved, several Ambiguous, none NoCommonCircuit.
    /// </summary>
    public static CircuitResolution ResolveCommonCircuit(IReadOnlyList<EndpointCircuits> endpoints)
    {
        var counted = (endpoints ?? new EndpointCircuits[0]).Where(e => e.Status != EndpointStatus.Excluded).ToList();
        if (counted.Count == 0) return new CircuitResolution { Outcome = ResolutionOutcome.Inaccessible };
        foreach (var status in new[] { EndpointStatus.Inaccessible, EndpointStatus.Disconnected, EndpointStatus.Uncircuited })
            if (counted.Any(e => e.Status == status))
                return new CircuitResolution { Outcome = (ResolutionOutcome)Enum.Parse(typeof(ResolutionOutcome), status.ToString()) };

        List<CircuitRef> common = counted[0].Circuits.ToList();
        foreach (var e in counted.Skip(1))
            common = common.Where(c => e.Circuits.Any(o => o.Identity == c.Identity)).ToList();

        if (common.Count == 0) return new CircuitResolution { Outcome = ResolutionOutcome.NoCommonCircuit };
        if (common.Count == 1) return new CircuitResolution { Outcome = ResolutionOutcome.Resolved, Circuit = common[0], Candidates = common };
        return new CircuitResolution { Outcome = ResolutionOutcome.Ambiguous, Candidates = common };
    }
}

public sealed class DeviceCategoryResult
{
    public DeviceCategoryOutcome Outcome { get; set; } = DeviceCategoryOutcome.NotDetected;
    /// <summary>Index into the Device Category list (SupportedEndpointCategoryCatalog.All order); -1 when not detected.</summary>
    public int DeviceCategoryIndex { get; set; } = -1;
    public string DetectedDisplay { get; set; }
    public IReadOnlyList<string> FoundDisplays { get; set; }
}

/// <summary>The device category of a panel's connected devices, from the categories found on it.</summary>
public static class DeviceCategoryDetector
{
    /// <param name="found">BuiltInCategory names (e.g. "OST_ElectricalFixtures") with devices on the panel.</param>
    public static DeviceCategoryResult Detect(List<string> found)
    {
        var all = SupportedEndpointCategoryCatalog.All;
        var displays = (found ?? new List<string>())
            .Select(f => all.FirstOrDefault(c => c.Category.ToString() == f)?.DisplayName ?? f)
            .ToList();
        if (displays.Count == 0) return new DeviceCategoryResult { Outcome = DeviceCategoryOutcome.NotDetected, FoundDisplays = displays };
        if (displays.Count > 1) return new DeviceCategoryResult { Outcome = DeviceCategoryOutcome.Ambiguous, FoundDisplays = displays };
        int index = -1;
        for (int i = 0; i < all.Count; i++) if (all[i].Category.ToString() == found[0]) index = i;
        return new DeviceCategoryResult
        {
            Outcome = DeviceCategoryOutcome.Detected,
            DeviceCategoryIndex = index,
            DetectedDisplay = displays[0],
            FoundDisplays = displays
        };
    }
}
