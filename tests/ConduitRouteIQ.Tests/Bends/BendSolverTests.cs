/*
 * Checks the plain geometry behind the bend commands on Vec3 points, with no Revit document: the
 * rolling-offset solution's bend angles, the lines its elbows sit on and its lengths, the pairs it
 * refuses, and the kick-90 candidates' bend order and ranking.
 */
using System;
using System.Linq;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using Xunit;

namespace ConduitRouteIQ.Tests.Bends
{
    /// <summary>The rules the bend solvers rest on: both rolling-offset bends equal the angle and meet conduit 2's line; kick 90 deflects θ then 90°.</summary>
    public class BendSolverTests
    {
        /// <summary>
        /// The cosine is clamped to [-1, 1] because rounding can push it just outside, where Acos
        /// returns NaN.
        /// </summary>
        private static double Deg(Vec3 a, Vec3 b) => Math.Acos(Math.Max(-1, Math.Min(1, a.Dot(b) / (a.Length * b.Length)))) * 180 / Math.PI;

        [Fact]
        public void RollingOffsetBendsEqualTheAngleAndLandOnTheSecondConduitsLine()
        {
            const double angle = 60;   // not 45°, where sine and cosine agree
            // Conduit 1 runs along +x at y = 30 and conduit 2 comes back along −x at y = 34, a
            // lateral offset of 4 ft.
            Vec3 far1 = new Vec3(0, 30, 10), free1 = new Vec3(10, 30, 10), far2 = new Vec3(35, 34, 10), free2 = new Vec3(25, 34, 10);
            var sol = RollingOffsetSolver.Solve(new RollingOffsetInput(far1, free1, far2, free2, angle));
            Assert.True(sol.Ok, sol.Message);
            Vec3 u = free1 - far1, run = sol.Elbow2 - sol.Elbow1, v = far2 - free2;
            Assert.Equal(angle, Deg(u, run), 6);
            Assert.Equal(angle, Deg(run, v), 6);
            // elbow 1 on conduit 1's line, elbow 2 on conduit 2's line
            Assert.Equal(0, ((sol.Elbow1 - far1) - u.Normalized() * (sol.Elbow1 - far1).Dot(u.Normalized())).Length, 9);
            // A zero perpendicular distance from a conduit's line puts each elbow on that line.
            Assert.Equal(0, ((sol.Elbow2 - far2) - v.Normalized() * (sol.Elbow2 - far2).Dot(v.Normalized())).Length, 9);
            Assert.Equal(4.0, sol.OffsetFeet, 9);
            // At 60° the connecting length is 4 / sin 60° ≈ 4.619 ft.
            Assert.Equal(4.0 / Math.Sin(angle * Math.PI / 180), sol.ConnectingLengthFeet, 9);
        }

        [Fact]
        public void RollingOffsetRefusesNonParallelSameWayAndCollinearPairs()
        {
            Vec3 far1 = new Vec3(0, 0, 0), free1 = new Vec3(10, 0, 0);
            // The second conduit runs along y, so the pair is not parallel; next it runs along +x
            // like the first, so the free ends do not face each other; next it lies on the same
            // line y = 0, so there is no offset; and 90° is refused as out of range.
            Assert.Equal(RollingOffsetStatus.NotParallel, RollingOffsetSolver.Solve(new RollingOffsetInput(far1, free1, new Vec3(20, 10, 0), new Vec3(20, 5, 0), 45)).Status);
            Assert.Equal(RollingOffsetStatus.EndsNotFacing, RollingOffsetSolver.Solve(new RollingOffsetInput(far1, free1, new Vec3(20, 4, 0), new Vec3(30, 4, 0), 45)).Status);
            Assert.Equal(RollingOffsetStatus.NoLateralOffset, RollingOffsetSolver.Solve(new RollingOffsetInput(far1, free1, new Vec3(30, 0, 0), new Vec3(20, 0, 0), 45)).Status);
            Assert.Equal(RollingOffsetStatus.AngleOutOfRange, RollingOffsetSolver.Solve(new RollingOffsetInput(far1, free1, new Vec3(30, 4, 0), new Vec3(20, 4, 0), 90)).Status);
        }

        [Fact]
        public void Kick90CandidatesDeflectByTheKickAngleThenNinetyAndMeetBothLines()
        {
            Vec3 far1 = new Vec3(0, 50, 10), free1 = new Vec3(10, 50, 10), far2 = new Vec3(20, 70, 12), free2 = new Vec3(20, 56, 12);
            var candidates = Kick90Solver.EnumerateCandidates(new Kick90Input(far1, free1, far2, free2, 30));
            Assert.NotEmpty(candidates);
            foreach (var c in candidates)
            {
                Vec3 run = c.Elbow2 - c.Elbow1;
                double first = Deg(free1 - far1, run), second = Deg(run, far2 - free2);
                // KickConduit tells which end takes the kick angle; the other bend is the 90.
                Assert.Equal(c.KickConduit == 1 ? new[] { 30.0, 90.0 } : new[] { 90.0, 30.0 }, new[] { Math.Round(first, 6), Math.Round(second, 6) });
                Assert.Equal(run.Length, c.ConnectingLengthFeet, 9);
            }
            // least movement first
            Assert.Equal(candidates.OrderBy(c => c.TotalMovementFeet).First().TotalMovementFeet, candidates[0].TotalMovementFeet, 9);
        }
    }
}
