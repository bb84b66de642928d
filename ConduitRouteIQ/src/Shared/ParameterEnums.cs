/*
 * Holds the mapping mode for parameters and the semantic roles a mapped parameter can fill.
 */
namespace ConduitRouteIQ.Shared;

public enum ParameterMapMode { CompanyShared, NativeRevit }

public enum ParameterSemantic { Panel, Circuit, SupplyFrom, ComponentFrom, ComponentLength }
