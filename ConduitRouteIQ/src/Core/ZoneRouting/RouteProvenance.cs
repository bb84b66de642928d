using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// DataMember Order fixes serialized member order. Renumbering changes the persisted layout.
    /// </summary>
    [DataContract]
    public sealed class ZoneFingerprintEntry
    {
        [DataMember(Order = 0)] public string ZoneId { get; set; }
        [DataMember(Order = 1)] public string Fingerprint { get; set; }
    }

    /// <summary>
    /// Provenance stamped on generated runs so drift detection works for both 5-point and
    /// zone-routed runs. Self-contained inside the zone catalog — no Revit element payload.
    /// </summary>
    [DataContract]
    public sealed class RouteProvenance
    {
        [DataMember(Order = 0)] public int SchemaVersion { get; set; }
        [DataMember(Order = 1)] public RouteMethod Method { get; set; }
        [DataMember(Order = 2)] public ZoneSource Source { get; set; }
        [DataMember(Order = 3)] public List<string> OrderedZoneIds { get; set; }
        [DataMember(Order = 4)] public List<ZoneFingerprintEntry> ZoneFingerprints { get; set; }
        /// <summary>Match identity of the source end for catalog re-apply.</summary>
        [DataMember(Order = 5)] public string SourceIdentity { get; set; }
        [DataMember(Order = 6)] public string DestIdentity { get; set; }

        public RouteProvenance()
        {
            // DataContractSerializer does not run constructors when deserializing. These defaults
            // apply only to new instances, which is why readers null-check the lists.
            SchemaVersion = 1;
            OrderedZoneIds = new List<string>();
            ZoneFingerprints = new List<ZoneFingerprintEntry>();
        }

        /// <summary>True when this run was generated via the zone route (drift tracking applies).</summary>
        public bool IsZoneRoute => Method == RouteMethod.Zones;

        public static RouteProvenance ForZoneRoute(ZoneSource source, IEnumerable<RoutingZone> orderedZones,
                                                   string sourceIdentity, string destIdentity)
        {
            var p = new RouteProvenance
            {
                Method = RouteMethod.Zones,
                Source = source,
                SourceIdentity = sourceIdentity,
                DestIdentity = destIdentity
            };
            if (orderedZones != null)
            {
                foreach (var z in orderedZones)
                {
                    // Null zones are skipped, so OrderedZoneIds and ZoneFingerprints stay in step
                    // and contain only real zones.
                    if (z == null) continue;
                    p.OrderedZoneIds.Add(z.Id);
                    // The fingerprint is captured at generation time. IsOutOfDate later compares
                    // it with the current catalog value.
                    p.ZoneFingerprints.Add(new ZoneFingerprintEntry { ZoneId = z.Id, Fingerprint = z.GeometryFingerprint() });
                }
            }
            return p;
        }

        public static RouteProvenance ForFivePointRoute(string sourceIdentity, string destIdentity)
        {
            return new RouteProvenance
            {
                Method = RouteMethod.FivePoint,
                Source = ZoneSource.DrawnZones,
                SourceIdentity = sourceIdentity,
                DestIdentity = destIdentity
            };
        }

        /// <summary>
        /// Drift detection: a zone-routed run is out of date if any zone it depended on is missing or its
        /// geometry fingerprint no longer matches. 5-point runs are never flagged out of date.
        /// </summary>
        public bool IsOutOfDate(IReadOnlyDictionary<string, string> currentZoneFingerprints)
        {
            if (Method != RouteMethod.Zones) return false;
            // A zone route with no recorded zones has nothing to drift against and is never
            // flagged.
            if (ZoneFingerprints == null || ZoneFingerprints.Count == 0) return false;
            // Recorded zones but no current map means every dependency counts as missing.
            if (currentZoneFingerprints == null) return true;
            foreach (var entry in ZoneFingerprints)
            {
                string current;
                // A zone removed from the catalog counts as drift, just as a changed fingerprint
                // does.
                if (!currentZoneFingerprints.TryGetValue(entry.ZoneId, out current)) return true;
                if (!string.Equals(current, entry.Fingerprint, System.StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
