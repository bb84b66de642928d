/*
 * Holds the enums for zone routing: routing method, message severity, route status, zone kind and
 * source, and whether a waypoint is required or preferred.
 */
namespace ConduitRouteIQ.Core.ZoneRouting;

public enum RouteMethod { FivePoint, Zones }

public enum RouteSeverity { Info, Warning, Error }

public enum RouteStatus { Valid, ValidWithWarnings, NoRoute }

public enum ZoneKind { Drawn, Room, Space }

public enum ZoneSource { DrawnZones, RoomsSpaces }

public enum ZoneWaypointMode { Required, Preferred }
