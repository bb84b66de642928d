/*
 * Holds the enums for a length report: confidence level, report scope, and where a length came
 * from.
 */
namespace ConduitRouteIQ.Core.LengthReporting;

public enum LengthConfidence { Low, Medium, High }

public enum LengthReportScope { EntireModel, ActiveView, CurrentSelection }

public enum LengthSource { None, PhysicalConduit, ElectricalCircuit, EstimatedAtoB }
