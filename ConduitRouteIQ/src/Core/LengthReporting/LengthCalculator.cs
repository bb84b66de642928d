using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ConduitRouteIQ.Core.LengthReporting
{
    /// <summary>
    /// Pure calculation layer for the Circuit Length Report.
    /// Merges the Revit-computed circuit list (<see cref="CircuitInfo"/>) with
    /// the modeled conduit segments (<see cref="ConduitSegmentInfo"/>) into
    /// report records, the material takeoff, and the QA findings.
    ///
    /// This class touches no Revit objects, so it is runnable (and testable)
    /// outside the Revit process.
    /// </summary>
    public static class LengthCalculator
    {
        // ===== QA category names =====

        private const string QaUnassignedCircuit  = "Unassigned circuit";
        private const string QaMissingPanel       = "Circuit without panel";
        private const string QaConduitNoCircuit   = "Conduit without circuit";
        private const string QaNoModeledConduit   = "Circuit without modeled conduit";
        private const string QaEstimatedOnly      = "Estimated-only circuit";
        private const string QaMissingGeometry    = "Missing geometry";
        private const string QaSharedConduit      = "Shared conduit split";
        private const string QaDuplicateConduit   = "Duplicate conduit";
        private const string QaTinySegment        = "Tiny conduit segment";
        private const string QaDesignOption       = "Design option";
        private const string QaInefficientRoute   = "Inefficient route";

        /// <summary>Conduit segments shorter than this are flagged (data-entry / nick-length check).</summary>
        public const double TinySegmentThresholdFt = 0.05;

        /// <summary>
        /// Attribution-key separator — Unit Separator (U+001F).
        /// </summary>
        private const char KeySeparator = '\u001F';

        /// <summary>Cap on per-circuit join-failure QA findings, so a model-wide join gap can't flood the report.</summary>
        private const int MaxJoinQaFindings = 15;

        /// <summary>
        /// Splits a circuit filter string into individual circuit identifiers.
        /// Tokens are separated by commas or semicolons. Each "N-M" token with
        /// numeric endpoints is expanded into its range; any other token is kept
        /// as-is (for letter circuits like "A-1"). Tokens are trimmed; empties are
        /// dropped; the result is case-insensitive-deduplicated. Returns null
        /// when nothing remains.
        /// </summary>
        public static HashSet<string> ParseCircuitFilter(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] tokens = text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in tokens)
            {
                string token = raw.Trim();
                if (token.Length == 0)
                    continue;

                // Look for a single hyphen that separates two numeric endpoints.
                // Strictly a digit, hyphen, digit pattern; anything else is a literal.
                int hyphen = token.IndexOf('-');
                if (hyphen > 0 && hyphen < token.Length - 1)
                {
                    string left = token.Substring(0, hyphen).Trim();
                    string right = token.Substring(hyphen + 1).Trim();

                    int start;
                    int end;
                    bool leftNum = int.TryParse(left, NumberStyles.Integer, CultureInfo.InvariantCulture, out start);
                    bool rightNum = int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out end);

                    if (leftNum && rightNum)
                    {
                        if (end < start)
                        {
                            int swap = start;
                            start = end;
                            end = swap;
                        }
                        // Safety cap: a malformed range should never balloon the
                        // filter set into hundreds of thousands of entries.
                        if (end - start > 10000)
                            end = start + 10000;

                        for (int i = start; i <= end; i++)
                            result.Add(i.ToString(CultureInfo.InvariantCulture));
                        continue; // range token consumed.
                    }
                }

                // Plain token, letter circuit, number-with-letter (e.g. "69-A"
                // splits by hyphen with non-numeric right side) — keep as-is.
                result.Add(token);
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Tests whether a circuit number string matches the parsed filter
        /// set. A circuit string can list several circuits, e.g. "14,16".
        /// A filter of {"14"} reports "14" exactly, and also reports "14,16"
        /// as long as one of its constituent IDs is in the filter.
        /// A null filter matches everything. Comparison follows the filter's comparer.
        /// </summary>
        public static bool CircuitMatchesFilter(string circuitNumber, HashSet<string> filter)
        {
            if (filter == null)
                return true; // no filter → match everything

            if (string.IsNullOrWhiteSpace(circuitNumber))
                return false;

            string trimmed = circuitNumber.Trim();

            // Direct hit on the whole string (the common "selective" path).
            if (filter.Contains(trimmed))
                return true;

            // Split the circuit string into its constituent legs
            // and accept the record if ANY of its legs is in the filter set.
            string[] legs = trimmed.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < legs.Length; i++)
            {
                string leg = legs[i].Trim();
                if (filter.Contains(leg))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the final circuit-number filter from the report options.
        /// The free-form text (<see cref="LengthReportOptions.CircuitFilterText"/>)
        /// is always honored and is expanded through <see cref="ParseCircuitFilter"/>
        /// so ranges like "10-50" work. When the options carry an explicit selected
        /// set (<see cref="LengthReportOptions.SelectedCircuitNumbers"/>), those values
        /// are added to the filter as trimmed entries. Returns null when no filter
        /// applies (report everything).
        /// </summary>
        public static HashSet<string> BuildCircuitFilter(LengthReportOptions options)
        {
            if (options == null)
                return null;

            HashSet<string> filter = ParseCircuitFilter(options.CircuitFilterText);

            if (options.SelectedCircuitNumbers != null && options.SelectedCircuitNumbers.Count > 0)
            {
                HashSet<string> merged = filter ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string selected in options.SelectedCircuitNumbers)
                {
                    if (!string.IsNullOrWhiteSpace(selected))
                        merged.Add(selected.Trim());
                }
                return merged.Count > 0 ? merged : null;
            }

            return filter;
        }

        /// <summary>True when the panel passes the optional panel filter (or no filter is set).</summary>
        public static bool PanelMatchesFilter(string panelName, ICollection<string> panelFilter)
        {
            if (panelFilter == null || panelFilter.Count == 0)
                return true;
            if (string.IsNullOrWhiteSpace(panelName))
                return false;
            foreach (string name in panelFilter)
            {
                if (string.Equals(name, panelName.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The calculation engine. No Revit API calls — safe to unit-test standalone.
        /// Scope is honored at the Revit-collection stage, so this method always
        /// builds the full report from whatever inputs it is given.
        /// </summary>
        public static LengthReportResult BuildReport(
            IList<CircuitInfo> circuits,
            IList<ConduitSegmentInfo> segments,
            LengthReportOptions options)
        {
            if (options == null)
                options = new LengthReportOptions();

            LengthReportResult result = new LengthReportResult();
            IList<CircuitInfo> circuitList = circuits ?? new List<CircuitInfo>();
            IList<ConduitSegmentInfo> segList = segments ?? new List<ConduitSegmentInfo>();

            // Explicit circuit selection narrows the report — but only when
            // a filter actually applies. Otherwise all circuits are reported.
            HashSet<string> circuitFilter = BuildCircuitFilter(options);

            // ---------------------------------------------------------------
            // 1. Attribute conduit to circuits. Use a normalized-key lookup map
            // (no tabs/extra whitespace) so circuits and conduit
            // with funny whitespace or en-dash characters still join. The
            // exact key is the Panel/Circuit attribution string; we aggregate
            // by it first (fast dictionary), then resolve circuits by trying
            // the exact key first and falling back to a normalized one.
            // ---------------------------------------------------------------
            Dictionary<string, string> normalizedKeys =
                new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            // Remove non-current design-option segments from the length engine
            // and flag tiny / duplicate segments in QA.
            segList = PreScreenSegments(segList, result.QaFindings);

            Dictionary<string, double> conduitByKey =
                new Dictionary<string, double>(StringComparer.CurrentCultureIgnoreCase);
            HashSet<string> sharedKeys =
                new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            HashSet<string> circuitKeys =
                new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (CircuitInfo c in circuitList)
            {
                if (c != null)
                    circuitKeys.Add(AttributionKey(c.PanelName, c.CircuitNumber));
            }

            foreach (ConduitSegmentInfo seg in segList)
            {
                if (seg == null || seg.LengthFt <= 0)
                    continue;

                result.ConduitElementsCounted++;

                string circuit = seg.CircuitNumber;
                if (string.IsNullOrWhiteSpace(circuit))
                {
                    if (!seg.IsFitting)
                    {
                        result.QaFindings.Add(new QaFinding(QaConduitNoCircuit,
                            seg.PanelName, null, seg.ElementIdValue,
                            "Physical " + DescribeSegment(seg) + " has no circuit value; counted in the takeoff only."));
                    }
                    continue;
                }

                // A conduit can carry several circuits (comma/semicolon list,
                // e.g. "3,4"). Split it so every circuit gets credit.
                // Attribution key is "panel" + SEPARATOR + circuit.
                // Each circuit gets an even share of the conduit's length
                // so a multi-circuit conduit isn't double counted.
                string[] circuitParts = circuitKeys.Contains(AttributionKey(seg.PanelName, circuit))
                    ? new string[] { circuit.Trim() }
                    : SplitCircuitList(circuit);
                double share = seg.LengthFt / circuitParts.Length;
                foreach (string singleCircuit in circuitParts)
                {
                    string key = AttributionKey(seg.PanelName, singleCircuit);
                    double existing;
                    conduitByKey.TryGetValue(key, out existing);
                    conduitByKey[key] = existing + share;
                    if (circuitParts.Length > 1)
                        sharedKeys.Add(key);
                }

                if (circuitParts.Length > 1)
                {
                    result.QaFindings.Add(new QaFinding(QaSharedConduit,
                        seg.PanelName, circuit, seg.ElementIdValue,
                        DescribeSegment(seg) + " serves " + circuitParts.Length
                        + " circuits; its length was split evenly to avoid double counting."));
                }
            }

            // Normalized companion map, built once over every known conduit key.
            foreach (string exactKey in conduitByKey.Keys)
            {
                string normalized = NormalizeJoinKey(exactKey);
                if (!normalizedKeys.ContainsKey(normalized))
                    normalizedKeys[normalized] = exactKey;
            }

            // Track which circuit keys actually matched, for QA.
            HashSet<string> matched = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            // ---------------------------------------------------------------
            // 2. Build one record per eligible circuit.
            // ---------------------------------------------------------------
            foreach (CircuitInfo circuit in circuitList)
            {
                if (circuit == null)
                    continue;
                if (!PanelMatchesFilter(circuit.PanelName, options.PanelNames))
                    continue;
                if (!CircuitMatchesFilter(circuit.CircuitNumber, circuitFilter)
                    && !circuitFilter.Contains((circuit.PanelName ?? string.Empty).Trim() + " / "
                        + (circuit.CircuitNumber ?? string.Empty).Trim()))
                    continue;

                CircuitLengthRecord record = new CircuitLengthRecord
                {
                    PanelName = circuit.PanelName ?? string.Empty,
                    CircuitNumber = circuit.CircuitNumber ?? string.Empty,
                    Description = circuit.Description ?? string.Empty,
                    DeviceCount = circuit.DeviceCount,
                    PanelElementIdValue = circuit.PanelElementIdValue,
                    SystemElementIdValue = circuit.SystemElementIdValue,
                    SourceLinkName = circuit.SourceLinkName
                };

                if (circuit.SourceLinkName != null)
                    AppendNote(record, "Circuit data from link: " + circuit.SourceLinkName + ".");

                string key = AttributionKey(circuit.PanelName, circuit.CircuitNumber);
                matched.Add(key);

                // Exact match first. Formatting-only misses
                // (whitespace, en-dash) fall back to the normalized key.
                double physical = 0;
                if (options.IncludePhysical)
                {
                    if (!conduitByKey.TryGetValue(key, out physical))
                    {
                        physical = 0;
                        string normalized = NormalizeJoinKey(key);
                        string exactMatch;
                        if (normalizedKeys.TryGetValue(normalized, out exactMatch))
                        {
                            conduitByKey.TryGetValue(exactMatch, out physical);
                            key = exactMatch;
                            matched.Add(exactMatch);
                            result.JoinNormalizedMatches++;
                        }
                    }
                }

                if (options.IncludePhysical && physical > 0)
                {
                    record.PhysicalLengthFt = physical;
                    record.HasModeledConduit = physical > 0;
                    record.SharedConduitSplit = sharedKeys.Contains(key);
                }

                // Revit's own electrical-circuit length. Stored as its own value;
                // the final length selection decides which tier wins.
                if (options.IncludeCircuit)
                {
                    record.ElectricalLengthFt = circuit.ElectricalLengthFt > 0
                        ? circuit.ElectricalLengthFt
                        : 0;
                }

                if (options.IncludeEstimated)
                {
                    // Compute the allowance-based estimate independently;
                    // it does not overwrite a physical or electrical length.
                    record.EstimatedLengthFt = EstimatedLengthCalculator.EstimateCircuit(
                        circuit, options.AllowancePercent, options.AllowanceFlatFt);
                }

                SelectFinalLength(record);

                // Inefficient route: the modeled path is much longer than the
                // straight-line distance between its end devices.
                if (record.HasModeledConduit && circuit.StraightLineFt > 0)
                {
                    record.RouteEfficiencyPercent = HealthScoreEngine.RouteEfficiency(
                        circuit.StraightLineFt, record.PhysicalLengthFt);
                    if (record.RouteEfficiencyPercent > 0 && record.RouteEfficiencyPercent < HealthScoreEngine.InefficientRouteThresholdPercent)
                    {
                        AppendNote(record,
                            "Inefficient route (" + record.RouteEfficiencyPercent.ToString("0", CultureInfo.InvariantCulture)
                            + "% of straight line).");
                        result.QaFindings.Add(new QaFinding(QaInefficientRoute,
                            record.PanelName, record.CircuitNumber, 0,
                            "Installed length is " + record.PhysicalLengthFt.ToString("0.#", CultureInfo.InvariantCulture)
                            + " ft vs " + circuit.StraightLineFt.ToString("0.#", CultureInfo.InvariantCulture)
                            + " ft straight-line (" + record.RouteEfficiencyPercent.ToString("0", CultureInfo.InvariantCulture) + "%)."));
                    }
                }

                if (circuit.IsLikelyFeeder)
                    AppendNote(record, "Panel feeder / transformer circuit.");

                // ---- Project Health (per-circuit review score) ----
                HealthScoreEngine.ScoreCircuit(record, circuit);

                AddCircuitQa(result, circuit, record);
                result.Records.Add(record);

                foreach (DeviceDetailRecord device in circuit.Devices)
                {
                    if (device != null)
                        result.DeviceDetails.Add(device);
                }
            }

            // ---------------------------------------------------------------
            // 3. Physical conduit whose Panel/Circuit parameters match NO
            // ElectricalSystem row — the join failed. Flag the join break.
            // ---------------------------------------------------------------
            foreach (KeyValuePair<string, double> kv in conduitByKey)
            {
                if (matched.Contains(kv.Key))
                    continue;
                string orphanPanel, orphanCircuit;
                SplitAttributionKey(kv.Key, out orphanPanel, out orphanCircuit);
                if (!PanelMatchesFilter(orphanPanel, options.PanelNames))
                    continue;
                if (!CircuitMatchesFilter(orphanCircuit, circuitFilter))
                    continue;
                if (!options.IncludePhysical)
                    continue;

                result.QaFindings.Add(new QaFinding(QaUnassignedCircuit,
                    orphanPanel, orphanCircuit, 0,
                    "Conduit totaling " + kv.Value.ToString("0.#", CultureInfo.InvariantCulture)
                    + " ft is tagged panel \"" + orphanPanel + "\" / circuit \"" + orphanCircuit
                    + "\" but matches no ElectricalSystem. Counted in the Material Takeoff only."));
            }

            // ---------------------------------------------------------------
            // 4. Material takeoff over the screened segment set.
            // ---------------------------------------------------------------
            result.Takeoff.AddRange(BuildTakeoff(segList));

            // Sort records: panel, then circuit number (numeric-aware;
            // lists sort by their first circuit).
            result.Records.Sort(CompareRecords);
            result.CircuitsReported = result.Records.Count;

            foreach (CircuitLengthRecord rec in result.Records)
            {
                if (rec.Source == LengthSource.EstimatedAtoB)
                    result.EstimatedOnlyCircuits++;
            }

            // Join-failure QA: every circuit that produced no modeled conduit is a
            // join break. Its finding (capped) gets the panel + circuit key and why
            // it didn't match.
            int joinQaEmitted = 0;
            foreach (CircuitLengthRecord rec in result.Records)
            {
                if (rec.HasModeledConduit)
                {
                    result.JoinMatchedCircuits++;
                    continue;
                }

                result.JoinUnmatchedCircuits++;

                if (!options.IncludePhysical || conduitByKey.Count == 0 || joinQaEmitted >= MaxJoinQaFindings)
                    continue;
                joinQaEmitted++;

                string failedKey = rec.PanelName + " / " + rec.CircuitNumber;
                result.QaFindings.Find(f => f.Category == QaNoModeledConduit
                    && f.PanelName == rec.PanelName && f.CircuitNumber == rec.CircuitNumber).Message =
                    "Join failed. Circuit key \"" + failedKey + "\" (normalized \""
                    + NormalizeJoinKey(failedKey)
                    + "\") matched no conduit Panel/Circuit parameter pair, exact or normalized. "
                    + "Reason: no conduit carries these parameter values.";
            }

            // Sort device details: panel, circuit, device name.
            result.DeviceDetails.Sort(CompareDeviceDetails);

            // ---------------------------------------------------------------
            // 5. Project summary, Top 10 lists, and the per-model Project
            // Health rollup. The model score is computed AFTER the circuit QA
            // findings exist so health ties to the same checks the grids show.
            // ---------------------------------------------------------------
            BuildProjectHealth(result, circuitList, segList);
            BuildTopLists(result, circuitList, segList);

            return result;
        }

        private static void BuildProjectHealth(
            LengthReportResult result,
            IList<CircuitInfo> circuits,
            IList<ConduitSegmentInfo> segments)
        {
            ProjectHealthSummary health = result.ProjectHealth;
            health.CircuitsTotal = result.Records.Count;

            foreach (CircuitLengthRecord rec in result.Records)
            {
                if (rec.HasModeledConduit)
                    health.CircuitsModeled++;
                else if (rec.Source == LengthSource.EstimatedAtoB || rec.Source == LengthSource.ElectricalCircuit)
                    health.CircuitsEstimatedOnly++;
                else
                    health.CircuitsMissing++;

                if (rec.FinalLengthFt > health.LongestCircuitFt)
                {
                    health.LongestCircuitFt = rec.FinalLengthFt;
                    health.LongestCircuitKey = rec.PanelName + " / " + rec.CircuitNumber;
                }
            }

            if (health.CircuitsTotal > 0)
            {
                health.ModeledPercent = 100.0 * health.CircuitsModeled / health.CircuitsTotal;
                health.EstimatedPercent = 100.0 * health.CircuitsEstimatedOnly / health.CircuitsTotal;
                health.MissingPercent = 100.0 * health.CircuitsMissing / health.CircuitsTotal;
            }

            foreach (ConduitSegmentInfo seg in segments)
            {
                if (seg != null && seg.LengthFt > 0)
                    health.TotalConduitFt += seg.LengthFt;
            }

            // Most loaded panel == most connected devices across its circuits.
            Dictionary<string, int> panelLoad = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (CircuitInfo c in circuits)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.PanelName))
                    continue;
                int existing;
                panelLoad.TryGetValue(c.PanelName, out existing);
                panelLoad[c.PanelName] = existing + c.DeviceCount;
            }
            foreach (KeyValuePair<string, int> kv in panelLoad)
            {
                if (kv.Value > health.MostLoadedPanelDevices)
                {
                    health.MostLoadedPanelDevices = kv.Value;
                    health.MostLoadedPanel = kv.Key;
                }
            }

            health.QaIssueCount = result.QaFindings.Count;
            health.ModelHealthScore = HealthScoreEngine.ScoreProject(result.Records, result.QaFindings);
        }

        private static void BuildTopLists(
            LengthReportResult result,
            IList<CircuitInfo> circuits,
            IList<ConduitSegmentInfo> segments)
        {
            // Top longest circuits.
            List<CircuitLengthRecord> byLength = new List<CircuitLengthRecord>(result.Records);
            byLength.Sort(delegate(CircuitLengthRecord a, CircuitLengthRecord b)
            {
                return b.FinalLengthFt.CompareTo(a.FinalLengthFt);
            });
            for (int i = 0; i < byLength.Count && i < 10; i++)
            {
                if (byLength[i].FinalLengthFt <= 0)
                    break;
                result.TopLongestCircuits.Add(new TopListEntry(
                    byLength[i].PanelName + " / " + byLength[i].CircuitNumber, byLength[i].FinalLengthFt));
            }

            // Top longest individual conduit runs.
            List<ConduitSegmentInfo> runsByLength = new List<ConduitSegmentInfo>();
            foreach (ConduitSegmentInfo seg in segments)
            {
                if (seg != null && !seg.IsFitting && seg.LengthFt > 0)
                    runsByLength.Add(seg);
            }
            runsByLength.Sort(delegate(ConduitSegmentInfo a, ConduitSegmentInfo b)
            {
                return b.LengthFt.CompareTo(a.LengthFt);
            });
            for (int i = 0; i < runsByLength.Count && i < 10; i++)
            {
                ConduitSegmentInfo seg = runsByLength[i];
                result.TopLongestRuns.Add(new TopListEntry(
                    (seg.TypeName ?? "Conduit") + " " + (seg.SizeDisplay ?? string.Empty).Trim()
                    + " (id " + seg.ElementIdValue.ToString() + ")", seg.LengthFt));
            }

            // Top largest panels (most connected devices).
            Dictionary<string, int> panelLoad = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (CircuitInfo c in circuits)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.PanelName))
                    continue;
                int existing;
                panelLoad.TryGetValue(c.PanelName, out existing);
                panelLoad[c.PanelName] = existing + c.DeviceCount;
            }
            List<KeyValuePair<string, int>> panelList = new List<KeyValuePair<string, int>>(panelLoad);
            panelList.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                return b.Value.CompareTo(a.Value);
            });
            for (int i = 0; i < panelList.Count && i < 10; i++)
            {
                result.TopLargestPanels.Add(new TopListEntry(panelList[i].Key, panelList[i].Value));
            }
        }

        /// <summary>Appends a note, separated by a space if one is already present.</summary>
        private static void AppendNote(CircuitLengthRecord record, string note)
        {
            record.Notes = string.IsNullOrEmpty(record.Notes) ? note : record.Notes + " " + note;
        }

        private static int CompareDeviceDetails(DeviceDetailRecord a, DeviceDetailRecord b)
        {
            int cmp = string.Compare(a.PanelName, b.PanelName, StringComparison.CurrentCultureIgnoreCase);
            if (cmp != 0)
                return cmp;
            cmp = CompareCircuitNumbers(a.CircuitNumber, b.CircuitNumber);
            if (cmp != 0)
                return cmp;
            return string.Compare(a.DeviceName, b.DeviceName, StringComparison.CurrentCultureIgnoreCase);
        }

        // =====================================================================
        // Modeled-route intelligence helpers
        // =====================================================================

        /// <summary>
        /// Excludes non-current design-option segments from the length engine
        /// and flags tiny / duplicate segments in QA (they are still counted).
        /// Fittings are never screened for tiny or duplicate geometry — they
        /// legitimately share connector points.
        /// Empty/zero length is left for the existing length/QA filters.
        /// </summary>
        public static IList<ConduitSegmentInfo> PreScreenSegments(
            IList<ConduitSegmentInfo> segments, List<QaFinding> qa)
        {
            List<ConduitSegmentInfo> kept = new List<ConduitSegmentInfo>(segments != null ? segments.Count : 0);
            if (segments == null)
                return kept;
            if (qa == null)
                qa = new List<QaFinding>();

            Dictionary<string, long> seenGeometry = new Dictionary<string, long>(StringComparer.Ordinal);

            foreach (ConduitSegmentInfo seg in segments)
            {
                if (seg == null)
                    continue;

                if (seg.InNonPrimaryDesignOption)
                {
                    qa.Add(new QaFinding(QaDesignOption, seg.PanelName, seg.CircuitNumber, seg.ElementIdValue,
                        DescribeSegment(seg) + " is in a non-primary design option; excluded from totals."));
                    continue;
                }

                if (seg.LengthFt > 0 && seg.LengthFt < TinySegmentThresholdFt && !seg.IsFitting)
                {
                    seg.IsTinySegment = true;
                    qa.Add(new QaFinding(QaTinySegment, seg.PanelName, seg.CircuitNumber, seg.ElementIdValue,
                        DescribeSegment(seg) + " is only " + seg.LengthFt.ToString("0.###", CultureInfo.InvariantCulture)
                        + " ft long; verify it is intentional. Still counted."));
                }

                // Duplicate detection is for CONDUIT only. Fittings legitimately
                // share start/end points at connectors, so keying on geometry alone
                // would flag nearly every elbow/coupling on a normal model.
                if (seg.HasEndpoints && !seg.IsFitting)
                {
                    string key = GeometryKey(seg);
                    long firstId;
                    if (seenGeometry.TryGetValue(key, out firstId))
                    {
                        qa.Add(new QaFinding(QaDuplicateConduit, seg.PanelName, seg.CircuitNumber, seg.ElementIdValue,
                            DescribeSegment(seg) + " occupies the same start/end points as element " + firstId
                            + "; both are counted — check for accidentally duplicated conduit."));
                    }
                    else
                    {
                        seenGeometry[key] = seg.ElementIdValue;
                    }
                }

                kept.Add(seg);
            }
            return kept;
        }

        private static string GeometryKey(ConduitSegmentInfo seg)
        {
            string a = PointKey(seg.StartX, seg.StartY, seg.StartZ);
            string b = PointKey(seg.EndX, seg.EndY, seg.EndZ);
            string first = string.CompareOrdinal(a, b) <= 0 ? a : b;
            string second = ReferenceEquals(first, a) ? b : a;
            return first + "~" + second + "~" + (seg.SizeDisplay ?? string.Empty);
        }

        private static string PointKey(double x, double y, double z)
        {
            // Round to 0.01 ft (~0.1 in) so coincident but not bit-identical points match.
            return Math.Round(x, 2).ToString("0.##", CultureInfo.InvariantCulture) + ","
                 + Math.Round(y, 2).ToString("0.##", CultureInfo.InvariantCulture) + ","
                 + Math.Round(z, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks the single best length for a circuit using the trust ladder:
        /// Physical conduit (High) → Revit electrical run (Medium) →
        /// estimated A-to-B fallback (Medium with devices, Low otherwise).
        /// Pure function over the merged record — no Revit calls, so it is
        /// directly unit-testable.
        /// </summary>
        public static void SelectFinalLength(CircuitLengthRecord record)
        {
            if (record == null)
                return;

            if (record.PhysicalLengthFt > 0)
            {
                record.FinalLengthFt = record.PhysicalLengthFt;
                record.Source = LengthSource.PhysicalConduit;
                record.Confidence = LengthConfidence.High;
                return;
            }

            // No physical conduit attributed — Revit's own electrical-circuit
            // length is the next most trustworthy number.
            if (record.ElectricalLengthFt > 0)
            {
                record.FinalLengthFt = record.ElectricalLengthFt;
                record.Source = LengthSource.ElectricalCircuit;
                record.Confidence = LengthConfidence.Medium;
                return;
            }

            if (record.EstimatedLengthFt > 0)
            {
                record.FinalLengthFt = record.EstimatedLengthFt;
                record.Source = LengthSource.EstimatedAtoB;
                record.Confidence = record.DeviceCount > 0
                    ? LengthConfidence.Medium
                    : LengthConfidence.Low;
                return;
            }

            record.FinalLengthFt = 0;
            record.Source = LengthSource.None;
            record.Confidence = LengthConfidence.Low;
        }

        /// <summary>Builds the material takeoff and returns rows sorted by material then size.</summary>
        public static List<MaterialTakeoffRow> BuildTakeoff(IEnumerable<ConduitSegmentInfo> segments)
        {
            Dictionary<string, MaterialTakeoffRow> acc =
                new Dictionary<string, MaterialTakeoffRow>(StringComparer.CurrentCultureIgnoreCase);

            if (segments != null)
            {
                foreach (ConduitSegmentInfo seg in segments)
                {
                    if (seg == null || seg.LengthFt <= 0)
                        continue;

                    string material = string.IsNullOrWhiteSpace(seg.TypeName)
                        ? "(unknown type)" : seg.TypeName.Trim();
                    string size = string.IsNullOrWhiteSpace(seg.SizeDisplay)
                        ? "—" : seg.SizeDisplay.Trim();
                    string rowKey = material + "|" + size;

                    MaterialTakeoffRow row;
                    if (!acc.TryGetValue(rowKey, out row))
                    {
                        row = new MaterialTakeoffRow { Material = material, Size = size };
                        acc[rowKey] = row;
                    }

                    row.Quantity += 1;
                    row.TotalLengthFt += seg.LengthFt;
                }
            }

            List<MaterialTakeoffRow> rows = new List<MaterialTakeoffRow>(acc.Values);
            rows.Sort(delegate(MaterialTakeoffRow a, MaterialTakeoffRow b)
            {
                int cmp = string.Compare(a.Material, b.Material, StringComparison.CurrentCultureIgnoreCase);
                if (cmp == 0)
                    cmp = string.Compare(a.Size, b.Size, StringComparison.CurrentCultureIgnoreCase);
                return cmp;
            });
            return rows;
        }

        // ---------------------------------------------------------------
        // QA helpers
        // ---------------------------------------------------------------

        /// <summary>Records the QA findings for one circuit.</summary>
        private static void AddCircuitQa(LengthReportResult result, CircuitInfo circuit, CircuitLengthRecord record)
        {
            if (!circuit.HasPanel || string.IsNullOrWhiteSpace(circuit.PanelName))
            {
                result.QaFindings.Add(new QaFinding(QaMissingPanel, circuit.PanelName,
                    circuit.CircuitNumber, 0,
                    "Circuit \"" + record.CircuitNumber + "\" has no resolvable panel."));
            }

            if (!record.HasModeledConduit)
            {
                result.QaFindings.Add(new QaFinding(QaNoModeledConduit, record.PanelName,
                    record.CircuitNumber, 0,
                    "No modeled conduit is attributed to this circuit."));
            }

            if (record.Source == LengthSource.EstimatedAtoB)
            {
                result.QaFindings.Add(new QaFinding(QaEstimatedOnly, record.PanelName,
                    record.CircuitNumber, 0,
                    "Final length is a point-to-point estimate (allowance applied)."));
            }

            if (circuit.DevicesMissingLocation > 0)
            {
                result.QaFindings.Add(new QaFinding(QaMissingGeometry, record.PanelName,
                    record.CircuitNumber, 0,
                    circuit.DevicesMissingLocation + " connected device(s) have no usable location point."));
            }

            if (record.Source == LengthSource.None)
            {
                result.QaFindings.Add(new QaFinding(QaMissingGeometry, record.PanelName,
                    record.CircuitNumber, 0,
                    "No physical, electrical, or estimated length could be produced."));
            }
        }

        /// <summary>Human-readable label for a conduit segment used in QA text.</summary>
        private static string DescribeSegment(ConduitSegmentInfo seg)
        {
            string kind = seg.IsFabrication ? "fabrication part"
                : (seg.IsFitting ? "fitting" : "conduit");
            if (!seg.FromLinkedModel)
                return kind + " (id " + seg.ElementIdValue + ")";
            return kind + " (link: " + (seg.LinkName ?? "?") + ", id " + seg.ElementIdValue + ")";
        }

        // ---------------------------------------------------------------
        // Shared small helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// Splits a conduit's circuit-number string into its individual circuits
        /// on commas and semicolons. Tokens are trimmed and case-insensitively
        /// deduplicated. If nothing remains, the trimmed value is returned as a
        /// single element, so the result is never empty.
        /// </summary>
        private static string[] SplitCircuitList(string raw)
        {
            string[] parts = raw.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            string[] cleaned = parts
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            if (cleaned.Length == 0)
                return new string[] { raw.Trim() };
            return cleaned;
        }

        /// <summary>
        /// Canonical join key: trimmed, with whitespace collapsed and
        /// any tabs/newlines removed. Comparing on the normalized form survives
        /// en-dash-vs-hyphen, stray-tab, and doubled-space differences between the
        /// electrical system Circuit Number and the conduit circuit parameters.
        /// </summary>
        public static string NormalizeJoinKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            StringBuilder sb = new StringBuilder(key.Length);
            bool lastWasSpace = false;
            string trimmed = key.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];

                // Map any dash-like char (en dash U+2013, em dash U+2014) to a plain
                // hyphen so "22–36" and "22-36" produce the same join key.
                if (c == '–' /* U+2013 */ || c == '—' /* U+2014 */)
                    c = '-';

                if (char.IsWhiteSpace(c))
                {
                    lastWasSpace = true;
                    continue;
                }

                if (lastWasSpace)
                {
                    // Collapse a run of whitespace to a single space.
                    //
                    // Don't insert a space next to a hyphen or comma:
                    // "22- 36" should produce the same join key as "22-36".
                    if (c != ',' && c != '-' && sb.Length > 0
                        && sb[sb.Length - 1] != ',' && sb[sb.Length - 1] != '-')
                        sb.Append(' ');
                    lastWasSpace = false;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Builds the "Panel <sep> Circuit" attribution key.</summary>
        private static string AttributionKey(string panel, string circuit)
        {
            return (panel ?? string.Empty).Trim() + KeySeparator
                 + (circuit ?? string.Empty).Trim();
        }

        /// <summary>Splits an attribution key back into panel and circuit.</summary>
        private static void SplitAttributionKey(string key, out string panel, out string circuit)
        {
            int sepIndex = key.IndexOf(KeySeparator);
            if (sepIndex < 0)
            {
                panel = key;
                circuit = string.Empty;
                return;
            }
            panel = key.Substring(0, sepIndex);
            circuit = key.Substring(sepIndex + 1);
        }

        /// <summary>
        /// Sort comparator for report records: panel name, then circuit
        /// number. Circuit numbers are compared numerically when possible,
        /// so "2" sorts before "10".
        /// </summary>
        private static int CompareRecords(CircuitLengthRecord a, CircuitLengthRecord b)
        {
            int cmp = string.Compare(a.PanelName, b.PanelName, StringComparison.CurrentCultureIgnoreCase);
            if (cmp != 0)
                return cmp;
            return CompareCircuitNumbers(a.CircuitNumber, b.CircuitNumber);
        }

        /// <summary>
        /// Compares two circuit strings numerically when both lead-numbers
        /// parse cleanly, falling back to plain string compare otherwise.
        /// A comma/semicolon list ("3,4") sorts by its first circuit.
        /// </summary>
        private static int CompareCircuitNumbers(string x, string y)
        {
            int nx, ny;
            bool parsedX = int.TryParse(FirstLeg(x), out nx);
            bool parsedY = int.TryParse(FirstLeg(y), out ny);
            if (parsedX && parsedY)
            {
                if (nx != ny)
                    return nx.CompareTo(ny);
            }
            else if (parsedX != parsedY)
            {
                // Numeric circuits sort ahead of letter-based ones.
                return parsedX ? -1 : 1;
            }
            return string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>First circuit leg of a possibly comma/semicolon-separated circuit string.</summary>
        private static string FirstLeg(string circuitNumber)
        {
            if (string.IsNullOrWhiteSpace(circuitNumber))
                return string.Empty;
            int sepIndex = circuitNumber.IndexOfAny(new char[] { ',', ';' });
            return (sepIndex > 0 ? circuitNumber.Substring(0, sepIndex) : circuitNumber).Trim();
        }
    }
}
