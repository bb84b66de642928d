/*
 * Checks how one conduit run becomes a single lookup row: length, bend count and total angle,
 * reconciled parameter columns, and the bend-limit review. The `Path` helper builds a straight
 * graph and stamps every member with one run id. `OneRow` resolves the run as a whole from element
 * 1, optionally attaches host data under the resolved group's key, and requires
 * `LookupAggregator.BuildRows` to return exactly one row. The tests then read the row's fields and
 * its limit review.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Core.RunLookup;
using Xunit;

namespace ConduitRouteIQ.Tests.RunLookup
{
    public class RunLookupRowTests
    {
        /// <summary>
        /// Every member gets this run id, which the row reports as "Run 42".
        /// </summary>
        private const long Run = 42;

        // Adds members in order and connects each to the previous one (a straight path).
        private static LookupGraph Path(params LookupMember[] members)
        {
            var g = new LookupGraph();
            for (int i = 0; i < members.Length; i++)
            {
                // The run id is set before the member is added, so each member belongs to the run
                // from the start; consecutive ids are then joined, giving each inner member
                // exactly two neighbours.
                members[i].RunId = Run;
                g.AddMember(members[i]);
                if (i > 0) g.Connect(members[i - 1].ElementId, members[i].ElementId);
            }
            return g;
        }

        private static LookupMember Conduit(long id, double ft, string circuit = null)
        {
            // Every conduit gets the same size, so the row's single `Size` value has nothing to
            // disagree over.
            var m = new LookupMember(id, MemberKind.Conduit) { Size = "3/4\"", SegmentLengthFeet = ft };
            // The circuit value is captured only when one is passed; a conduit without it (conduit
            // 7 in the first test) still lets the row show the shared value instead of "Mixed".
            if (circuit != null) m.ParamValues["circuit"] = CapturedValue.FromString(circuit);
            return m;
        }

        private static LookupMember Elbow(long id, double? deg) => new LookupMember(id, MemberKind.Elbow) { ElbowAngleDeg = deg };

        private static LookupRow OneRow(LookupGraph g, double limit, IList<LookupColumn> columns = null, GroupHostData host = null)
        {
            // Element 1 is the first member of every graph built here; `EntireRuns` widens that
            // seed to its whole run, so one group is expected.
            List<LookupGroup> groups = RunLookupScope.Resolve(g, new long[] { 1 }, LookupScope.EntireRuns);
            var hostData = new Dictionary<string, GroupHostData>();
            // Host data is keyed by the resolved group's key, so it can only be attached after
            // `Resolve` has run.
            if (host != null) hostData[groups[0].Key] = host;
            return Assert.Single(LookupAggregator.BuildRows(g, groups, columns, hostData, limit));
        }

        [Fact]
        public void RunBecomesOneRowWithLengthBendsAndPullPointSectionReview()
        {
            var pullBox = new LookupMember(4, MemberKind.OtherFitting) { IsPullPoint = true };
            // Segment lengths sum to 10+5+7+3+4 = 29 ft, and three 90° elbows give 270°; with no
            // host length, the row uses the segment sum.
            LookupGraph g = Path(Conduit(1, 10, "A12"), Elbow(2, 90), Conduit(3, 5, "A12"), pullBox,
                                 Conduit(5, 7, "A12"), Elbow(6, 90), Conduit(7, 3), Elbow(8, 90), Conduit(9, 4, "A12"));
            var columns = new[] { new LookupColumn { Key = "circuit" } };

            LookupRow row = OneRow(g, 150, columns);

            Assert.Equal("Run 42", row.RunIdText);
            Assert.Equal("3/4\"", row.Size);
            Assert.Equal(29, row.LengthFeet.Value, 9);
            Assert.Equal(LengthBasis.SegmentSum, row.LengthBasis);
            Assert.Equal(3, row.BendCount);
            Assert.Equal(270, row.TotalBendAngleDeg.Value, 9);
            Assert.Equal("A12", row.Params["circuit"].Text);
            // `Status` reports data completeness, separately from the limit review, which fails
            // below.
            Assert.Equal("OK", row.Status);

            // The pull box splits the run into sections of 90° and 180°; the review measures the worst section.
            Assert.Equal(LimitStatus.OverLimit, row.Limit.Status);
            // Elbow 2 alone gives 90° before the pull box; elbows 6 and 8 give 180° after it, and
            // 180 − 150 = 30° excess.
            Assert.Equal(BendEvalBasis.VerifiedSection, row.Limit.Basis);
            Assert.Equal(180, row.Limit.MeasuredDeg.Value, 9);
            Assert.Equal(30, row.Limit.ExcessDeg.Value, 9);
            Assert.Equal("180° / 150° limit — exceeds by 30°", row.Limit.Text);
        }

        [Fact]
        public void BendReviewIsWithinAtTheLimitScreensBranchesAndNeverGuessesUnknownAngles()
        {
            // 90 + 90 = 180 against a 180° limit: reaching the limit exactly still counts as
            // within, with 0° remaining.
            LookupRow atLimit = OneRow(Path(Conduit(1, 1), Elbow(2, 90), Conduit(3, 1), Elbow(4, 90), Conduit(5, 1)), 180);
            Assert.Equal(LimitStatus.WithinLimit, atLimit.Limit.Status);
            Assert.Equal(0, atLimit.Limit.RemainingDeg.Value, 9);

            // A tee: sections cannot be verified, so the whole-run sum is only screened.
            LookupGraph tee = Path(Conduit(1, 1), new LookupMember(2, MemberKind.OtherFitting), Conduit(3, 1), Elbow(4, 45), Conduit(5, 1));
            // This conduit is added outside `Path`, so its run id is set by hand; joining it to
            // fitting 2 gives that fitting a third neighbour.
            tee.AddMember(new LookupMember(6, MemberKind.Conduit) { RunId = Run, SegmentLengthFeet = 1 });
            tee.Connect(2, 6);
            LookupRow branched = OneRow(tee, 180);
            Assert.Equal(LimitStatus.Review, branched.Limit.Status);
            Assert.Equal(BendEvalBasis.WholeRunScreening, branched.Limit.Basis);
            Assert.Contains("not verified", branched.Limit.Text);

            // Only 90° of angle is known, well under the 360° limit, yet the review is
            // `Incomplete` and the total is null; the unknown elbow still counts as a bend.
            LookupRow unknown = OneRow(Path(Conduit(1, 1), Elbow(2, null), Conduit(3, 1), Elbow(4, 90), Conduit(5, 1)), 360);
            Assert.Equal(LimitStatus.Incomplete, unknown.Limit.Status);
            Assert.Null(unknown.TotalBendAngleDeg);
            Assert.Equal(2, unknown.BendCount);
            Assert.Equal("Bend angle incomplete", unknown.Status);
            Assert.StartsWith("≥90°", unknown.Limit.Text);

            // A coupling is not a bend, so the run has none and no review is made.
            LookupRow straight = OneRow(Path(Conduit(1, 1), new LookupMember(2, MemberKind.Coupling), Conduit(3, 1)), 90);
            Assert.Equal(LimitStatus.NotEvaluated, straight.Limit.Status);
            Assert.Equal("No bends", straight.Limit.Text);
        }

        [Fact]
        public void ColumnsReconcileHostFirstThenAgreeingMembersElseMixed()
        {
            // `Members` is indexed by element id here: conduits 1 and 3 get the values, and elbow
            // 2 gets none.
            LookupGraph g = Path(Conduit(1, 10), Elbow(2, 90), Conduit(3, 5));
            g.Members[1].ParamValues["from"] = CapturedValue.FromString("LP-1");
            g.Members[3].ParamValues["from"] = CapturedValue.FromString("LP-2");
            g.Members[1].ParamValues["circuit"] = CapturedValue.FromString("A1");
            g.Members[3].ParamValues["circuit"] = CapturedValue.FromString("A2");
            g.Members[1].ParamValues["to"] = CapturedValue.FromString("");
            g.Members[3].ParamValues["to"] = CapturedValue.FromString("MCC");
            // A native run length of 33 ft replaces the 10 + 5 = 15 ft segment sum.
            var host = new GroupHostData { NativeRunLengthFeet = 33 };
            host.NativeParamValues["from"] = CapturedValue.FromString("LP-9");
            var columns = new[] { new LookupColumn { Key = "from" }, new LookupColumn { Key = "circuit" }, new LookupColumn { Key = "to" }, new LookupColumn { Key = "note" } };

            LookupRow row = OneRow(g, 360, columns, host);

            Assert.Equal(33, row.LengthFeet.Value, 9);
            Assert.Equal(LengthBasis.NativeRun, row.LengthBasis);
            // The host value "LP-9" wins even though the two members disagree with each other.
            Assert.Equal("LP-9", row.Params["from"].Text);
            Assert.True(row.Params["circuit"].Mixed);
            Assert.Equal("Mixed", row.Params["circuit"].Text);
            // An empty string counts as no value, so the single real value "MCC" is used.
            Assert.Equal("MCC", row.Params["to"].Text);
            // A column no source fills stays unpopulated and shows an empty string, not "Mixed".
            Assert.False(row.Params["note"].Populated);
            Assert.Equal("", row.Params["note"].Text);

            // Equal within the tolerance agrees; the same digits in another storage type do not.
            Assert.Equal("2.5", LookupParamReconciler.Reconcile(null, new[] { CapturedValue.FromDouble(2.5), CapturedValue.FromDouble(2.5 + 1e-12) }).Text);
            // Integer 1 and string "1" differ in storage type, so they are mixed even though the
            // text matches.
            Assert.True(LookupParamReconciler.Reconcile(null, new[] { CapturedValue.FromInteger(1), CapturedValue.FromString("1") }).Mixed);
        }
    }
}
