/*
 * Pins the rules under run templates. `RunBuildGeometry` closes elbow corners and tight coupling
 * gaps, and `RunTopology` orders a path and rejects other shapes. `FailureClassifier` groups
 * failures, and `BatchCommitDecision` chooses commit or roll back. The file also covers how
 * template JSON loads across schema versions and how a field layout labels points along a run.
 * Each test calls one static entry point with literal input and compares the result in detail.
 */
using System.Collections.Generic;
using System.Linq;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using Xunit;

namespace ConduitRouteIQ.Tests.RunTemplate
{
    public class RunTemplateRuleTests
    {
        /// <summary>
        /// The shortest allowed segment, passed through to every geometry computation below.
        /// </summary>
        private const double Min = RunTemplateTolerances.MinSegmentFeet;

        /// <summary>
        /// Builds two segments (a0→a1 and b0→b1) joined by one joint; starts and ends go in as
        /// parallel arrays.
        /// </summary>
        private static BuildGeometryResult Build(Vec3 a0, Vec3 a1, Vec3 b0, Vec3 b1, BuildJoint joint)
            => RunBuildGeometry.Compute(new[] { a0, b0 }, new[] { a1, b1 }, new[] { joint }, Min);

        [Fact]
        public void BuildGeometryJoinsElbowsAtTheCorner_DirectConnectsOnlyUntaggedTightCouplings_RefusesSkewedCorners()
        {
            // Elbow: the recorded legs stop short of the corner by the elbow's takeoffs.
            var elbow = Build(new Vec3(0, 0, 0), new Vec3(9, 0, 0), new Vec3(10, 1, 0), new Vec3(10, 5, 0), new BuildJoint(0, true));
            Assert.True(elbow.Ok, elbow.Message);
            // Extending leg A along +X from (9,0,0) and leg B back along +Y from (10,1,0) meets at
            // (10,0,0); the outer ends stay where they were recorded.
            RecordedRun.Near(new Vec3(10, 0, 0), elbow.Segments[0].BuildEnd);
            RecordedRun.Near(new Vec3(10, 0, 0), elbow.Segments[1].BuildStart);
            RecordedRun.Near(new Vec3(0, 0, 0), elbow.Segments[0].BuildStart);
            RecordedRun.Near(new Vec3(10, 5, 0), elbow.Segments[1].BuildEnd);

            // The same corner with leg B lifted 6": the axes never meet, so no elbow is invented.
            var skew = Build(new Vec3(0, 0, 0), new Vec3(9, 0, 0), new Vec3(10, 1, 0.5), new Vec3(10, 5, 0.5), new BuildJoint(0, true));
            Assert.False(skew.Ok);
            Assert.Equal(RunBuildGeometry.CodeDegenerateElbow, skew.Code);

            // Couplings on a straight: a 1/4" untagged gap closes at its midpoint; a recorded source
            // coupling, or a gap wider than 1/2", keeps its recorded ends.
            Vec3 a0 = new Vec3(0, 0, 0), a1 = new Vec3(5, 0, 0), b1 = new Vec3(10, 0, 0);
            // The tight gap is 0.25/12 ft (1/4"), the wide one 1/12 ft (1").
            var tight = new Vec3(5 + 0.25 / 12, 0, 0);
            var wide = new Vec3(5 + 1.0 / 12, 0, 0);

            var direct = Build(a0, a1, tight, b1, new BuildJoint(0, false));
            Assert.True(direct.Joints[0].DirectConnect);
            // Both build ends move to the midpoint of the gap, so the two conduits meet directly.
            RecordedRun.Near((a1 + tight) * 0.5, direct.Segments[0].BuildEnd);
            RecordedRun.Near((a1 + tight) * 0.5, direct.Segments[1].BuildStart);

            var source = Build(a0, a1, tight, b1, new BuildJoint(0, false, hasSourceCoupling: true));
            Assert.False(source.Joints[0].DirectConnect);
            RecordedRun.Near(a1, source.Segments[0].BuildEnd);
            RecordedRun.Near(tight, source.Segments[1].BuildStart);

            var gap = Build(a0, a1, wide, b1, new BuildJoint(0, false));
            Assert.False(gap.Joints[0].DirectConnect);
            RecordedRun.Near(wide, gap.Segments[1].BuildStart);
        }

        [Fact]
        public void TopologyOrdersASimplePathFromItsEnds_RejectsBranchStarLoopAndIslands()
        {
            // Edges are given out of order; `OrderedEdges` holds input indices, so 1-2 is edge 1,
            // 2-3 is edge 0 and 3-4 is edge 2.
            var path = RunTopology.Order(new[] { new RunGraphEdge(2, 3, 30), new RunGraphEdge(1, 2, 20), new RunGraphEdge(3, 4, 40) });
            Assert.True(path.Ok);
            Assert.Equal(new[] { 1, 2, 3, 4 }, path.OrderedNodes);
            Assert.Equal(new[] { 1, 0, 2 }, path.OrderedEdges);

            // Node 2 has three neighbours, which makes it a branch.
            var branch = RunTopology.Order(new[] { new RunGraphEdge(1, 2), new RunGraphEdge(2, 3), new RunGraphEdge(2, 4) });
            Assert.Equal(new List<UnsupportedReason> { UnsupportedReason.Branch }, branch.Reasons);
            Assert.Equal(new[] { 2 }, branch.OffendingNodes);

            // With four neighbours on node 2, the reason is a star connection rather than a
            // branch.
            var star = RunTopology.Order(new[] { new RunGraphEdge(1, 2), new RunGraphEdge(2, 3), new RunGraphEdge(2, 4), new RunGraphEdge(2, 5) });
            Assert.Equal(new List<UnsupportedReason> { UnsupportedReason.StarConnection }, star.Reasons);

            // Every node has two neighbours and there is no end to start from.
            var loop = RunTopology.Order(new[] { new RunGraphEdge(1, 2), new RunGraphEdge(2, 3), new RunGraphEdge(3, 1) });
            Assert.Equal(new List<UnsupportedReason> { UnsupportedReason.Loop }, loop.Reasons);

            var islands = RunTopology.Order(new[] { new RunGraphEdge(1, 2), new RunGraphEdge(3, 4) });
            Assert.Equal(new List<UnsupportedReason> { UnsupportedReason.Disconnected }, islands.Reasons);
            // The nodes are sorted before comparing, so their order in the result does not matter.
            Assert.Equal(new[] { 3, 4 }, islands.OffendingNodes.OrderBy(n => n));

            Assert.All(new[] { branch, star, loop, islands }, r => { Assert.False(r.Ok); Assert.Empty(r.OrderedEdges); });
        }

        [Fact]
        public void FailuresGroupByCauseAcrossRuns_ConfigurationFirst()
        {
            // The three degenerate-elbow failures come from two runs, Run 2 twice, giving 2 runs
            // and 3 occurrences. The missing type becomes a separate configuration group whose
            // subject is the quoted name.
            var groups = FailureClassifier.Group(new[]
            {
                new RunFailure("Run 1", "BUILD_DEGENERATE_ELBOW", "Joint 1 is not a reconstructable elbow: deflection 45°, corner skew 0.5 in"),
                new RunFailure("Run 2", "BUILD_DEGENERATE_ELBOW", "Joint 3 is not a reconstructable elbow: deflection 30°, corner skew 1.25 in"),
                new RunFailure("Run 2", "BUILD_DEGENERATE_ELBOW", "Joint 1 is not a reconstructable elbow: deflection 45°, corner skew 0.5 in"),
                new RunFailure("Run 3", "MISSING_FITTING_TYPE", "Coupling 'EMT Coupling : Set Screw' is not loaded (element 12345)."),
            });

            Assert.Equal(2, groups.Count);
            Assert.Equal(FailureCategory.Configuration, groups[0].Category);
            Assert.Equal("EMT Coupling : Set Screw", groups[0].Subject);
            Assert.Equal(FailureCategory.Geometry, groups[1].Category);
            Assert.Equal(2, groups[1].RunCount);
            Assert.Equal(3, groups[1].Occurrences);
            Assert.Equal(new[] { "Run 1", "Run 2" }, groups[1].RunNames);
        }

        [Fact]
        public void CommitDecisionFollowsThePolicy()
        {
            // With both counts zero the batch rolls back even under `ContinueOnFailure`; with work
            // done, that policy commits despite a failure.
            Assert.Equal(BatchFinalAction.RollBackAll, BatchCommitDecision.Decide(0, 0, BatchCommitPolicy.ContinueOnFailure, true));
            Assert.Equal(BatchFinalAction.Commit, BatchCommitDecision.Decide(3, 1, BatchCommitPolicy.ContinueOnFailure, false));
            Assert.Equal(BatchFinalAction.RollBackAll, BatchCommitDecision.Decide(3, 1, BatchCommitPolicy.AllOrNothing, true));
            Assert.Equal(BatchFinalAction.Commit, BatchCommitDecision.Decide(3, 0, BatchCommitPolicy.AllOrNothing, false));
            // Under `ApproveSummary`, only a batch with no second-count failures and the final
            // flag true commits.
            Assert.Equal(BatchFinalAction.RollBackAll, BatchCommitDecision.Decide(3, 1, BatchCommitPolicy.ApproveSummary, true));
            Assert.Equal(BatchFinalAction.RollBackAll, BatchCommitDecision.Decide(3, 0, BatchCommitPolicy.ApproveSummary, false));
            Assert.Equal(BatchFinalAction.Commit, BatchCommitDecision.Decide(3, 0, BatchCommitPolicy.ApproveSummary, true));
        }

        [Fact]
        public void MalformedJsonIsAFormatError_OldSchemaLoadsAsLegacyNotRebuildable()
        {
            // An empty string and truncated JSON both raise the format exception.
            Assert.Throws<RunTemplateFormatException>(() => ConduitRunTemplate.FromJson(""));
            Assert.Throws<RunTemplateFormatException>(() => ConduitRunTemplate.FromJson("{ \"Name\": "));

            // A v1 file: no schema version, no fittings list, a segment without parameters.
            var old = ConduitRunTemplate.FromJson(
                "{\"TemplateId\":\"old-1\",\"Name\":\"Old\",\"Segments\":[{\"Index\":0,\"LengthFeet\":10,\"EndX\":10}]}");
            // A file with no version loads as schema 1, with empty collections filled in instead
            // of nulls.
            Assert.Equal(1, old.SchemaVersion);
            Assert.NotNull(old.Fittings);
            Assert.NotNull(old.Segments[0].Parameters);
            Assert.False(old.IsRebuildable);
            // A legacy template yields exactly one diagnostic, the legacy code, and is
            // unsupported.
            var plan = RunRebuildPlanner.Plan(old, new RunRebuildOptions());
            Assert.Equal(RunFeasibility.Unsupported, plan.Feasibility);
            Assert.Equal(RunRebuildPlanner.CodeLegacy, plan.Diagnostics.Single().Code);

            // A file from a newer build is read as the newest schema this build knows.
            Assert.Equal(2, ConduitRunTemplate.FromJson("{\"SchemaVersion\":7,\"TemplateId\":\"new-1\"}").SchemaVersion);
        }

        [Fact]
        public void FieldLayoutMarksStartBendsRiseAndEnd_LabelledInFeetInchesAlongTheRun()
        {
            // 10'-3 1/2" east, 5' north, then a 2.707' rise, each conduit stopping 6" short of its elbows' corners:
            // along the centre line, elbows included, the run ends 17.9987' = 17'-11 31/32" from its start.
            var t = RecordedRun.Trimmed("R1", 0.5, new Vec3(10 + 3.5 / 12, 0, 0), new Vec3(0, 5, 0), new Vec3(0, 0, 2.707));

            // With eighths, 17'-11 31/32" rounds up to 18'-0", which is why the end label differs
            // from the exact distance.
            var layout = FieldLayoutBuilder.Build(t, new FieldLayoutOptions { RouteName = "R1", FractionDenominator = 8 });

            // The turn from +Y up into +Z is labelled rise/drop rather than bend.
            Assert.Equal(new List<FieldPointKind> { FieldPointKind.Start, FieldPointKind.Bend, FieldPointKind.RiseDrop, FieldPointKind.End },
                layout.Points.Select(p => p.Kind).ToList());
            Assert.Equal(new[]
            {
                "R1 — Start @ 0'-0\"",
                "R1 — Bend 1 (90°) @ 10'-3 1/2\"",
                "R1 — Rise/Drop 2 (90°) @ 15'-3 1/2\"",
                "R1 — End @ 18'-0\"",
            }, layout.Points.Select(p => p.Label));
            RecordedRun.Near(RecordedRun.Anchor, layout.Points[0].Host);
            RecordedRun.Near(RecordedRun.Anchor + new Vec3(10 + 3.5 / 12, 0, 0), layout.Points[1].Host);
            // The end host sits at the anchor plus all three legs, not at the trimmed conduit end.
            RecordedRun.Near(RecordedRun.Anchor + new Vec3(10 + 3.5 / 12, 5, 2.707), layout.Points[3].Host);
        }
    }
}
