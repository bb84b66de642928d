namespace ConduitRouteIQ.Core.ParamTransfer;

public enum DestMatchStatus { NoCandidate, Matched, Ambiguous }

public enum MatchStrength { None, Contains = 2, Exact = 3 }
