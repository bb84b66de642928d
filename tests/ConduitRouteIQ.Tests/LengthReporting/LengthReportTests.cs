/*
 * Drives LengthCalculator.BuildReport with hand-made circuits and conduit segments. It checks how
 * each circuit's final length is chosen: modeled conduit, electrical length, a straight-line
 * estimate with allowance, or nothing. It also checks how segments are joined to circuits, split
 * or left out, which QA findings and health deductions follow, and that the report becomes the
 * five workbook sheets. Small helpers build the inputs, so each test states only the fields that
 * matter to it.
 */
using System.Collections.Generic;
using System.Linq;
using ConduitRouteIQ.Core.LengthReporting;
using ConduitRouteIQ.Services;
using Xunit;

namespace ConduitRouteIQ.Tests.LengthReporting
{
    public class LengthReportTests
    {
        /// <summary>
        /// HasPanel defaults to true and the device count to 1; tests override them to provoke the
        /// missing-panel and no-device cases.
        /// </summary>
        private static CircuitInfo Circuit(string panel, string number, int devices = 1, bool hasPanel = true) =>
            new CircuitInfo { PanelName = panel, CircuitNumber = number, DeviceCount = devices, HasPanel = hasPanel };

        /// <summary>
        /// The estimates below measure the device point from the origin: (30, 40) gives 50 ft and
        /// (3, 4) gives 5 ft.
        /// </summary>
        private static CircuitInfo Located(CircuitInfo c, double dx, double dy)
        {
            c.HasPanelLocation = true;
            c.HasDeviceLocation = true;
            c.DeviceX = dx;
            c.DeviceY = dy;
            return c;
        }

        /// <summary>
        /// Type and size default to one value for all segments, so unless a test overrides them,
        /// segments fold into a single takeoff row.
        /// </summary>
        private static ConduitSegmentInfo Seg(long id, string panel, string circuit, double ft, string type = "EMT", string size = "3/4\"") =>
            new ConduitSegmentInfo { ElementIdValue = id, PanelName = panel, CircuitNumber = circuit, LengthFt = ft, TypeName = type, SizeDisplay = size };

        /// <summary>
        /// Category names of the QA findings raised for one circuit number, used with Contains
        /// checks.
        /// </summary>
        private static IEnumerable<string> QaFor(LengthReportResult r, string circuit) =>
            r.QaFindings.Where(f => f.CircuitNumber == circuit).Select(f => f.Category);

        [Fact]
        public void ReportTakesModeledLengthOrEstimateWithAllowanceAndFeedsTheWorkbook()
        {
            // Circuit 1 has modeled conduit of 30 + 20 = 50 ft, an electrical length of 45 and a
            // straight line of 40; the modeled conduit wins.
            CircuitInfo modeled = Located(Circuit("LP-1", "1", devices: 2), 30, 0);
            modeled.ElectricalLengthFt = 45;
            modeled.StraightLineFt = 40;
            modeled.Devices.Add(new DeviceDetailRecord { PanelName = "LP-1", CircuitNumber = "1", DeviceName = "Receptacle", ElementIdValue = 501 });
            CircuitInfo estimated = Located(Circuit("LP-1", "2"), 30, 40); // 50 ft straight line
            var options = new LengthReportOptions { AllowancePercent = 15, AllowanceFlatFt = 10 };

            // The estimated circuit is passed first, yet Records come back in circuit-number
            // order, so Records[0] is circuit 1.
            LengthReportResult report = LengthCalculator.BuildReport(
                new[] { estimated, modeled },
                new[] { Seg(101, "LP-1", "1", 30), Seg(102, "LP-1", "1", 20) },
                options);

            CircuitLengthRecord r1 = report.Records[0], r2 = report.Records[1];
            Assert.Equal("1", r1.CircuitNumber);
            Assert.Equal(50, r1.FinalLengthFt, 9);
            Assert.Equal(LengthSource.PhysicalConduit, r1.Source);
            Assert.Equal(LengthConfidence.High, r1.Confidence);
            // Route efficiency is straight line over final length: 40 / 50 = 80 %.
            Assert.Equal(80, r1.RouteEfficiencyPercent, 9);
            Assert.Equal(100, r1.HealthScore);
            Assert.Empty(QaFor(report, "1"));

            // Estimate with allowance: 50 ft × 1.15 + 10 ft flat = 67.5 ft.
            Assert.Equal(50 * 1.15 + 10, r2.FinalLengthFt, 9);
            Assert.Equal(LengthSource.EstimatedAtoB, r2.Source);
            Assert.Equal(LengthConfidence.Medium, r2.Confidence);
            Assert.Equal(100 - HealthScoreEngine.DeductEstimatedOnly, r2.HealthScore);
            Assert.Contains("Estimated-only circuit", QaFor(report, "2"));
            Assert.Contains("Circuit without modeled conduit", QaFor(report, "2"));

            // Both segments share type and size, so they fold into one takeoff row of two pieces
            // and 50 ft; the estimated circuit adds nothing to the takeoff.
            MaterialTakeoffRow takeoff = Assert.Single(report.Takeoff);
            Assert.Equal(2, takeoff.Quantity);
            Assert.Equal(50, takeoff.TotalLengthFt, 9);
            Assert.Equal(1, report.ProjectHealth.CircuitsModeled);
            // The estimated 67.5 ft outranks the modeled 50 ft as the longest circuit.
            Assert.Equal("LP-1 / 2", report.ProjectHealth.LongestCircuitKey);
            Assert.Equal(90, report.ProjectHealth.ModelHealthScore);

            List<XlsxSheet> sheets = LengthReportWorkbookBuilder.BuildSheets(report, options);
            Assert.Equal(new[] { "Circuit Summary", "Material Takeoff", "QA Report", "Device Detail", "Export Info" }, sheets.Select(s => s.Name));
            Assert.Null(LengthReportWorkbookBuilder.ValidateSheets(sheets, report, options));
            // Rows[0] is the header, so Rows[2] is circuit 2: the lengths it lacks are null and
            // its 67.5 ft estimate fills two columns.
            object[] row2 = sheets[0].Rows[2];
            Assert.Equal(new object[] { "LP-1", "2", "", 1, null, null, 67.5, 67.5, "Estimated A-B", "Medium", null, 75, null }, row2);
        }

        [Fact]
        public void ConduitIsSplitAcrossCircuitsJoinedOnNormalizedKeysAndOrphansOnlyReachTakeoff()
        {
            // The third circuit number uses an en dash, while segment 11 writes the same range
            // with a hyphen and spaces.
            var circuits = new[] { Circuit("P2", "3"), Circuit("P2", "4"), Circuit("P2", "22\u201324") };
            var segments = new[]
            {
                Seg(10, "P2", "3,4", 10),                                                     // shared by two circuits
                Seg(11, "P2", "22 - 24", 8),                                                  // hyphen/space vs en dash
                Seg(12, "P9", "7", 6),                                                        // matches no circuit
                Seg(13, "P2", "3", 100),                                                      // non-primary design option
                Seg(14, "P2", null, 4),                                                       // no circuit value
            };
            // This marks segment 13, whose 100 ft then counts toward no circuit and no takeoff,
            // only toward a QA finding.
            segments[3].InNonPrimaryDesignOption = true;

            LengthReportResult report = LengthCalculator.BuildReport(circuits, segments, new LengthReportOptions());

            Assert.Equal(new[] { "3", "4", "22\u201324" }, report.Records.Select(r => r.CircuitNumber));
            // Segment 10's 10 ft is split evenly between circuits 3 and 4. Segment 11's 8 ft
            // reaches the en-dash circuit only through key normalization, which
            // JoinNormalizedMatches counts once.
            Assert.Equal(new[] { 5.0, 5.0, 8.0 }, report.Records.Select(r => r.PhysicalLengthFt));
            Assert.True(report.Records[0].SharedConduitSplit);
            Assert.Equal(100 - HealthScoreEngine.DeductSharedConduit, report.Records[0].HealthScore);
            Assert.False(report.Records[2].SharedConduitSplit);
            Assert.Equal(1, report.JoinNormalizedMatches);
            // Four of the five segments are counted, all but the design-option one. Their 10 + 8 +
            // 6 + 4 = 28 ft all reach the takeoff, including the unmatched and circuitless
            // segments that no record receives.
            Assert.Equal(4, report.ConduitElementsCounted);
            Assert.Equal(28, report.Takeoff.Sum(t => t.TotalLengthFt), 9);
            Assert.Equal(28, report.ProjectHealth.TotalConduitFt, 9);

            var orphan = Assert.Single(report.QaFindings, f => f.Category == "Unassigned circuit");   // "22 - 24" joined, so not an orphan
            Assert.Equal("P9", orphan.PanelName);
            Assert.DoesNotContain(report.Records, r => r.PanelName == "P9");
            Assert.Equal(13, Assert.Single(report.QaFindings, f => f.Category == "Design option").ElementIdValue);
            Assert.Equal(14, Assert.Single(report.QaFindings, f => f.Category == "Conduit without circuit").ElementIdValue);
            Assert.Single(report.QaFindings, f => f.Category == "Shared conduit split");
        }

        [Fact]
        public void AMultiPoleCircuitTakesTheConduitTaggedWithItsWholeNumber()
        {
            // The circuit number "1,3" matches the segment's "1,3" whole, so the 12 ft is not
            // split and no unassigned finding is raised.
            LengthReportResult report = LengthCalculator.BuildReport(
                new[] { Circuit("LP-1", "1,3") }, new[] { Seg(20, "LP-1", "1,3", 12) }, new LengthReportOptions());

            Assert.Equal(12, Assert.Single(report.Records).PhysicalLengthFt, 9);
            Assert.DoesNotContain(report.QaFindings, f => f.Category == "Unassigned circuit");
        }

        [Fact]
        public void LengthLadderFiltersAndHealthDeductions()
        {
            // Circuit 1's estimate would be 50 × 1.15 + 10 = 67.5 ft; its electrical length of 80
            // is used instead.
            CircuitInfo electrical = Located(Circuit("P3", "1"), 30, 40);
            electrical.ElectricalLengthFt = 80;
            var circuits = new[]
            {
                electrical,                                            // electrical beats the estimate
                Circuit("P3", "2", devices: 0, hasPanel: false),       // nothing at all
                Located(Circuit("P3", "3", devices: 0), 3, 4),         // estimate, no devices
                Circuit("P3", "9"),                                    // outside the circuit range
                Circuit("Other", "1"),                                 // outside the panel filter
            };
            // The panel filter "p3" keeps P3, so it ignores case, and drops Other; "1-3" keeps 1,
            // 2 and 3 and drops 9. No allowance is set, so the defaults give the 1.15 and + 10
            // used below.
            var options = new LengthReportOptions { PanelNames = new List<string> { "p3" }, CircuitFilterText = "1-3" };

            // A null segment list is accepted, and no circuit gets modeled conduit.
            LengthReportResult report = LengthCalculator.BuildReport(circuits, null, options);

            Assert.Equal(new[] { "1", "2", "3" }, report.Records.Select(r => r.CircuitNumber));
            CircuitLengthRecord r1 = report.Records[0], r2 = report.Records[1], r3 = report.Records[2];
            Assert.Equal((LengthSource.ElectricalCircuit, LengthConfidence.Medium, 80.0), (r1.Source, r1.Confidence, r1.FinalLengthFt));
            Assert.Equal((LengthSource.None, LengthConfidence.Low, 0.0), (r2.Source, r2.Confidence, r2.FinalLengthFt));
            // Circuit 3 is estimated like circuit 2 of the first test but has no devices, and its
            // confidence drops to Low instead of Medium.
            Assert.Equal((LengthSource.EstimatedAtoB, LengthConfidence.Low), (r3.Source, r3.Confidence));
            // (3, 4) is 5 ft, so 5 × 1.15 + 10 = 15.75 ft.
            Assert.Equal(5 * 1.15 + 10, r3.FinalLengthFt, 9);

            Assert.Equal(100, r1.HealthScore);
            Assert.Equal(0, r2.HealthScore);   // -40 panel, -50 no length, -15 no devices, clamped
            Assert.Equal(100 - HealthScoreEngine.DeductEstimatedOnly - HealthScoreEngine.DeductNoDevices, r3.HealthScore);
            Assert.Contains("Circuit without panel", QaFor(report, "2"));
            Assert.Contains("Missing geometry", QaFor(report, "2"));
        }
    }
}
