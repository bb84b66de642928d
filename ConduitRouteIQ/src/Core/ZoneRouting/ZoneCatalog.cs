/*
 * Stores the drawn routing zones and the runs generated through them, and saves and loads that
 * record as UTF-8 JSON with DataContractJsonSerializer. Zones are keyed by Id, and lookup, upsert
 * and removal each scan DrawnZones in order and act on the first match. RoutesReferencing finds
 * runs by zone Id through each route's RouteProvenance. ZoneFingerprints supplies the current
 * fingerprints that RouteProvenance.IsOutOfDate compares against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// One generated run: its provenance plus the ids of the conduit elements it produced.
    /// </summary>
    [DataContract]
    public sealed class RouteRecord
    {
        [DataMember(Order = 0)] public string RunId { get; set; }
        [DataMember(Order = 1)] public RouteProvenance Provenance { get; set; }
        [DataMember(Order = 2)] public List<long> ConduitElementIds { get; set; }
        [DataMember(Order = 3)] public string CreatedUtc { get; set; }

        public RouteRecord()
        {
            ConduitElementIds = new List<long>();
        }
    }

    /// <summary>
    /// The zone catalog — the record of drawn zones and the routes generated through the zone pipeline.
    /// Revit-free core; serialized as JSON.
    /// </summary>
    [DataContract]
    public sealed class ZoneCatalog
    {
        [DataMember(Order = 0)] public int SchemaVersion { get; set; }
        [DataMember(Order = 1)] public List<RoutingZone> DrawnZones { get; set; }
        [DataMember(Order = 2)] public List<RouteRecord> Routes { get; set; }

        public ZoneCatalog()
        {
            SchemaVersion = 1;
            DrawnZones = new List<RoutingZone>();
            Routes = new List<RouteRecord>();
        }

        public RoutingZone FindZone(string id)
        {
            if (id == null) return null;
            foreach (var z in DrawnZones)
                if (z != null && z.Id == id) return z;
            return null;
        }

        public void UpsertZone(RoutingZone zone)
        {
            // Null zones, and zones with a null or empty Id, leave the list unchanged.
            if (zone == null || string.IsNullOrEmpty(zone.Id)) return;
            for (int i = 0; i < DrawnZones.Count; i++)
            {
                if (DrawnZones[i] != null && DrawnZones[i].Id == zone.Id)
                {
                    // Replacing in place keeps the zone's position in DrawnZones.
                    DrawnZones[i] = zone;
                    return;
                }
            }
            DrawnZones.Add(zone);
        }

        public bool RemoveZone(string id)
        {
            // Unlike FindZone, a null id is not rejected here, so RemoveZone(null) removes the
            // first zone whose Id is null. Only the first match is ever removed.
            for (int i = 0; i < DrawnZones.Count; i++)
            {
                if (DrawnZones[i] != null && DrawnZones[i].Id == id)
                {
                    DrawnZones.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>RunIds of routes whose ordered zone path includes the given zone id.</summary>
        public IReadOnlyList<string> RoutesReferencing(string zoneId)
        {
            var result = new List<string>();
            if (zoneId == null) return result;
            foreach (var r in Routes)
            {
                // Null routes, provenance or zone lists are skipped. Five-point runs never appear
                // in the result, because their OrderedZoneIds list starts empty.
                if (r?.Provenance?.OrderedZoneIds != null && r.Provenance.OrderedZoneIds.Contains(zoneId))
                    result.Add(r.RunId);
            }
            return result;
        }

        /// <summary>Current fingerprint per drawn zone id, for drift detection.</summary>
        public IReadOnlyDictionary<string, string> ZoneFingerprints()
        {
            var dict = new Dictionary<string, string>();
            foreach (var z in DrawnZones)
            {
                // Because this assigns through the indexer, a duplicated Id keeps the fingerprint
                // of its last occurrence. A removed zone is absent from the map, so zone routes
                // that used it report out of date.
                if (z != null && !string.IsNullOrEmpty(z.Id))
                    dict[z.Id] = z.GeometryFingerprint();
            }
            return dict;
        }

        // ---- serialization -------------------------------------------------

        public string ToJson()
        {
            var serializer = new DataContractJsonSerializer(typeof(ZoneCatalog));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static ZoneCatalog FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new ZoneCatalog();
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(ZoneCatalog));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // A JSON null deserializes to null, and that also falls back to an empty
                    // catalog.
                    return serializer.ReadObject(ms) as ZoneCatalog ?? new ZoneCatalog();
                }
            }
            catch
            {
                // Any serializer failure is swallowed, so malformed JSON yields an empty catalog
                // rather than an exception.
                return new ZoneCatalog();
            }
        }
    }
}
