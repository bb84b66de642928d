/*
 * Lists the four ways to resolve a conflicting field between a pair of conduits.
 */
namespace ConduitRouteIQ.UI;

public enum PairConflictChoice { UseConduit1, UseConduit2, SkipField, CancelPair }
