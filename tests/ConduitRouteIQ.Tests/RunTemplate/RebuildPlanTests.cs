/*
 * Checks that `RunRebuildPlanner.Plan` places a recorded L run at a new insertion point with a
 * rotation, and keeps its segment lengths, conduit type and elbow. It also checks that the planner
 * blocks a turn no standard elbow can make.
 */
using System.Linq;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using Xunit;

namespace ConduitRouteIQ.Tests.RunTemplate
{
    public class RebuildPlanTests
    {
        [Fact]
        public void PlanMovesAndRotatesTheRecordedRun_KeepsLengths_PlansTheElbow_BlocksABendSharperThan90()
        {
            var t = RecordedRun.L(10, 5);
            var at = new Vec3(50, 50, 3);

            // Rotating 90° turns leg A from +X to +Y and leg B from +Y to −X, so the run runs
            // (0,10,0) and then (−5,0,0) from `at`.
            var plan = RunRebuildPlanner.Plan(t, new RunRebuildOptions { InsertionWorld = at, RotationDeg = 90 });

            Assert.Equal(RunFeasibility.Ok, plan.Feasibility);
            // The corner appears twice: once as the end of segment 0 and once as the start of
            // segment 1.
            var expected = new[] { at, at + new Vec3(0, 10, 0), at + new Vec3(0, 10, 0), at + new Vec3(-5, 10, 0) };
            Assert.Equal(expected.Length, plan.WorldPoints.Count);
            for (int i = 0; i < expected.Length; i++) RecordedRun.Near(expected[i], plan.WorldPoints[i]);
            // Lengths are rounded to 9 places to absorb floating-point error from the rotation.
            Assert.Equal(new[] { 10.0, 5.0 }, plan.Segments.Select(s => System.Math.Round(s.LengthFeet, 9)));
            Assert.All(plan.Segments, s => Assert.Equal("EMT", s.ConduitTypeName));

            var elbow = plan.Fittings.Single();
            Assert.Equal(FittingKind.Elbow, elbow.Kind);
            Assert.Equal(90.0, elbow.BendAngleDeg);
            Assert.Equal(0, elbow.AfterSegmentIndex);
            // The planned elbow refers to the template's own recorded fitting object, not to a
            // copy.
            Assert.Same(t.Fittings[0], elbow.Source);

            // A leg doubling back at 135°: no standard elbow makes that turn, so the plan is blocked.
            var hairpin = RunRebuildPlanner.Plan(RecordedRun.Chain("hairpin", new Vec3(10, 0, 0), new Vec3(-4, 4, 0)), new RunRebuildOptions());
            Assert.Equal(RunFeasibility.Unsupported, hairpin.Feasibility);
            Assert.Contains(hairpin.Diagnostics, d => d.Code == RunRebuildPlanner.CodeBendTooSharp && d.Severity == RunDiagnosticSeverity.Error);
        }
    }
}
