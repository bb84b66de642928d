/*
 * Bundles several run templates into a named group that is saved and loaded as JSON. Create copies
 * the non-null members, stamps both timestamps with the caller's string, and copies the world
 * anchor from a member. The summary properties then read across Members. The data-contract
 * serializer does not run the constructor, so FromJson restores an empty Members list itself.
 * Other fields absent from a file stay at their type defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    [DataContract]
    public sealed class ConduitRouteGroup
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Set to CurrentSchemaVersion by the constructor; a file without this member reads back as
        /// 0 because the constructor is skipped on read.
        /// </summary>
        [DataMember(Order = 0)] public int SchemaVersion { get; set; }
        [DataMember(Order = 1)] public string GroupId { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public string Description { get; set; }
        [DataMember(Order = 4)] public string CreatedUtc { get; set; }
        [DataMember(Order = 5)] public string ModifiedUtc { get; set; }
        [DataMember(Order = 6)] public List<ConduitRunTemplate> Members { get; set; }

        // Anchor provenance — copied from the first member that carries an anchor.
        [DataMember(Order = 7)] public double AnchorWorldX { get; set; }
        [DataMember(Order = 8)] public double AnchorWorldY { get; set; }
        [DataMember(Order = 9)] public double AnchorWorldZ { get; set; }
        [DataMember(Order = 10)] public bool HasAnchorWorld { get; set; }

        public ConduitRouteGroup()
        {
            SchemaVersion = CurrentSchemaVersion;
            Members = new List<ConduitRunTemplate>();
        }

        /// <summary>
        /// Built from the stored fields whether or not HasAnchorWorld is set, so an unanchored
        /// group yields (0, 0, 0).
        /// </summary>
        public Vec3 AnchorWorld => new Vec3(AnchorWorldX, AnchorWorldY, AnchorWorldZ);

        public int MemberCount => Members == null ? 0 : Members.Count;

        public int TotalSegments
        {
            get
            {
                int n = 0;
                if (Members != null)
                    foreach (var m in Members)
                        if (m != null && m.Segments != null) n += m.Segments.Count;
                return n;
            }
        }

        /// <summary>
        /// Adds each member's ElbowCount and CouplingCount; null members and a null list give no
        /// count.
        /// </summary>
        public int TotalFittings
        {
            get
            {
                int n = 0;
                if (Members != null)
                    foreach (var m in Members)
                        if (m != null) n += m.ElbowCount + m.CouplingCount;
                return n;
            }
        }

        // Distinct "diameterText typeName" pairs across members, comma-joined
        // (e.g. "1/2" EMT, 3/4" EMT"); "(unspecified)" stands in for blank parts.
        public string DiameterTypeSummary(Func<double, string> formatDiameter)
        {
            // Diameter text comes only from a positive DiameterFeet with a non-null formatter, and
            // blank type names are dropped. A member with neither therefore gives "(unspecified)".
            // Pairs keep first-seen order, and duplicates are matched exactly, case included.
            if (Members == null || Members.Count == 0)
                return "";
            var seen = new List<string>();
            foreach (var m in Members)
            {
                if (m == null)
                    continue;
                string diaText = m.DiameterFeet > 0 && formatDiameter != null ? formatDiameter(m.DiameterFeet) : null;
                string typeText = string.IsNullOrWhiteSpace(m.ConduitTypeName) ? null : m.ConduitTypeName;
                string pair = (diaText ?? "") + (diaText != null && typeText != null ? " " : "") + (typeText ?? "");
                if (pair.Length == 0)
                    pair = "(unspecified)";
                if (!seen.Contains(pair))
                    seen.Add(pair);
            }
            return string.Join(", ", seen);
        }

        /// <summary>
        /// nowUtc is stored as given for both CreatedUtc and ModifiedUtc, and null entries in
        /// members are dropped. If no member carries an anchor, HasAnchorWorld stays false and the
        /// coordinates stay 0.
        /// </summary>
        public static ConduitRouteGroup Create(string groupId, string name, string description,
                                               IEnumerable<ConduitRunTemplate> members, string nowUtc)
        {
            var g = new ConduitRouteGroup
            {
                GroupId = groupId,
                Name = name,
                Description = description,
                CreatedUtc = nowUtc,
                ModifiedUtc = nowUtc,
            };
            if (members != null)
                foreach (var m in members)
                    if (m != null) g.Members.Add(m);
            // Anchor taken from the first member that carries one.
            foreach (var m in g.Members)
            {
                if (m != null && m.HasAnchorWorld)
                {
                    g.AnchorWorldX = m.AnchorWorldX;
                    g.AnchorWorldY = m.AnchorWorldY;
                    g.AnchorWorldZ = m.AnchorWorldZ;
                    g.HasAnchorWorld = true;
                    break;
                }
            }
            return g;
        }

        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(ConduitRouteGroup));
            using (var ms = new System.IO.MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static ConduitRouteGroup FromJson(string json)
        {
            // Every failure here throws RunTemplateFormatException: blank text, a null result, or
            // any other exception, whose message is appended.
            if (string.IsNullOrWhiteSpace(json))
                throw new RunTemplateFormatException("The route-group file is empty.");
            try
            {
                var ser = new DataContractJsonSerializer(typeof(ConduitRouteGroup));
                using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var g = (ConduitRouteGroup)ser.ReadObject(ms);
                    if (g == null)
                        throw new RunTemplateFormatException("The route-group file could not be parsed.");
                    // The serializer skips the constructor, so a file without a members array
                    // would otherwise leave Members null.
                    if (g.Members == null)
                        g.Members = new List<ConduitRunTemplate>();
                    return g;
                }
            }
            catch (RunTemplateFormatException)
            {
                // Lets the format exceptions raised above pass through as they are instead of
                // being rewrapped by the general catch.
                throw;
            }
            catch (Exception ex)
            {
                throw new RunTemplateFormatException("The route-group file is malformed: " + ex.Message);
            }
        }
    }
}
