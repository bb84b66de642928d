using System.Linq;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using Xunit;

namespace ConduitRouteIQ.Tests.RunTemplate
{
    public class BankBuilderTests
    {
        [Fact]
        public void BankLaysOutParallelConduitsAtTheSpacing_TooTightSpacingIsRefused()
        {
            var spine = RecordedRun.L(10, 5);
            spine.DiameterFeet = 1.0 / 12;   // a 1" run: with no bank size chosen, every conduit keeps the run's size
            const double spacing = 0.5;

            // Three columns 0.5 ft apart with the middle one on the spine, so the outer conduits
            // sit 0.5 ft to either side of it.
            var bank = BankBuilder.Build(spine, new BankLayout { Rows = 1, Cols = 3, ColSpacingFeet = spacing });

            Assert.True(bank.Ok);
            Assert.Equal(3, bank.Count);
            Assert.Equal(new[] { 1, 2, 3 }, bank.Conduits.Select(c => c.Sequence));
            Assert.All(bank.Conduits, c => Assert.Equal(spine.DiameterFeet, c.Plan.Segments[0].DiameterFeet));
            for (int i = 0; i + 1 < bank.Count; i++)
            {
                var a = bank.Conduits[i].Plan;
                var b = bank.Conduits[i + 1].Plan;
                // Leg A runs along +X, so neighbours sit side by side in Y; leg B along +Y, side by side in X.
                RecordedRun.Near(new Vec3(0, spacing, 0), b.WorldPoints.First() - a.WorldPoints.First());
                RecordedRun.Near(new Vec3(-spacing, 0, 0), b.WorldPoints.Last() - a.WorldPoints.Last());
                // The corners re-meet: each conduit is still one connected L with a 90° elbow.
                RecordedRun.Near(b.WorldPoints[1], b.WorldPoints[2]);
                Assert.Equal(90.0, b.Fittings.Single().BendAngleDeg);
            }
            // The middle conduit lies on the spine as recorded.
            RecordedRun.Near(RecordedRun.Anchor, bank.Conduits[1].Plan.WorldPoints.First());
            RecordedRun.Near(RecordedRun.Anchor + new Vec3(10, 5, 0), bank.Conduits[1].Plan.WorldPoints.Last());

            // The spacing is half the 3/4" recorded diameter, well under the 1" size this run now
            // carries, so neighbouring conduits would overlap and the bank is refused.
            var tight = BankBuilder.Build(spine, new BankLayout { Cols = 2, ColSpacingFeet = RecordedRun.Diameter / 2 });
            Assert.False(tight.Ok);
            Assert.Contains(tight.Diagnostics, d => d.Code == BankBuilder.CodeInsufficientSpacing);
        }

        [Fact]
        public void StackedRowsRiseSideBySideOnAVerticalLeg()
        {
            // Legs: 10 ft along +X, a 6 ft rise, then 10 ft along +X again.
            var spine = RecordedRun.Chain("riser", new Vec3(10, 0, 0), new Vec3(0, 0, 6), new Vec3(10, 0, 0));

            // Rows are offset across each leg, so the 0.5 ft row offset changes direction at each
            // turn.
            var bank = BankBuilder.Build(spine, new BankLayout { Rows = 2, Cols = 1, RowSpacingFeet = 0.5 });

            Assert.True(bank.Ok);
            // Along +X the upper row sits 6" above the lower; up the riser it turns 6" sooner, beside it.
            RecordedRun.Near(new Vec3(0, 0, 0.5), bank.Conduits[1].Centerline[0] - bank.Conduits[0].Centerline[0]);
            RecordedRun.Near(new Vec3(-0.5, 0, 0.5), bank.Conduits[1].Centerline[1] - bank.Conduits[0].Centerline[1]);
            // The top corner carries the same offset as the bottom one: 0.5 ft sooner and 0.5 ft
            // higher.
            RecordedRun.Near(new Vec3(-0.5, 0, 0.5), bank.Conduits[1].Centerline[2] - bank.Conduits[0].Centerline[2]);
        }
    }
}
