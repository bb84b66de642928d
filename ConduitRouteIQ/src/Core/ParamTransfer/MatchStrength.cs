/*
 * The explicit values rank matches numerically: None 0, Contains 2, Exact 3, with nothing assigned
 * to 1.
 */
namespace ConduitRouteIQ.Core.ParamTransfer;

public enum MatchStrength { None, Contains = 2, Exact = 3 }
