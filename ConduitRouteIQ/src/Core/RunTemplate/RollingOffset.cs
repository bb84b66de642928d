using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>Valid bend angles for Rolling Offset (exclusive bounds): <c>0 &lt; θ &lt; 90</c>.</summary>
    public static class RollingOffsetAngle
    {
        /// <summary>Exclusive lower bound, in degrees.</summary>
        public const double MinExclusiveDeg = 0.0;

        /// <summary>Exclusive upper bound, in degrees.</summary>
        public const double MaxExclusiveDeg = 90.0;

        /// <summary>Default "Any" angle used when the dialog has no prior value.</summary>
        public const double DefaultAngleDeg = 45.0;

        /// <summary>Preset angles offered for a specific angle: 11.25, 22.5, 30, 45, 60.</summary>
        public static double[] DefaultSpecificAngles()
        {
            // A new array is built on every call, so a caller may reorder or edit the presets
            // without affecting later calls.
            return new[] { 11.25, 22.5, 30.0, DefaultAngleDeg, 60.0 };
        }

        /// <summary>Whether <paramref name="deg"/> is strictly inside the valid range.</summary>
        public static bool IsValid(double deg)
        {
            // Both bounds are pulled in by 1e-9, so 0.0000000001 and 89.9999999999 are rejected
            // along with 0 and 90 themselves.
            return deg > 1e-9 && deg < MaxExclusiveDeg - 1e-9;
        }

        /// <summary>The increment multiples below 90 for the given increment size.</summary>
        public static List<double> Multiples(double incrementDeg)
        {
            var list = new List<double>();
            // Written as !(x > 0) so that NaN yields an empty list, as zero and negative
            // increments do.
            if (!(incrementDeg > 0)) return list;

            // An increment of 90° or more has no multiple below 90°.
            if (incrementDeg >= MaxExclusiveDeg)
                return list;

            // Bounds the enumeration for very small increments.
            const int maxMultiples = 100000;

            for (int i = 1; ; i++)
            {
                // Rounding to six places removes drift from the multiplication. For example, 0.1 ×
                // 3 gives 0.30000000000000004 and is stored as 0.3.
                double deg = Math.Round(incrementDeg * i, 6);
                // The 1e-9 margin keeps an exact 90 out. An increment of 22.5 yields 22.5, 45 and
                // 67.5, and then 90 stops the loop.
                if (deg >= MaxExclusiveDeg - 1e-9)
                    break;

                list.Add(deg);
                // The cap is tested after the add, so the list holds at most 100001 entries.
                if (i > maxMultiples)
                    break;
            }

            return list;
        }

        /// <summary>The multiple closest to <paramref name="targetDeg"/>.</summary>
        public static double NearestMultipleTo(double targetDeg, double incrementDeg)
        {
            var options = Multiples(incrementDeg);
            // NaN signals that there is no candidate. Callers must test for it with double.IsNaN,
            // since NaN compares unequal to everything.
            if (options.Count == 0)
                return double.NaN;

            double best = options[0];
            double bestDist = Math.Abs(options[0] - targetDeg);
            for (int i = 1; i < options.Count; i++)
            {
                double d = Math.Abs(options[i] - targetDeg);
                // Only a strictly smaller distance replaces the best, so a tie keeps the lower
                // multiple. Target 33.75 with increment 22.5 returns 22.5, not 45.
                if (d < bestDist - 1e-12)
                {
                    best = options[i];
                    bestDist = d;
                }
            }

            return best;
        }

        /// <summary>
        /// Picks the bend angle for the selected mode and validates it.
        /// </summary>
        public static bool TryResolve(
            AngleMode mode,
            double anyAngleDeg,
            double incrementDeg,
            double selectedMultipleDeg,
            double specificAngleDeg,
            out double angleDeg,
            out string error)
        {
            // Both outs are assigned first so every return path leaves them defined. A failure
            // always reports an angle of 0.
            angleDeg = 0.0;
            error = null;

            double raw;
            switch (mode)
            {
                case AngleMode.Any:
                    raw = anyAngleDeg;
                    break;
                case AngleMode.Increment:
                    var multiples = Multiples(incrementDeg);
                    if (multiples.Count == 0)
                    {
                        error = "That increment has no valid multiple below 90°. Choose a smaller increment.";
                        return false;
                    }

                    // Only the existence of multiples is checked here. The selected value itself
                    // is range-checked below, as in the other modes.
                    raw = selectedMultipleDeg;
                    break;
                case AngleMode.Specific:
                    raw = specificAngleDeg;
                    break;
                default:
                    error = "No angle mode selected.";
                    return false;
            }

            // One range check covers all three modes, so Any and Specific values go through the
            // same 1e-9 margins.
            if (!IsValid(raw))
            {
                error = "The bend angle must be greater than 0° and less than 90° (got " + raw.ToString("0.###") + "°).";
                return false;
            }

            angleDeg = raw;
            return true;
        }
    }

    /// <summary>
    /// Input for one rolling-offset connection: the far and free points of both conduits and the
    /// bend angle both elbows share.
    /// </summary>
    public sealed class RollingOffsetInput
    {
        /// <summary>Conduit 1's far point.</summary>
        public Vec3 Conduit1Far;

        /// <summary>Conduit 1's free point.</summary>
        public Vec3 Conduit1Free;

        /// <summary>Conduit 2's far point.</summary>
        public Vec3 Conduit2Far;

        /// <summary>Conduit 2's free point.</summary>
        public Vec3 Conduit2Free;

        /// <summary>The ONE bend angle both elbows share, in degrees. Must satisfy <c>0° &lt; θ &lt; 90°</c>.</summary>
        public double BendAngleDeg = 45.0;

        /// <summary>Empty input. All points default and the angle defaults to 45 deg.</summary>
        public RollingOffsetInput()
        {
        }

        /// <summary>All points and the shared bend angle.</summary>
        public RollingOffsetInput(
            Vec3 c1Far, Vec3 c1Free, Vec3 c2Far, Vec3 c2Free, double bendAngleDeg)
        {
            Conduit1Far = c1Far;
            Conduit1Free = c1Free;
            Conduit2Far = c2Far;
            Conduit2Free = c2Free;
            BendAngleDeg = bendAngleDeg;
        }
    }

    /// <summary>
    /// The solved rolling-offset result: two bend points, the connecting-conduit length between
    /// them, and the per-bend geometry the created elements are derived from.
    /// </summary>
    public sealed class RollingOffsetSolution
    {
        /// <summary>Success or the reason the solve was refused.</summary>
        public RollingOffsetStatus Status;

        /// <summary>A human-readable explanation when <see cref="Status"/> is not <c>Ok</c>.</summary>
        public string Message;

        /// <summary>The first bend point.</summary>
        public Vec3 Elbow1;

        /// <summary>The second bend point.</summary>
        public Vec3 Elbow2;

        /// <summary>Straight length of the connecting conduit between the two bend points, in feet.</summary>
        public double ConnectingLengthFeet;

        /// <summary>The lateral offset produced, in feet.</summary>
        public double OffsetFeet;

        /// <summary>The axial gap (taper) at the elbows, in feet.</summary>
        public double AxialGapFeet;

        /// <summary>The bend angle both elbows use, in degrees.</summary>
        public double BendAngleDeg;

        /// <summary>Conduit 1's new length, in feet.</summary>
        public double Conduit1NewLengthFeet;

        /// <summary>Conduit 2's new length, in feet.</summary>
        public double Conduit2NewLengthFeet;

        /// <summary>Conduit 1's length change, in feet.</summary>
        public double Conduit1DeltaFeet;

        /// <summary>Conduit 2's length change, in feet.</summary>
        public double Conduit2DeltaFeet;

        /// <summary>True when the solve produced a usable connection (<see cref="Status"/> is <c>Ok</c>).</summary>
        public bool Ok => Status == RollingOffsetStatus.Ok;

        /// <summary>Connect-conduit start. Always <see cref="Elbow1"/>.</summary>
        public Vec3 ConnectStart => Elbow1;

        /// <summary>Connect-conduit end. Always <see cref="Elbow2"/>.</summary>
        public Vec3 ConnectEnd => Elbow2;

        /// <summary>Builds a failed solution carrying only a status and message.</summary>
        internal static RollingOffsetSolution Fail(RollingOffsetStatus status, string message)
        {
            // Every other field keeps its default, with zero lengths and default points, so read
            // geometry only when Ok is true.
            return new RollingOffsetSolution { Status = status, Message = message };
        }
    }
}
