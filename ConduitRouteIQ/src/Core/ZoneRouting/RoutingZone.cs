using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>Why a zone failed validation (for UI/diagnostics; invalid zones are skipped, not thrown).</summary>
    public enum ZoneInvalidReason
    {
        InvalidElevation,   // top <= bottom
        DegenerateFootprint,// min >= max on X or Y
    }

    /// <summary>
    /// A user/project-defined rectangular routing zone: an XY footprint between two elevations
    /// in global coordinates. Zones are the volumes routes flow through. Pure data — persisted in the
    /// zone catalog.
    /// </summary>
    [DataContract]
    public sealed class RoutingZone
    {
        [DataMember(Order = 0)] public string Id { get; set; }
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public string LevelName { get; set; }
        [DataMember(Order = 3)] public long LevelId { get; set; }
        [DataMember(Order = 4)] public double BottomElevation { get; set; }
        [DataMember(Order = 5)] public double TopElevation { get; set; }
        [DataMember(Order = 6)] public double MinX { get; set; }
        [DataMember(Order = 7)] public double MinY { get; set; }
        [DataMember(Order = 8)] public double MaxX { get; set; }
        [DataMember(Order = 9)] public double MaxY { get; set; }
        [DataMember(Order = 10)] public ZoneKind Kind { get; set; }
        [DataMember(Order = 11)] public long SourceElementId { get; set; }
        [DataMember(Order = 12)] public string SourceLinkName { get; set; }

        /// <summary>
        /// Negative when top is below bottom. Validate flags that case.
        /// </summary>
        public double HeightFeet => TopElevation - BottomElevation;

        /// <summary>The zone's axis-aligned bounding box in global feet.</summary>
        public AxisAlignedBox Box => new AxisAlignedBox(
            new Vec3(MinX, MinY, BottomElevation),
            new Vec3(MaxX, MaxY, TopElevation));

        public Vec3 Center => Box.Center;

        /// <summary>Validate this zone. Invalid zones are skipped (with reasons), never thrown.</summary>
        public IReadOnlyList<ZoneInvalidReason> Validate(double tol = 1e-9)
        {
            var reasons = new List<ZoneInvalidReason>();
            // tol makes equal elevations invalid as well as inverted ones.
            if (TopElevation <= BottomElevation + tol) reasons.Add(ZoneInvalidReason.InvalidElevation);
            if (MaxX <= MinX + tol || MaxY <= MinY + tol) reasons.Add(ZoneInvalidReason.DegenerateFootprint);
            return reasons;
        }

        public bool IsValid(double tol = 1e-9) => Validate(tol).Count == 0;

        /// <summary>
        /// Deterministic geometry fingerprint for drift detection: FNV-1a over canonical invariant-
        /// culture strings of the rectangular geometry fields, rendered as fixed 8-char lowercase hex.
        /// </summary>
        public string GeometryFingerprint()
        {
            // Fixed order, invariant separators, rounded to 4 dp so float-noise doesn't trigger drift.
            string s = string.Join(
                "|",
                LevelId.ToString(CultureInfo.InvariantCulture),
                R(MinX), R(MinY), R(MaxX), R(MaxY),
                R(BottomElevation), R(TopElevation));

            // Only LevelId and the six geometry values feed the hash. Renaming, re-kinding or
            // re-linking a zone never triggers drift. unchecked lets the multiply wrap mod 2^32 as
            // FNV-1a requires, even in checked builds.
            unchecked
            {
                const uint offset = 2166136261;
                const uint prime = 16777619;
                uint hash = offset;
                foreach (char c in s)
                {
                    // Each UTF-16 char is XORed whole, not byte by byte. The hashed text is only
                    // digits, '-', '.' and '|'.
                    hash ^= c;
                    hash *= prime;
                }
                // x8 pads to exactly eight characters, for example 0xab becomes "000000ab".
                return hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        private static string R(double v)
        {
            // 4 dp, collapsing -0 to +0 so round-trips through JSON don't perturb the fingerprint.
            double r = Math.Round(v, 4);
            // -0.0 == 0.0 is true, so this swaps -0 for +0. Otherwise -0.00004 rounds to -0 and
            // can format as "-0.0000".
            if (r == 0.0) r = 0.0; // normalise -0
            // Example: 12.34567 becomes "12.3457". Fixed four decimals keep the hashed string
            // identical across cultures.
            return r.ToString("0.0000", CultureInfo.InvariantCulture);
        }
    }
}
