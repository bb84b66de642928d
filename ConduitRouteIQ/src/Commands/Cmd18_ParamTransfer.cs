namespace ConduitRouteIQ.Commands;

public enum Cmd18SortMode { ByDistance, ByRoomThenMark, ByParameter }
