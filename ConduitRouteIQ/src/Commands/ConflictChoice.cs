/*
 * Lists the four ways a conflict between two conduits can be settled: take one side's value, skip
 * the field, or cancel the pair.
 */
namespace ConduitRouteIQ.Commands;

public enum ConflictChoice { UseConduit1, UseConduit2, SkipField, CancelPair }
