using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Kick + 90 conduit routing — connect two conduits that lie at an angle.
    ///
    /// <para>Both conduits keep their direction; each is extended or shortened at its free end
    /// to a new elbow point. One straight <i>connecting</i> conduit joins the two elbow points:
    /// it leaves conduit 1 at the user-chosen kick angle θ and meets conduit 2 at a right angle.</para>
    /// </summary>
    public static class Kick90Solver
    {
        private const double MinConduitLengthFeet = RunTemplateTolerances.MinSegmentFeet;
        private const double MinConnectingLengthFeet = 1.0 / 24.0;

        /// <summary>Solve a kick + 90 for two straight conduits.</summary>
        /// <remarks>
        /// The connecting direction c satisfies c·d1 = cosθ and c·d2 = 0. It has two solutions,
        /// one on each side of the plane of the conduit directions; the input's direction picks
        /// one, and Auto tries Up first, then Down.
        /// </remarks>
        public static Kick90Solution Solve(Kick90Input input)
        {
            if (input == null)
                return Kick90Solution.Fail(Kick90Status.DegenerateConduit, "No conduit geometry was supplied.");

            // Both vectors point from the far end to the free end, so a positive move along them
            // lengthens a conduit at its free end and a negative one shortens it.
            Vec3 d1v = input.Conduit1Free - input.Conduit1Far;
            Vec3 d2v = input.Conduit2Free - input.Conduit2Far;
            double len1 = d1v.Length;
            double len2 = d2v.Length;
            if (len1 < MinConduitLengthFeet || len2 < MinConduitLengthFeet)
                return Kick90Solution.Fail(Kick90Status.DegenerateConduit,
                    "A selected conduit is too short to determine its direction. Pick two straight conduits.");

            Vec3 d1 = d1v.Normalized(1e-9);
            Vec3 d2 = d2v.Normalized(1e-9);
            if (d1.IsAlmostZero(1e-9) || d2.IsAlmostZero(1e-9))
                return Kick90Solution.Fail(Kick90Status.DegenerateConduit,
                    "A selected conduit has no usable direction.");

            double theta = input.KickAngleDeg;
            // Written as negated comparisons so that NaN fails the range check too.
            if (!(theta > 0.0) || !(theta < 90.0))
                return Kick90Solution.Fail(Kick90Status.AngleOutOfRange,
                    "The kick angle must be greater than 0° and less than 90° (got "
                    + theta.ToString("0.###") + "°).");

            double h = d1.Dot(d2);
            // Reject near-parallel conduits here, because the 1 - h² divisor below tends to zero
            // as |h| approaches 1.
            if (Math.Abs(h) > 0.9999)
                return Kick90Solution.Fail(Kick90Status.ConduitsParallel,
                    "The selected conduits are parallel, so a kick + 90° cannot join them. Use Rolling Offset for parallel conduits.");

            // c = alpha·d1 + beta·d2 ± perp·m, with c·d1 = cosθ, c·d2 = 0 and |c| = 1.
            double cosTheta = Math.Cos(theta * Math.PI / 180.0);
            // 1 - h² is sin² of the angle between the conduits. With |h| <= 0.9999 it is never
            // zero.
            double normalizer = 1.0 - h * h;
            // Solves alpha + beta·h = cosθ and alpha·h + beta = 0, which gives c·d1 = cosθ and
            // c·d2 = 0 for the in-plane part.
            double alpha = cosTheta / normalizer;
            double beta = -h * cosTheta / normalizer;

            // m is perpendicular to both d1 and d2, so adding any multiple of m leaves c·d1 and
            // c·d2 unchanged.
            Vec3 m = VecMath.Cross(d1, d2).Normalized(1e-9);
            if (m.IsAlmostZero(1e-9))
                return Kick90Solution.Fail(Kick90Status.ConduitsParallel,
                    "The selected conduits are parallel, so a kick + 90° cannot join them.");

            // Equals 1 - |inPlane|², which simplifies to 1 - cos²θ / (1 - h²). Example: conduits
            // 60° apart (h = 0.5) with θ = 30° give 1 - 0.75/0.75 = 0, so no solution. θ must
            // exceed 90° minus the conduit angle.
            double perpSq = 1.0 - (alpha * alpha + beta * beta + 2.0 * alpha * beta * h);
            if (perpSq <= 1e-12)
                return Kick90Solution.Fail(Kick90Status.NoKickSolution,
                    "No connecting conduit can make a " + theta.ToString("0.##")
                    + "° kick at one end and a 90° turn at the other for these conduit directions. Try a different kick angle or conduit arrangement.");

            // Example: perpendicular conduits (h = 0) with θ = 30° give alpha ≈ 0.866, beta = 0,
            // perp = 0.5.
            double perp = Math.Sqrt(perpSq);
            Vec3 inPlane = d1 * alpha + d2 * beta;
            Vec3 connUp = inPlane + m * perp;
            Vec3 connDown = inPlane - m * perp;

            Kick90Solution best = null;
            Kick90Status failStatus = Kick90Status.GeometryNotSolvable;
            string failMsg = null;
            // The first direction that solves wins. If every direction fails, the failure from the
            // first direction tried is returned, which is Up under Auto.
            foreach (KickDirection dir in Order(input.Direction))
            {
                Vec3 conn = dir == KickDirection.Up ? connUp : connDown;
                Kick90Solution attempt = TrySolveForDirection(input, d1, d2, conn, len1, len2, theta, dir,
                    out failStatus, out failMsg);
                if (attempt != null && attempt.Ok)
                {
                    best = attempt;
                    break;
                }
                if (attempt != null && best == null)
                    best = attempt;
            }

            if (best != null && best.Ok)
                return best;
            return best ?? Kick90Solution.Fail(failStatus, failMsg);
        }

        /// <summary>
        /// Every distinct kick-conduit choice as a full solution: conduit 1 kicked and conduit 2
        /// kicked, for both kick directions, sorted deterministically.
        /// </summary>
        public static List<Kick90Solution> EnumerateCandidates(Kick90Input input)
        {
            var candidates = new List<Kick90Solution>();
            if (input == null) return candidates;

            var directions = new[] { KickDirection.Up, KickDirection.Down };
            foreach (var dir in directions)
            {
                // The first solve kicks off conduit 1. The swapped solve below kicks off conduit
                // 2, and MapToCaller restores the caller's numbering.
                Kick90Solution a = Solve(new Kick90Input(input.Conduit1Far, input.Conduit1Free,
                    input.Conduit2Far, input.Conduit2Free, input.KickAngleDeg, dir));
                if (a.Ok) candidates.Add(MapToCaller(a, kickIsInput1: true));

                Kick90Solution b = Solve(new Kick90Input(input.Conduit2Far, input.Conduit2Free,
                    input.Conduit1Far, input.Conduit1Free, input.KickAngleDeg, dir));
                if (b.Ok) candidates.Add(MapToCaller(b, kickIsInput1: false));
            }

            // Deterministic ordering: fewest conduit moves first, then the shortest new connecting
            // conduit, then the kicked conduit's free-end position (axis-ordered), then direction.
            Vec3 conduit1Free = input.Conduit1Free;
            Vec3 conduit2Free = input.Conduit2Free;
            candidates.Sort((a, b) =>
            {
                int c = CompareEps(a.TotalMovementFeet, b.TotalMovementFeet);
                if (c != 0) return c;
                c = CompareEps(a.ConnectingLengthFeet, b.ConnectingLengthFeet);
                if (c != 0) return c;
                // Ties fall back to the kicked conduit's free end. When the same conduit is kicked
                // both ways, they tie here and are split by direction.
                Vec3 ka = a.KickConduit == 1 ? conduit1Free : conduit2Free;
                Vec3 kb = b.KickConduit == 1 ? conduit1Free : conduit2Free;
                c = LexCompare(ka, kb);
                if (c != 0) return c;
                return a.ChosenDirection.CompareTo(b.ChosenDirection);
            });

            return candidates;
        }

        /// <summary>
        /// Returns the best candidate; when none solves, returns the more specific failure of the
        /// two kick-conduit orders.
        /// </summary>
        public static Kick90Solution SolveAuto(Kick90Input input)
        {
            if (input == null)
                return Kick90Solution.Fail(Kick90Status.DegenerateConduit, "No conduit geometry was supplied.");

            var all = EnumerateCandidates(input);
            // Only when no order and direction solves do we re-solve both orders to get their
            // failures.
            if (all.Count > 0) return all[0]; // deterministic: fewest moves, shortest connector, free-end position, then direction

            Kick90Solution s1 = Solve(new Kick90Input(input.Conduit1Far, input.Conduit1Free,
                input.Conduit2Far, input.Conduit2Free, input.KickAngleDeg, KickDirection.Auto));
            Kick90Solution s2 = Solve(new Kick90Input(input.Conduit2Far, input.Conduit2Free,
                input.Conduit1Far, input.Conduit1Free, input.KickAngleDeg, KickDirection.Auto));
            return ChooseFailure(s1, s2);
        }

        // Maps a solution back to the caller's conduit numbering.
        private static Kick90Solution MapToCaller(Kick90Solution s, bool kickIsInput1)
        {
            return new Kick90Solution
            {
                Status = Kick90Status.Ok,
                Message = null,
                Elbow1 = kickIsInput1 ? s.Elbow1 : s.Elbow2,
                Elbow2 = kickIsInput1 ? s.Elbow2 : s.Elbow1,
                ConnectingLengthFeet = s.ConnectingLengthFeet,
                KickAngleDeg = s.KickAngleDeg,
                KickDeflectionDeg = s.KickDeflectionDeg,
                NinetyDeflectionDeg = s.NinetyDeflectionDeg,
                ChosenDirection = s.ChosenDirection,
                KickConduit = kickIsInput1 ? 1 : 2,
                Conduit1NewLengthFeet = kickIsInput1 ? s.Conduit1NewLengthFeet : s.Conduit2NewLengthFeet,
                Conduit2NewLengthFeet = kickIsInput1 ? s.Conduit2NewLengthFeet : s.Conduit1NewLengthFeet,
                Conduit1DeltaFeet = kickIsInput1 ? s.Conduit1DeltaFeet : s.Conduit2DeltaFeet,
                Conduit2DeltaFeet = kickIsInput1 ? s.Conduit2DeltaFeet : s.Conduit1DeltaFeet,
                TotalMovementFeet = s.TotalMovementFeet
            };
        }

        // Eps-tight value compare (1e-9 ft): never raw ==, so near-identical candidate scores
        // cannot reorder by float noise.
        private static int CompareEps(double x, double y, double eps = 1e-9)
        {
            if (Math.Abs(x - y) <= eps) return 0;
            return x < y ? -1 : 1;
        }

        /// <summary>
        /// The multiples of <paramref name="stepDeg"/>, ordered by their distance from the
        /// selected angle; on equal distance the smaller angle comes first.
        /// </summary>
        public static List<double> FallbackOrder(double selectedDeg, double stepDeg = 5.0)
        {
            var angles = RollingOffsetAngle.Multiples(stepDeg);
            // Example: with multiples 20 and 25 and a selection of 22.5, both are 2.5 away, so 20
            // comes first.
            angles.Sort(delegate(double x, double y)
            {
                double dx = Math.Abs(x - selectedDeg);
                double dy = Math.Abs(y - selectedDeg);
                int c = dx.CompareTo(dy);          // ties not expected, but keep it deterministic
                return c != 0 ? c : x.CompareTo(y);
            });
            return angles;
        }

        // Lexicographic X then Y then Z with a tie-eps on each slot, so the ordering is
        // stable against float noise.
        private static int LexCompare(Vec3 a, Vec3 b)
        {
            // Each axis counts as equal within the point tolerance, so two points that differ only
            // within that tolerance compare as 0.
            double eps = RunTemplateTolerances.PointFeet;
            if (Math.Abs(a.X - b.X) > eps) return a.X < b.X ? -1 : 1;
            if (Math.Abs(a.Y - b.Y) > eps) return a.Y < b.Y ? -1 : 1;
            if (Math.Abs(a.Z - b.Z) > eps) return a.Z < b.Z ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// On equal priority the first argument wins, so the conduit-1-kicked failure is reported.
        /// </summary>
        private static Kick90Solution ChooseFailure(Kick90Solution a, Kick90Solution b)
        {
            return FailPriority(a.Status) >= FailPriority(b.Status) ? a : b;
        }

        /// <summary>
        /// A higher value means a more specific failure: input problems outrank geometry failures.
        /// Length failures such as ConnectingTooShort fall to the default of 1.
        /// </summary>
        private static int FailPriority(Kick90Status s)
        {
            switch (s)
            {
                case Kick90Status.DegenerateConduit:
                case Kick90Status.AngleOutOfRange:
                    return 5;
                case Kick90Status.ConduitsParallel:
                    return 4;
                case Kick90Status.NoKickSolution:
                    return 3;
                case Kick90Status.GeometryNotSolvable:
                    return 2;
                default:
                    return 1;
            }
        }

        private static KickDirection[] Order(KickDirection pref)
        {
            // An explicit Up or Down gets exactly one attempt, with no fallback to the other side.
            if (pref == KickDirection.Up) return new[] { KickDirection.Up };
            if (pref == KickDirection.Down) return new[] { KickDirection.Down };
            return new[] { KickDirection.Up, KickDirection.Down };
        }

        // Solves free1 + t1·d1 + k·c = free2 + t2·d2 by Cramer's rule: t1 and t2 move the free
        // ends to the elbows, k is the connecting conduit's length.
        private static Kick90Solution TrySolveForDirection(Kick90Input input, Vec3 d1, Vec3 d2, Vec3 conn,
            double len1, double len2, double theta, KickDirection dir,
            out Kick90Status failStatus, out string failMsg)
        {
            failStatus = Kick90Status.GeometryNotSolvable;
            failMsg = null;

            Vec3 free1 = input.Conduit1Free;
            Vec3 free2 = input.Conduit2Free;
            // Rearranged as -t1·d1 + t2·d2 - k·c = free1 - free2, so the columns carry the negated
            // d1 and c.
            Vec3 col1 = d1 * -1.0;
            Vec3 col2 = d2;
            Vec3 col3 = conn * -1.0;
            Vec3 rhs = free1 - free2;

            double det = Det(col1, col2, col3);
            // A near-zero determinant means c lies in the plane of d1 and d2, so the three
            // unknowns are not unique.
            if (Math.Abs(det) < 1e-12)
            {
                failStatus = Kick90Status.GeometryNotSolvable;
                failMsg = "The selected conduits have no unique connecting segment for a kick 90.";
                return Kick90Solution.Fail(failStatus, failMsg);
            }

            double t1 = Det(rhs, col2, col3) / det;
            double t2 = Det(col1, rhs, col3) / det;
            double connLen = Det(col1, col2, rhs) / det;

            // A negative length also fails here: it would place elbow 2 behind elbow 1 along c.
            // The minimum is 1/24 ft, which is 0.5 in.
            if (connLen < MinConnectingLengthFeet)
            {
                failStatus = Kick90Status.ConnectingTooShort;
                failMsg = "The connecting conduit would be only " + InchText(connLen)
                    + " — below the minimum Revit can create, so the fittings would not clear. Move the conduits apart or choose a different kick angle.";
                return Kick90Solution.Fail(failStatus, failMsg);
            }

            // t1 and t2 are signed moves of the free ends, so a new length is the old length plus
            // the move.
            double newLen1 = len1 + t1;
            double newLen2 = len2 + t2;
            if (newLen1 < MinConduitLengthFeet)
            {
                failStatus = Kick90Status.Conduit1TooShort;
                failMsg = "This kick would shorten the first conduit to " + InchText(newLen1)
                    + " (minimum " + InchText(MinConduitLengthFeet) + "). Choose a different kick angle or move the conduits.";
                return Kick90Solution.Fail(failStatus, failMsg);
            }
            if (newLen2 < MinConduitLengthFeet)
            {
                failStatus = Kick90Status.Conduit2TooShort;
                failMsg = "This kick would shorten the second conduit to " + InchText(newLen2)
                    + " (minimum " + InchText(MinConduitLengthFeet) + "). Choose a different kick angle or move the conduits.";
                return Kick90Solution.Fail(failStatus, failMsg);
            }

            Vec3 elbow1 = free1 + d1 * t1;
            Vec3 elbow2 = free2 + d2 * t2;
            double kickDeflection = VecMath.AngleDeg(d1, conn);
            // Measured against the reversed conduit-2 direction, because travel leaves elbow 2
            // away from its free end. A perpendicular c gives 180 - 90 = 90.
            double ninetyDeflection = 180.0 - VecMath.AngleDeg(conn, d2);

            return new Kick90Solution
            {
                Status = Kick90Status.Ok,
                Message = null,
                Elbow1 = elbow1,
                Elbow2 = elbow2,
                ConnectingLengthFeet = connLen,
                KickAngleDeg = theta,
                KickDeflectionDeg = kickDeflection,
                NinetyDeflectionDeg = ninetyDeflection,
                ChosenDirection = dir,
                KickConduit = 1,
                Conduit1NewLengthFeet = newLen1,
                Conduit2NewLengthFeet = newLen2,
                Conduit1DeltaFeet = newLen1 - len1,
                Conduit2DeltaFeet = newLen2 - len2,
                TotalMovementFeet = Math.Abs(newLen1 - len1) + Math.Abs(newLen2 - len2)
            };
        }

        private static double Det(Vec3 c0, Vec3 c1, Vec3 c2)
        {
            return c0.Dot(VecMath.Cross(c1, c2));
        }

        /// <summary>
        /// Example: 1/24 ft prints as "0.5 in".
        /// </summary>
        private static string InchText(double feet) => (feet * 12.0).ToString("0.###") + " in";
    }
}
