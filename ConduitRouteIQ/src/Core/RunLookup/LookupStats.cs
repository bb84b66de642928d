using System.Collections.Generic;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>Result of summing known elbow angles within a group.</summary>
    public struct BendResult
    {
        public int Count;
        public double KnownAngleSumDeg;
        public MetricConfidence Confidence;
        /// <summary>
        /// This is true only when every counted elbow had a known angle.
        /// </summary>
        public bool IsComplete { get { return Confidence == MetricConfidence.Known; } }
    }

    /// <summary>
    /// Pure group-level math: fitting deflection, bend sums, run length and sizes.
    /// No Revit types.
    /// </summary>
    public static class LookupMetrics
    {
        /// <summary>
        /// Deflection angle of a fitting from its two run ends, in degrees.
        ///
        /// <paramref name="outwardAngleDeg"/> is the angle between the two OUTWARD connector
        /// directions: 180° for a straight run.
        ///
        /// Deflection is how far the run turns at that fitting:
        /// <code>deflection = 180° − outwardAngle</code>, clamped to [0, 180].
        /// </summary>
        public static double DeflectionFromOutwardAngleDeg(double outwardAngleDeg)
        {
            // For example, an outward angle of 180 gives a deflection of 0, and 90 gives 90. An
            // input above 180 clamps to 0, and -10 gives 190, which clamps to 180.
            double d = 180.0 - outwardAngleDeg;
            if (d < 0) d = 0;
            if (d > 180) d = 180;
            return d;
        }

        /// <summary>
        /// Deflection angle computed directly from two connector OUTWARD unit directions.
        /// </summary>
        public static double DeflectionFromConnectorDirections(
            ConduitRouteIQ.Core.ZoneRouting.Vec3 outwardA,
            ConduitRouteIQ.Core.ZoneRouting.Vec3 outwardB)
        {
            // Both vectors must point away from the fitting, because the outward angle for a
            // straight run is taken to be 180°.
            double outward = ConduitRouteIQ.Core.RunTemplate.VecMath.AngleDeg(outwardA, outwardB);
            return DeflectionFromOutwardAngleDeg(outward);
        }

        /// <summary>
        /// Sum known elbow angles. The bend count includes every elbow, but the
        /// confidence is Incomplete the moment any counted elbow lacks an angle —
        /// so the UI never shows a stale or guessed total. Straight conduit and
        /// other non-elbow members are ignored.
        /// </summary>
        public static BendResult ComputeBend(IEnumerable<LookupMember> members)
        {
            // Confidence starts as Known, so null or elbow-free input yields Count 0, sum 0 and
            // Known.
            var r = new BendResult
            {
                Count = 0,
                KnownAngleSumDeg = 0.0,
                Confidence = MetricConfidence.Known
            };
            if (members == null) return r;

            foreach (LookupMember m in members)
            {
                if (m == null || !m.IsBend) continue;
                r.Count++;
                // For example, elbows of 90° and 45° plus one with no angle give Count 3, sum 135
                // and Incomplete.
                if (m.ElbowAngleDeg.HasValue)
                    r.KnownAngleSumDeg += m.ElbowAngleDeg.Value;
                else
                    r.Confidence = MetricConfidence.Incomplete;
            }

            return r;
        }

        /// <summary>
        /// Length prefers the native run length when present; otherwise sums known
        /// segment lengths. Returns null only when neither is available.
        /// </summary>
        public static LengthResult ComputeLength(IEnumerable<LookupMember> members, double? nativeRunLengthFeet)
        {
            // A native length of zero or below is ignored and falls back to the segment sum.
            if (nativeRunLengthFeet.HasValue && nativeRunLengthFeet.Value > 0)
                return new LengthResult
                {
                    LengthFeet = nativeRunLengthFeet.Value,
                    Basis = LengthBasis.NativeRun
                };

            double sum = 0.0;
            bool any = false;
            if (members != null)
            {
                foreach (LookupMember m in members)
                {
                    // Only Conduit members count; fitting and pull-point lengths are never added.
                    // Conduits without a length are skipped, and the basis still reads SegmentSum.
                    if (m == null || m.Kind != MemberKind.Conduit) continue;
                    if (m.SegmentLengthFeet.HasValue)
                    {
                        sum += m.SegmentLengthFeet.Value;
                        any = true;
                    }
                }
            }

            // The any flag separates "no known lengths" (Unknown) from conduits whose lengths are
            // known to total 0 (SegmentSum, 0).
            if (any)
                return new LengthResult
                {
                    LengthFeet = sum,
                    Basis = LengthBasis.SegmentSum
                };

            return new LengthResult
            {
                LengthFeet = null,
                Basis = LengthBasis.Unknown
            };
        }

        /// <summary>
        /// Review helper: is the run length greater than the threshold in feet?
        /// Null length (unknown) is never flagged.
        /// </summary>
        public static bool LengthExceeds(double? lengthFeet, double thresholdFeet)
        {
            // A length equal to the threshold is not flagged.
            return lengthFeet.HasValue && lengthFeet.Value > thresholdFeet;
        }

        /// <summary>Distinct non-empty size strings for a member set, in first-seen order.</summary>
        public static List<string> DistinctSizes(IEnumerable<LookupMember> members)
        {
            var list = new List<string>();
            // Comparison is ordinal, so sizes that differ only in case or spacing count as
            // distinct.
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            if (members == null) return list;
            foreach (LookupMember m in members)
            {
                if (m == null) continue;
                string s = m.Size;
                if (string.IsNullOrEmpty(s)) continue;
                if (seen.Add(s)) list.Add(s);
            }
            return list;
        }
    }
}
