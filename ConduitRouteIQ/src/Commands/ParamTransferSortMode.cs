namespace ConduitRouteIQ.Commands;

/// <summary>
/// Declared order fixes the underlying values: ByDistance is 0, ByRoomThenMark 1, ByParameter 2.
/// </summary>
public enum ParamTransferSortMode { ByDistance, ByRoomThenMark, ByParameter }
