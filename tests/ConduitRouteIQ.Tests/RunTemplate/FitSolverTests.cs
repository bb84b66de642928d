using System.Linq;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using Xunit;

namespace ConduitRouteIQ.Tests.RunTemplate
{
    public class FitSolverTests
    {
        /// <summary>
        /// Start is away from the origin and from the recorded anchor, so a plan that kept the
        /// recorded position would fail these asserts.
        /// </summary>
        private static readonly Vec3 Start = new Vec3(20, 30, 5);

        [Fact]
        public void FitStretchesTheAlignedSegmentSoTheRunEndsAtThePickedPoint()
        {
            // Rotated 90°: leg A runs along +Y, leg B along -X. The end is 4 ft further along leg A.
            var end = Start + new Vec3(-5, 14, 0);
            // With a 90° rotation, recorded +X becomes +Y and +Y becomes -X. The offset (-5, 14,
            // 0) is therefore leg A at 14 ft and leg B unchanged at 5 ft.
            var req = new FitRequest { Start = new FitEndpoint(Start), End = new FitEndpoint(end), RotationDeg = 90 };

            var fit = FitSolver.Solve(RecordedRun.L(10, 5), req);

            Assert.True(fit.Ok);
            Assert.False(fit.HasUnresolved);
            // Only segment 0 is stretched: 10 + 4 = 14 ft.
            Assert.Equal(new[] { 0 }, fit.UsedStretchIndices);
            Assert.Equal(14.0, fit.SegmentReports[0].ProposedLengthFeet, 6);
            Assert.Equal(5.0, fit.SegmentReports[1].ProposedLengthFeet, 6);
            var plan = fit.Plans.Single();
            RecordedRun.Near(Start, plan.WorldPoints.First());
            RecordedRun.Near(end, plan.WorldPoints.Last());
            Assert.Equal(90.0, plan.Fittings.Single().BendAngleDeg);
        }

        [Fact]
        public void GapNoPermittedSegmentCanAbsorbIsReportedUnresolvedAndNotOk()
        {
            var t = RecordedRun.L(10, 5);
            // This is where the unstretched L ends with no rotation: Start + (10, 5, 0).
            var rigidEnd = Start + new Vec3(10, 5, 0);

            // A rise: neither level leg is aligned with it.
            var rise = FitSolver.Solve(t, new FitRequest { Start = new FitEndpoint(Start), End = new FitEndpoint(rigidEnd + new Vec3(0, 0, 3)) });
            // No level leg can take a vertical gap, so the whole 3 ft stays as the unresolved
            // displacement.
            AssertUnresolved(rise, FitSolver.CodeNoStretch, new Vec3(0, 0, 3));

            // Along leg A, but leg A is locked: locked wins over the recommendation.
            var locked = new FitRequest { Start = new FitEndpoint(Start), End = new FitEndpoint(rigidEnd + new Vec3(4, 0, 0)) };
            locked.LockedSegmentIndices.Add(0);
            AssertUnresolved(FitSolver.Solve(t, locked), FitSolver.CodeNoStretch, new Vec3(4, 0, 0));

            // The user's chosen stretch segment (leg B) runs across the gap.
            var across = new FitRequest { Start = new FitEndpoint(Start), End = new FitEndpoint(rigidEnd + new Vec3(4, 0, 0)) };
            across.StretchSegmentIndices.Add(1);
            // This gives a different code from the locked case: a stretch segment was named, but
            // it lies across the gap rather than along it.
            AssertUnresolved(FitSolver.Solve(t, across), FitSolver.CodeUnresolved, new Vec3(4, 0, 0));
        }

        [Fact]
        public void AFitWhoseRebuiltRunCannotBeBuiltSaysWhy()
        {
            // A recorded 135° turn: the fit itself resolves, but no elbow makes that bend.
            var hairpin = RecordedRun.Chain("hairpin", new Vec3(10, 0, 0), new Vec3(-4, 4, 0));
            // Recorded legs sum to (6, 4, 0), so the 2 ft gap lies along leg A (10 → 12 ft). The
            // fit resolves, and only the 135° bend blocks the rebuild.
            var fit = FitSolver.Solve(hairpin, new FitRequest { Start = new FitEndpoint(Start), End = new FitEndpoint(Start + new Vec3(8, 4, 0)) });

            Assert.False(fit.Ok);
            Assert.Contains(fit.Diagnostics, d => d.Code == "REBUILD_BEND_TOO_SHARP" && d.Severity == RunDiagnosticSeverity.Error);
        }

        /// <summary>
        /// An unresolved fit is not Ok, reports the whole gap, carries an Error with the given
        /// code, and yields no plans.
        /// </summary>
        private static void AssertUnresolved(FitResult fit, string code, Vec3 gap)
        {
            Assert.False(fit.Ok);
            Assert.True(fit.HasUnresolved);
            RecordedRun.Near(gap, fit.UnresolvedDisplacement);
            Assert.Contains(fit.Diagnostics, d => d.Code == code && d.Severity == RunDiagnosticSeverity.Error);
            Assert.Empty(fit.Plans);
        }
    }
}
