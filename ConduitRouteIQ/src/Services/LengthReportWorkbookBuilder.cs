/*
 * Turns a computed length report into an ordered list of named worksheets, each a header row
 * followed by rows of mixed text, numbers and blank cells, and checks a built list against the
 * report before saving. BuildSheets picks the optional sheets from the options and adds the audit
 * sheet last; ValidateSheets relies on those exact sheet names and on the summary and detail
 * sheets each having exactly one header row. StatusText, SourceText and ConfidenceText map report
 * values to the labels used in cells and tallies, and the rounding helpers hold numbers to one or
 * two decimals.
 */
using System.Collections.Generic;
using System.Globalization;
using ConduitRouteIQ.Core.LengthReporting;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Builds the report's worksheets — the human-readable presentation of a computed
    /// <see cref="LengthReportResult"/> — and validates built sheet sets. Kept
    /// pure (no Revit API) so workbook structure tests can run headless. Sheets honor the
    /// export toggles: Circuit Summary / Material Takeoff / QA Report / Device Detail, plus
    /// an always-present Export Info audit sheet.
    /// </summary>
    public static class LengthReportWorkbookBuilder
    {
        /// <summary>Build the ordered worksheet set for a report.</summary>
        public static List<XlsxSheet> BuildSheets(LengthReportResult report, LengthReportOptions options)
        {
            // A null report is the only argument that throws; null options fall back to a default
            // options object whose toggles then decide which sheets appear.
            if (report == null) throw new System.ArgumentNullException("report");
            if (options == null) options = new LengthReportOptions();
            var sheets = new List<XlsxSheet>();

            if (options.ExportCircuitSummary)
                sheets.Add(BuildCircuitSummary(report));
            if (options.ExportMaterialTakeoff)
                sheets.Add(BuildTakeoff(report));
            if (options.ExportQaReport)
                sheets.Add(BuildQaSheet(report));
            if (options.ExportDeviceDetail)
                sheets.Add(BuildDeviceDetail(report));
            if (sheets.Count == 0)
                sheets.Add(BuildCircuitSummary(report)); // never produce an empty workbook

            // Export Info is appended after the fallback, so the smallest possible workbook is
            // Circuit Summary followed by Export Info.
            sheets.Add(BuildExportInfo(report, options));
            return sheets;
        }

        private static XlsxSheet BuildCircuitSummary(LengthReportResult report)
        {
            var sheet = new XlsxSheet("Circuit Summary");
            // Thirteen widths, one per header column below, in the same order.
            sheet.ColumnWidths = new double[] { 14, 10, 32, 12, 16, 16, 16, 14, 18, 12, 14, 12, 44 };
            sheet.AddRow("Panel", "Circuit", "Description", "Device Count",
                "Physical Length (ft)", "Electrical Length (ft)", "Estimated Length (ft)",
                "Selected Length (ft)", "Length Source", "Confidence",
                "Route Efficiency (%)", "Health Score", "Notes");
            foreach (CircuitLengthRecord r in report.Records)
            {
                // Lengths of zero or less and a route efficiency of zero or less become blank
                // cells; device count and health score are written as they are, zero included.
                sheet.AddRow(
                    r.PanelName, r.CircuitNumber, r.Description, r.DeviceCount,
                    LengthCell(r.PhysicalLengthFt), LengthCell(r.ElectricalLengthFt), LengthCell(r.EstimatedLengthFt),
                    LengthCell(r.FinalLengthFt), SourceText(r.Source), ConfidenceText(r.Confidence),
                    r.RouteEfficiencyPercent > 0 ? (object)Round1(r.RouteEfficiencyPercent) : null,
                    r.HealthScore, r.Notes);
            }
            return sheet;
        }

        private static XlsxSheet BuildTakeoff(LengthReportResult report)
        {
            var sheet = new XlsxSheet("Material Takeoff");
            sheet.ColumnWidths = new double[] { 36, 14, 10, 16 };
            sheet.AddRow("Material", "Trade Size", "Pieces", "Total Length (ft)");
            foreach (MaterialTakeoffRow row in report.Takeoff)
            {
                // Pieces is written unrounded; only the total length is rounded to two decimals.
                sheet.AddRow(row.Material, row.Size, row.Quantity, Round2(row.TotalLengthFt));
            }
            return sheet;
        }

        private static XlsxSheet BuildQaSheet(LengthReportResult report)
        {
            var sheet = new XlsxSheet("QA Report");
            sheet.ColumnWidths = new double[] { 30, 16, 12, 14, 84 };
            // Only the first row, the PROJECT HEALTH title, is marked as header; the findings
            // table header further down is an ordinary row.
            sheet.HeaderRowCount = 1;

            // Project health block + analysis rankings.
            ProjectHealthSummary h = report.ProjectHealth ?? new ProjectHealthSummary();
            // When the report has no health summary, these rows come from a default-constructed
            // one instead of failing.
            sheet.AddRow("PROJECT HEALTH");
            sheet.AddRow("Model Health Score (0-100)", h.ModelHealthScore);
            sheet.AddRow("Circuits reported", h.CircuitsTotal);
            sheet.AddRow("Modeled", h.CircuitsModeled, PercentText(h.ModeledPercent));
            sheet.AddRow("Estimated only", h.CircuitsEstimatedOnly, PercentText(h.EstimatedPercent));
            sheet.AddRow("Missing (no length)", h.CircuitsMissing, PercentText(h.MissingPercent));
            sheet.AddRow("Total installed conduit (ft)", Round2(h.TotalConduitFt));
            sheet.AddRow("Longest circuit", h.LongestCircuitKey, LengthCell(h.LongestCircuitFt));
            // The third cell is blank when the count is zero; 42 prints as "42 devices".
            sheet.AddRow("Most loaded panel", h.MostLoadedPanel, h.MostLoadedPanelDevices > 0 ? h.MostLoadedPanelDevices + " devices" : null);
            sheet.AddRow("QA issues", h.QaIssueCount);
            // A single null cell gives an empty spacer row between blocks.
            sheet.AddRow((object)null);

            AppendTopList(sheet, "TOP 10 LONGEST CIRCUITS", report.TopLongestCircuits, "ft");
            AppendTopList(sheet, "TOP 10 LONGEST CONDUIT RUNS", report.TopLongestRuns, "ft");
            AppendTopList(sheet, "TOP 10 LARGEST PANELS (BY DEVICES)", report.TopLargestPanels, "devices");

            // Scope + option provenance (audit trail of exactly what was analyzed).
            ReportMetadata info = report.Metadata;
            // Unlike Export Info, this block is left out entirely when the report has no metadata.
            if (info != null)
            {
                sheet.AddRow("REPORT INFO");
                sheet.AddRow("Model", info.ModelTitle);
                // DateTime.MinValue is treated as "not set" and left blank; any other value is
                // written as sortable invariant-culture text.
                sheet.AddRow("Generated (UTC)", info.GeneratedUtc == System.DateTime.MinValue
                    ? null
                    : info.GeneratedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sheet.AddRow("Tool", info.ToolVersion);
                sheet.AddRow("Scope", info.ScopeDescription);
                sheet.AddRow("Options", info.OptionsSnapshot);
                sheet.AddRow((object)null);
            }

            sheet.AddRow("Category", "Panel", "Circuit", "Element Id", "Detail");
            foreach (QaFinding f in report.QaFindings)
            {
                // An element id of 0 leaves the cell blank instead of showing a false id.
                sheet.AddRow(f.Category, f.PanelName, f.CircuitNumber,
                    f.ElementIdValue != 0 ? (object)f.ElementIdValue : null, f.Message);
            }
            // A placeholder row keeps the findings table from looking truncated when there are no
            // findings.
            if (report.QaFindings.Count == 0)
                sheet.AddRow("(none)", null, null, null, "No QA findings for the selected scope and filters.");
            return sheet;
        }

        private static void AppendTopList(XlsxSheet sheet, string title, List<TopListEntry> entries, string unit)
        {
            if (entries == null || entries.Count == 0) return;   // never emit empty boards
            sheet.AddRow(title);
            // Rows are numbered "1.", "2.", … with the value rounded to one decimal and the unit
            // appended, e.g. 87.25 with "ft" gives "87.3 ft"; the number is turned into text in
            // the current culture.
            for (int i = 0; i < entries.Count; i++)
                sheet.AddRow((i + 1) + ".", entries[i].Label, Round1(entries[i].Value) + " " + unit);
            sheet.AddRow((object)null);
        }

        private static XlsxSheet BuildDeviceDetail(LengthReportResult report)
        {
            var sheet = new XlsxSheet("Device Detail");
            sheet.ColumnWidths = new double[] { 14, 10, 40, 14, 16, 26 };
            sheet.AddRow("Panel", "Circuit", "Device", "Element Id", "Distance (ft)", "Calculation Method");
            foreach (DeviceDetailRecord d in report.DeviceDetails)
            {
                // Zero element ids and non-positive distances become blank cells.
                sheet.AddRow(d.PanelName, d.CircuitNumber, d.DeviceName,
                    d.ElementIdValue != 0 ? (object)d.ElementIdValue : null,
                    d.DistanceFt > 0 ? (object)Round2(d.DistanceFt) : null,
                    d.CalculationMethod);
            }
            // This placeholder is the single data row that ValidateSheets expects when there are
            // no devices.
            if (report.DeviceDetails.Count == 0)
                sheet.AddRow(null, null, "(no devices in the selected scope and filters)", null, null, null);
            return sheet;
        }

        /// <summary>Always-present audit sheet: scope, options, linked sources, counts, timestamp.</summary>
        private static XlsxSheet BuildExportInfo(LengthReportResult report, LengthReportOptions options)
        {
            var sheet = new XlsxSheet("Export Info");
            sheet.ColumnWidths = new double[] { 30, 90 };

            ReportMetadata info = report.Metadata ?? new ReportMetadata();
            ProjectHealthSummary health = report.ProjectHealth ?? new ProjectHealthSummary();

            // Status tallies from the shared 4-band classifier (StatusText): 'Modeled',
            // 'Electrical only', 'Estimated only', otherwise 'Missing'.
            int modeled = 0, electricalOnly = 0, estimatedOnly = 0, missing = 0;
            int devices = report.DeviceDetails.Count;
            // Link names are de-duplicated case-insensitively and kept sorted, so "Elec" and
            // "ELEC" appear once.
            var links = new SortedSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
            foreach (CircuitLengthRecord r in report.Records)
            {
                // Tallies use StatusText, the same classifier exposed publicly, so these counts
                // agree with any other status shown for a record.
                switch (StatusText(r))
                {
                    case "Modeled": modeled++; break;
                    case "Electrical only": electricalOnly++; break;
                    case "Estimated only": estimatedOnly++; break;
                    default: missing++; break;
                }
                if (!string.IsNullOrEmpty(r.SourceLinkName)) links.Add(r.SourceLinkName);
            }

            sheet.AddRow("EXPORT METADATA");
            sheet.AddRow("Document", info.ModelTitle);
            sheet.AddRow("Generated (UTC)", info.GeneratedUtc == System.DateTime.MinValue
                ? null
                : info.GeneratedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sheet.AddRow("Plugin", info.ToolVersion);
            sheet.AddRow("Scope", info.ScopeDescription);
            sheet.AddRow("Options", info.OptionsSnapshot);
            // A null or empty panel list reads "All"; otherwise names are joined in the order
            // given.
            sheet.AddRow("Selected panels", options.PanelNames == null || options.PanelNames.Count == 0
                ? "All" : string.Join(", ", options.PanelNames));
            sheet.AddRow("Selected circuits", DescribeCircuitSelection(options));
            sheet.AddRow("Linked sources", links.Count == 0 ? "(none)" : string.Join("; ", links));
            sheet.AddRow("Circuit rows", report.Records.Count);
            sheet.AddRow("Device rows", devices);
            sheet.AddRow("Conduit elements", report.ConduitElementsCounted);
            sheet.AddRow("Modeled circuits", modeled);
            sheet.AddRow("Electrical-only circuits", electricalOnly);
            sheet.AddRow("Estimated-only circuits", estimatedOnly);
            sheet.AddRow("Missing (no length)", missing);
            sheet.AddRow("Model health score", health.ModelHealthScore);
            return sheet;
        }

        /// <summary>
        /// Combines explicit circuit numbers with free-text ranges, e.g. numbers 1 and 3 plus text
        /// " 5-9 " gives "1, 3 + ranges: 5-9"; neither gives "All".
        /// </summary>
        private static string DescribeCircuitSelection(LengthReportOptions options)
        {
            bool hasSet = options.SelectedCircuitNumbers != null && options.SelectedCircuitNumbers.Count > 0;
            bool hasText = !string.IsNullOrWhiteSpace(options.CircuitFilterText);
            if (!hasSet && !hasText) return "All";
            string set = hasSet ? string.Join(", ", options.SelectedCircuitNumbers) : null;
            string text = hasText ? ("ranges: " + options.CircuitFilterText.Trim()) : null;
            if (set != null && text != null) return set + " + " + text;
            return set ?? text;
        }

        /// <summary>The status band for one circuit record: Modeled, Electrical only,
        /// Estimated only or Missing.</summary>
        public static string StatusText(CircuitLengthRecord r)
        {
            // Bands are checked in priority order: modeled conduit with positive physical length
            // wins even when electrical or estimated lengths exist, while modeled conduit with
            // zero physical length falls through to the later bands.
            if (r == null) return "Missing";
            if (r.HasModeledConduit && r.PhysicalLengthFt > 0) return "Modeled";
            if (r.ElectricalLengthFt > 0) return "Electrical only";
            if (r.EstimatedLengthFt > 0) return "Estimated only";
            return "Missing";
        }

        /// <summary>
        /// Validate a built workbook structure for the save flow: Export Info must be present,
        /// and the Circuit Summary / Device Detail row counts must match the report. Returns a
        /// short diagnostic string, or null when the package is sound.
        /// </summary>
        public static string ValidateSheets(List<XlsxSheet> sheets, LengthReportResult report, LengthReportOptions options)
        {
            if (sheets == null || sheets.Count == 0) return "No sheets were produced.";
            var byName = new Dictionary<string, XlsxSheet>(System.StringComparer.CurrentCultureIgnoreCase);
            // Names compare case-insensitively and the first sheet with a given name wins; null
            // entries are skipped.
            foreach (XlsxSheet s in sheets) if (s != null && !byName.ContainsKey(s.Name)) byName[s.Name] = s;
            if (!byName.ContainsKey("Export Info")) return "Export Info sheet is missing.";
            if (options.ExportCircuitSummary)
            {
                XlsxSheet cs;
                if (!byName.TryGetValue("Circuit Summary", out cs)) return "Circuit Summary sheet is missing.";
                // Subtracts the one header row; Circuit Summary has no placeholder row, so an
                // empty report expects zero data rows.
                int data = System.Math.Max(0, cs.Rows.Count - 1);
                if (data != report.Records.Count)
                    return "Circuit Summary has " + data + " data row(s) but the report contains " + report.Records.Count + " circuit(s).";
            }
            if (options.ExportDeviceDetail)
            {
                XlsxSheet dd;
                if (!byName.TryGetValue("Device Detail", out dd)) return "Device Detail sheet is missing.";
                int data = System.Math.Max(0, dd.Rows.Count - 1);
                int expected = report.DeviceDetails.Count > 0 ? report.DeviceDetails.Count : 1; // empty → placeholder row
                if (data != expected)
                    return "Device Detail has " + data + " data row(s) but the report contains " + report.DeviceDetails.Count + " device row(s).";
            }
            // Null signals that every check passed.
            return null;
        }

        /// <summary>
        /// Numeric length cells (null = blank for non-positive lengths): a Missing circuit's
        /// "0 ft" reading as a real number misled field planning. Blank instead.
        /// </summary>
        private static object LengthCell(double feet)
        {
            return feet > 0 ? (object)Round2(feet) : null;
        }

        /// <summary>
        /// AwayFromZero rounds 0.125 to 0.13, where the default banker's rounding would give 0.12.
        /// </summary>
        private static double Round2(double v) { return System.Math.Round(v, 2, System.MidpointRounding.AwayFromZero); }
        private static double Round1(double v) { return System.Math.Round(v, 1, System.MidpointRounding.AwayFromZero); }
        /// <summary>
        /// One optional decimal in invariant culture, e.g. 12.34 gives "12.3%" and 50 gives "50%".
        /// </summary>
        private static string PercentText(double pct) { return pct.ToString("0.#", CultureInfo.InvariantCulture) + "%"; }

        /// <summary>
        /// Any value other than the three named sources maps to "Missing".
        /// </summary>
        public static string SourceText(LengthSource source)
        {
            switch (source)
            {
                case LengthSource.PhysicalConduit: return "Modeled Conduit";
                case LengthSource.ElectricalCircuit: return "Electrical Circuit";
                case LengthSource.EstimatedAtoB: return "Estimated A-B";
                default: return "Missing";
            }
        }

        /// <summary>
        /// Anything other than High or Medium, including undefined enum values, reads as "Low".
        /// </summary>
        public static string ConfidenceText(LengthConfidence confidence)
        {
            switch (confidence)
            {
                case LengthConfidence.High: return "High";
                case LengthConfidence.Medium: return "Medium";
                default: return "Low";
            }
        }
    }
}
