/*
 * Holds the status and outcome enums for linking endpoints to circuits, plus
 * IEndpointCircuitProvider, which returns the circuits for an endpoint given its numeric id.
 */
namespace ConduitRouteIQ.Core.CircuitRouting;

public enum CircuitDetectionStatus
{
    Detected,
    Multiple,
    None,
    Unmapped,
    ManualOverrideLocked,
    AutoDetectDisabled,
}

public enum DeviceCategoryLock { LockedDetected, LockedAmbiguous, LockedUndetected, Manual }

public enum DeviceCategoryOutcome { Detected, Ambiguous, NotDetected }

public enum EndpointStatus { Mapped, Uncircuited, Disconnected, Inaccessible, Excluded }

public interface IEndpointCircuitProvider
{
    /// <summary>
    /// Takes the endpoint id as a long, so callers pass the raw id value and not an element object.
    /// </summary>
    EndpointCircuits GetCircuits(long endpointId);
}

public enum MappingOutcome { Mapped, RememberedMapping, UnknownNeedsManual, MappedCategoryMissing }

public enum ResolutionOutcome
{
    Resolved,
    Ambiguous,
    NoCommonCircuit,
    Uncircuited,
    Disconnected,
    Inaccessible,
}
