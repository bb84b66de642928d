/*
 * Runs the LengthIQ conduit-length report as a read-only Revit command. It collects circuits and
 * conduit, previews counts in a dialog, then projects the report under the chosen options and
 * writes an Excel workbook. The nested SessionEngine caches one collection keyed by the options
 * that affect collection, so the dialog's status callback and the final export share it, and only
 * scope, phase or inclusion changes cause a rescan. FillCounts and CheckConsistency turn each
 * report into status counts and an optional warning, and FormatDiagnostics writes collector
 * details to the run log. Static fields carry the last accepted dialog choices into later runs in
 * the same process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.Core.LengthReporting;
using Iq = ConduitRouteIQ.UI;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// ReadOnly transaction mode means the command never opens a transaction, so it can only read
    /// the model. Collection happens inside Execute and inside the dialog callback, with nothing
    /// held open between them.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class LengthIQCommand : IExternalCommand
    {
        // Remembered per Revit session.
        private static int    _lastScopeIndex     = 0;
        /// <summary>
        /// These statics live for the life of the loaded assembly, so they carry choices from one
        /// command run to the next. They change only through RememberDefaults, which runs only
        /// after the dialog returns OK.
        /// </summary>
        private static bool   _lastIncludePhysical = true, _lastIncludeCircuit = true, _lastIncludeEstimated = true;
        private static bool   _lastIncludeFittings = true, _lastIncludeFabrication = true, _lastIncludeLinks = false, _lastExcludeDemo = true;
        /// <summary>
        /// Default allowances before any run: 15 percent plus a flat 10 ft. They feed both the
        /// initial preview options and the dialog defaults.
        /// </summary>
        private static double _lastAllowancePct = 15, _lastAllowanceFlatFt = 10;
        /// <summary>
        /// Export-sheet flags decide which row groups FillCounts adds into the planned export row
        /// total.
        /// </summary>
        private static bool   _lastExportSummary = true, _lastExportTakeoff = true, _lastExportQa = true, _lastExportDevices = true;

        /// <summary>
        /// The order is fixed: preview collection, then the dialog, then scope checks, then the
        /// final report, then the export gates, then the write and the summary. Every early exit
        /// returns Cancelled or Failed after showing the user why.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                // ActiveUIDocument is null when no project is open, so the null-conditional access
                // lets the next check report "No active document" instead of throwing.
                var uidoc = data.Application.ActiveUIDocument;
                var doc = uidoc?.Document;
                if (doc == null) { message = "No active document."; return Result.Failed; }

                RunLogger.BeginSession("ConduitRouteIQ — LengthIQ",
                    "Doc: " + doc.Title + " | Revit: " + data.Application.Application.VersionNumber);

                // One collection per command run: the preview and the final export share it.
                var session = new SessionEngine(doc, uidoc);

                // The first preview always uses entire-model scope, whatever scope index was
                // remembered. Only the allowances come from the remembered statics, and the other
                // option members keep their initializer values.
                var defaults = new LengthReportOptions
                {
                    Scope = LengthReportScope.EntireModel,
                    AllowancePercent = _lastAllowancePct,
                    AllowanceFlatFt  = _lastAllowanceFlatFt
                };

                bool dialogReused;
                var sw = Stopwatch.StartNew();
                // dialogReused is overwritten by the second GetReport call later, so its final
                // value describes the export collection, not this preview.
                var report = session.GetReport(defaults, out dialogReused);

                // Panel data is built before the null check because DerivePanelData returns an
                // empty set for a null report, so the dialog still opens with an empty panel list.
                var panelData = DerivePanelData(report);
                session.Diagnostics.UiPanelListItems = panelData.PanelNames.Count;
                var counts = new Iq.LengthIQStatusCounts();
                if (report != null)
                {
                    FillCounts(counts, report, defaults, session.Diagnostics);
                    counts.InconsistencyWarning = CheckConsistency(counts, session.Diagnostics);
                    // Elapsed milliseconds are converted to seconds, so 2350 ms shows as 2.35.
                    counts.LoadSeconds = sw.ElapsedMilliseconds / 1000.0;
                    // LastCounts records what the user was shown. The export gate further down
                    // compares the final rows against it.
                    session.LastCounts = counts;
                    session.LastOptions = defaults;
                    RunLogger.Info(FormatDiagnostics(session.Diagnostics, counts, false));
                }

                var phases = CollectPhaseNames(doc);
                var defaultPath = BuildDefaultOutputPath(doc);

                LengthReportOptions options;
                // The lambda is the form's status callback. Each call goes through ComputeStatus
                // with the shared session, so changes that do not alter the collection key only
                // re-project the cached data.
                using (var form = new Iq.LengthIQForm(panelData, phases, defaultPath,
                           null,
                           (o, showDiag) => ComputeStatus(session, uidoc, o, showDiag)))
                {
                    form.SetInitialStatus(counts);
                    form.ApplyDefaults(_lastScopeIndex, _lastIncludePhysical, _lastIncludeCircuit, _lastIncludeEstimated,
                        _lastIncludeFittings, _lastIncludeFabrication, _lastIncludeLinks, _lastExcludeDemo, _lastAllowancePct, _lastAllowanceFlatFt,
                        _lastExportSummary, _lastExportTakeoff, _lastExportQa, _lastExportDevices);
                    if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        RunLogger.Info("LengthIQ: canceled at dialog.");
                        return Result.Cancelled;
                    }
                    options = form.ToOptions();
                    // Defaults are remembered only on OK, so a cancelled dialog leaves the
                    // previous session choices unchanged.
                    RememberDefaults(options, form.ScopeIndex);
                }

                // Re-collect under the chosen scope (no long transaction held between runs).
                var collectSw = Stopwatch.StartNew();
                // These checks repeat conditions under which GetReport would return null. Doing
                // them here gives the user a specific message rather than a silent cancel.
                if (options.Scope == LengthReportScope.CurrentSelection)
                {
                    var selectionIds = uidoc.Selection.GetElementIds();
                    if (selectionIds == null || selectionIds.Count == 0)
                    {
                        TaskDialog.Show("LengthIQ", "Current Selection scope was chosen but nothing is selected.\n\n" +
                            "Select conduit, panels, or devices and run LengthIQ again.");
                        return Result.Cancelled;
                    }
                }
                else if (options.Scope == LengthReportScope.ActiveView && doc.ActiveView == null)
                {
                    TaskDialog.Show("LengthIQ", "No active view is available for Current View scope.");
                    return Result.Cancelled;
                }

                // The collection is reused only when the final options produce the same key as the
                // last collection. Selection scope always builds a fresh key, so it always
                // rescans.
                var report2 = session.GetReport(options, out dialogReused);
                if (report2 == null) return Result.Cancelled;

                // Export provenance: same collection, or a rebuild caused by a collection-affecting change.
                var diag = session.Diagnostics;
                // The export diagnostics record whether the workbook came from the same collection
                // the dialog previewed, plus the final row counts.
                diag.ExportUsedSameResult = dialogReused;
                diag.ExportCircuitRows = report2.Records.Count;
                diag.ExportDeviceRows = report2.DeviceDetails.Count;
                StampMetadata(report2, doc, options);

                // Never export a misleading zero-data workbook; explain exactly what matched.
                if (session.LastCounts != null
                    && (session.LastCounts.CircuitsFound > 0 || session.LastCounts.DevicesFound > 0)
                    && report2.Records.Count == 0 && report2.DeviceDetails.Count == 0)
                {
                    var why = "Export blocked: the dialog showed " + session.LastCounts.CircuitsFound
                        + " circuit(s) / " + session.LastCounts.DevicesFound + " device(s), but the current filters produce "
                        + "ZERO circuit and device rows. No workbook was written.\n\n"
                        + "Check the panel/circuit selection and scope, then Update Counts and try again.";
                    RunLogger.Issue("LengthIQ: " + why.Replace("\n", " "), null);
                    TaskDialog.Show("LengthIQ — Export Blocked", why);
                    return Result.Cancelled;
                }

                // Counts are recomputed on the final report because the options may differ from
                // the last preview, and the consistency warning must reflect what will actually be
                // exported.
                var finalCounts = new Iq.LengthIQStatusCounts();
                FillCounts(finalCounts, report2, options, diag);
                finalCounts.InconsistencyWarning = CheckConsistency(finalCounts, diag);
                if (finalCounts.InconsistencyWarning != null)
                {
                    var wdlg = new TaskDialog("LengthIQ — Collector Warning");
                    wdlg.MainInstruction = "The collected data looks inconsistent.";
                    wdlg.MainContent = finalCounts.InconsistencyWarning
                        + "\n\nPanels: " + finalCounts.PanelsFound
                        + "   Circuits: " + finalCounts.CircuitsFound
                        + "   Devices: " + finalCounts.DevicesFound
                        + "   Conduit: " + finalCounts.ConduitFound
                        + "\n\nDetails were written to the run log. Export anyway?";
                    wdlg.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                    // No is the default button, so pressing Enter declines an export the collector
                    // flagged as inconsistent.
                    wdlg.DefaultButton = TaskDialogResult.No;
                    wdlg.TitleAutoPrefix = false;
                    if (wdlg.Show() != TaskDialogResult.Yes)
                    {
                        RunLogger.Info("LengthIQ: export declined at consistency warning.");
                        return Result.Cancelled;
                    }
                }

                RunLogger.Info(string.Format(
                    "LengthIQ: {0} circuit(s), {1} physical element(s), {2} device row(s), {3} QA finding(s), health {4}, in {5} ms.",
                    report2.CircuitsReported, report2.ConduitElementsCounted, report2.DeviceDetails.Count,
                    report2.QaFindings.Count, report2.ProjectHealth.ModelHealthScore, collectSw.ElapsedMilliseconds));

                // Only circuit records and takeoff rows count here. A report with device rows but
                // no circuits or takeoff also ends here, with Succeeded and no file.
                if (report2.Records.Count == 0 && report2.Takeoff.Count == 0)
                {
                    TaskDialog.Show("LengthIQ", "No circuits or conduit matched the selected scope and filters.\n\nNothing was exported.");
                    return Result.Succeeded;
                }

                // Every failure in this block, including the explicit IOException for a missing or
                // empty file, ends in the same export-failed dialog and returns Failed.
                try
                {
                    var buildSw = Stopwatch.StartNew();
                    var sheets = LengthReportWorkbookBuilder.BuildSheets(report2, options);
                    diag.RecordStage("Workbook build", buildSw.ElapsedMilliseconds);
                    // ValidateSheets returns null when the sheets pass. Any other value is the
                    // reason text, and nothing is written.
                    var validation = LengthReportWorkbookBuilder.ValidateSheets(sheets, report2, options);
                    if (validation != null)
                    {
                        RunLogger.Issue("LengthIQ: workbook validation failed — " + validation, null);
                        TaskDialog.Show("LengthIQ — Export Failed Validation", "The workbook did not pass integrity validation and was NOT written:\n\n" + validation);
                        return Result.Failed;
                    }
                    // The same stopwatch is restarted so the write stage is timed separately from
                    // the build stage.
                    buildSw.Restart();
                    XlsxWriter.WriteWorkbook(options.OutputPath, sheets, "ConduitRouteIQ LengthIQ", doc.Title + " — LengthIQ Report");
                    diag.RecordStage("Workbook write", buildSw.ElapsedMilliseconds);
                    // The file is re-read after writing, so a zero-length or absent file counts as
                    // a failure even when WriteWorkbook did not throw.
                    var info = new System.IO.FileInfo(options.OutputPath);
                    if (!info.Exists || info.Length == 0) throw new System.IO.IOException("The workbook file is missing or empty after write.");
                }
                catch (Exception ex)
                {
                    RunLogger.Issue("LengthIQ: Excel export failed.", ex);
                    TaskDialog.Show("LengthIQ — Export Failed", "The Excel file could not be written:\n\n" + ex.Message +
                        "\n\nClose the file if it is open in Excel, or choose a different path.");
                    return Result.Failed;
                }

                RunLogger.Info(FormatDiagnostics(diag, session.LastCounts, false));
                RunLogger.Info("LengthIQ: exported \"" + options.OutputPath + "\" in " + collectSw.ElapsedMilliseconds
                    + " ms total (collection " + (dialogReused ? "reused from dialog" : "rebuilt once") + ").");
                ShowSummary(report2, options);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                RunLogger.Error("LengthIQ: unhandled failure.", ex);
                message = ex.Message;
                TaskDialog.Show("LengthIQ — Error", "The report failed:\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>Recalculates status counts for the current form selections (reuses the session collection).</summary>
        private static Iq.LengthIQStatusCounts ComputeStatus(SessionEngine session, UIDocument uidoc,
            LengthReportOptions options, bool showDiagnostics)
        {
            var sw = Stopwatch.StartNew();
            var counts = new Iq.LengthIQStatusCounts();
            try
            {
                bool reused;
                // A null report happens only when the selection is empty or there is no active
                // view. In that case empty counts go back to the form.
                var report = session.GetReport(options, out reused);
                if (report == null) return counts;
                var diag = session.Diagnostics;
                FillCounts(counts, report, options, diag);
                counts.InconsistencyWarning = CheckConsistency(counts, diag);
                // Refreshed panel data goes back to the form with the counts, so the panel list
                // follows the current scope and filters.
                counts.RefreshedPanelData = DerivePanelData(report);
                diag.UiPanelListItems = counts.RefreshedPanelData.PanelNames.Count;
                counts.LoadSeconds = sw.ElapsedMilliseconds / 1000.0;
                session.LastCounts = counts;
                session.LastOptions = options;
                RunLogger.Info(FormatDiagnostics(diag, counts, showDiagnostics)
                    + "\n  Action time: " + sw.ElapsedMilliseconds + " ms (collection "
                    + (reused ? "reused" : "fresh") + ")");
            }
            catch (Exception ex)
            {
                RunLogger.Warn("LengthIQ: status compute failed. " + ex.Message);
            }
            return counts;
        }

        /// <summary>
        /// Writes the diagnostics first and then copies them into the status counts, so the log and
        /// the footer read the same numbers. The planned row total adds only the enabled sheets.
        /// For example, 40 records, 12 takeoff rows, 5 QA findings and 200 devices with the QA
        /// sheet off gives 252.
        /// </summary>
        private static void FillCounts(Iq.LengthIQStatusCounts counts, LengthReportResult report,
            LengthReportOptions options, LengthIQDiagnostics diagnostics)
        {
            diagnostics.CircuitsReported = report.CircuitsReported;
            diagnostics.QaIssuesTotal = report.QaFindings.Count;
            var planned = 0;
            if (options.ExportCircuitSummary) planned += report.Records.Count;
            if (options.ExportMaterialTakeoff) planned += report.Takeoff.Count;
            if (options.ExportQaReport) planned += report.QaFindings.Count;
            if (options.ExportDeviceDetail) planned += report.DeviceDetails.Count;
            diagnostics.ExportRowsPlanned = planned;

            // Panels are counted from the circuit rows themselves (distinct panels that carry circuits),
            // normalized case-insensitively. This is the same grouping the UI panel list uses.
            var panelKeys = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var record in report.Records)
                if (!string.IsNullOrWhiteSpace(record.PanelName)) panelKeys.Add(record.PanelName.Trim());
            diagnostics.PanelsReportedToUI = panelKeys.Count;

            counts.PanelsFound = diagnostics.PanelsReportedToUI;
            counts.CircuitsFound = diagnostics.CircuitsReported;
            counts.DevicesFound = report.DeviceDetails.Count;   // the ticked panels' and circuits' devices
            // ConduitElementsFound is set by SessionEngine.GetReport from the physical segment
            // count. It stays zero when physical lengths are excluded.
            counts.ConduitFound = diagnostics.ConduitElementsFound;
            counts.ExportRows = diagnostics.ExportRowsPlanned;
            counts.QaIssues = diagnostics.QaIssuesTotal;
            foreach (var record in report.Records)
                if (record.HasModeledConduit) counts.CircuitsWithConduit++;
            // The join summary is plain text for the run log, built from the report's matched,
            // unmatched and normalized-match circuit counts.
            diagnostics.JoinSummary = "matched " + report.JoinMatchedCircuits + ", unmatched " + report.JoinUnmatchedCircuits
                + ", normalized-match " + report.JoinNormalizedMatches;
        }

        /// <returns>A user-facing warning when the collected rows look internally inconsistent.</returns>
        private static string CheckConsistency(Iq.LengthIQStatusCounts counts, LengthIQDiagnostics d)
        {
            if (counts.CircuitsFound > 0 && counts.PanelsFound == 0)
                return "Collector inconsistency: " + counts.CircuitsFound + " circuit(s) but 0 panels. Circuit-to-panel mapping failed.";
            if (counts.CircuitsFound > 0 && counts.DevicesFound == 0)
                return "Collector inconsistency: " + counts.CircuitsFound + " circuit(s) but 0 connected devices.";
            // Fires only when circuits and conduit both exist but no record has modeled conduit.
            // With zero conduit collected, no warning is raised here.
            if (counts.CircuitsFound > 0 && counts.ConduitFound > 0 && counts.CircuitsWithConduit == 0)
                return "No reliable circuit-to-conduit mapping: " + counts.CircuitsFound + " circuit(s) discovered and "
                    + counts.ConduitFound + " conduit element(s) collected, but the Panel/Circuit parameter values on "
                    + "host conduit matched none of them. Lengths fall back to electrical/estimated values.";
            // Applies only when panels were accepted but no panel-name groups formed and no
            // electrical systems were found by class or by category. d may be null, and then this
            // check is skipped.
            if (d != null && d.RelationshipPanels == 0 && d.AcceptedPanels > 0
                && d.SystemsFound == 0 && d.SystemsByCategory == 0)
            {
                // Separates circuits that exist only in linked models from a model with no
                // circuits at all, because only the host document's circuits are read.
                if (d.LinkedModelSystems.Count > 0)
                    return "No ElectricalSystems in this document — circuits exist in linked model(s): "
                        + string.Join("; ", d.LinkedModelSystems) + ". LengthIQ reads circuits from the host document.";
                return "No ElectricalSystems exist in this document. Equipment is placed but nothing is circuited "
                    + "(or circuits use a non-Revit workflow). See the run log diagnostics.";
            }
            return null;
        }

        /// <summary>
        /// Cached after the first call, so the hash and the assembly scan run once per process, not
        /// on every diagnostics dump.
        /// </summary>
        private static string _deploymentInfo;
        /// <summary>
        /// Each probe (size and timestamp, hash, assembly scan) has its own catch, so one failing
        /// probe adds an "unavailable" line while the others still report.
        /// </summary>
        private static string DeploymentInfo()
        {
            if (_deploymentInfo != null) return _deploymentInfo;
            var sb = new StringBuilder();
            try
            {
                var asm = typeof(LengthIQCommand).Assembly;
                var path = asm.Location;
                sb.AppendLine("  DLL:      " + path);
                sb.AppendLine("  Version:  " + asm.GetName().Version);
                try
                {
                    var fi = new System.IO.FileInfo(path);
                    sb.AppendLine("  Size:     " + fi.Length + " bytes   Modified: " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                catch { sb.AppendLine("  Size/timestamp: unavailable"); }
                try
                {
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var stream = System.IO.File.OpenRead(path))
                    {
                        var hash = sha.ComputeHash(stream);
                        var sb2 = new StringBuilder(16);
                        // Only the first 8 hash bytes are shown, as 16 hex characters, and the
                        // trailing ellipsis marks the cut.
                        for (int i = 0; i < 8; i++) sb2.Append(hash[i].ToString("x2"));
                        sb.AppendLine("  SHA-256:  " + sb2 + "…");
                    }
                }
                catch { sb.AppendLine("  SHA-256:  unavailable"); }
                var loadedCopies = 0;
                // Counts every loaded assembly whose simple name contains the product name,
                // ignoring case. Reading the name or location of a dynamic assembly can throw, so
                // each read is guarded.
                foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string candName = null;
                    try { candName = candidate.GetName().Name; } catch { candName = null; }
                    if (candName == null || candName.IndexOf("ConduitRouteIQ", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    loadedCopies++;
                    string candPath;
                    try { candPath = candidate.Location; } catch { candPath = "(dynamic)"; }
                    // A match is listed when it is the second or a later one, or when the first
                    // one sits at a path other than this assembly's. One copy at the expected path
                    // therefore prints only the summary line.
                    if (loadedCopies > 1 || !string.Equals(candPath, path, StringComparison.OrdinalIgnoreCase))
                        sb.AppendLine("  Loaded #" + loadedCopies + ": " + candPath);
                }
                sb.AppendLine("  ConduitRouteIQ assemblies loaded: " + loadedCopies
                    + (loadedCopies == 1 ? " (OK — single copy)" : " (WARNING — multiple copies loaded)"));
            }
            catch (Exception ex)
            {
                sb.AppendLine("  Deployment info unavailable: " + ex.Message);
            }
            _deploymentInfo = sb.ToString().TrimEnd();
            return _deploymentInfo;
        }

        /// <summary>
        /// Builds the multi-line run-log block from the diagnostics. Verbose mode lists every
        /// accepted and rejected panel entry, while normal mode caps each list at three.
        /// </summary>
        private static string FormatDiagnostics(LengthIQDiagnostics d, Iq.LengthIQStatusCounts counts, bool verbose)
        {
            var sb = new StringBuilder();
            sb.AppendLine("LengthIQ collector diagnostics");
            sb.AppendLine(DeploymentInfo());
            sb.AppendLine("  Document:                  " + (d.DocumentTitle ?? "(unknown)"));
            sb.AppendLine("  Electrical equipment:      " + d.ElectricalEquipmentCount);
            sb.AppendLine("  Panel candidates:          " + d.PanelCandidates);
            sb.AppendLine("  Accepted panels (native-system classifier only): " + d.AcceptedPanels);
            sb.AppendLine("  ... with assigned systems: " + d.PanelsWithAssignedSystems);
            if (d.AcceptedPanelLines.Count > 0)
            {
                if (verbose)
                {
                    sb.AppendLine("  Accepted panel inspector (verbose):");
                    foreach (var line in d.AcceptedPanelLines)
                        sb.AppendLine("    + " + line);
                }
                else
                {
                    sb.AppendLine("  Accepted panel inspector: " + d.AcceptedPanelLines.Count + " entr(ies) — first 3 shown (Shift+click Update Counts for all):");
                    for (int i = 0; i < d.AcceptedPanelLines.Count && i < 3; i++)
                        sb.AppendLine("    + " + d.AcceptedPanelLines[i]);
                }
            }
            // The rejected count is derived as candidates minus accepted. The listed lines can be
            // fewer than that count.
            sb.AppendLine("  Rejected candidates:       " + (d.PanelCandidates - d.AcceptedPanels)
                + (d.RejectedPanels.Count > 0 ? " (first " + d.RejectedPanels.Count + " listed)" : ""));
            {
                int rejectShown = 0;
                foreach (var line in d.RejectedPanels)
                {
                    // The post-increment lets three lines through, and the fourth iteration prints
                    // a summary and stops. With 5 rejected lines, 3 are printed plus the summary.
                    // With exactly 3, all three print and no summary appears.
                    if (!verbose && rejectShown++ >= 3) { sb.AppendLine("    - ... (" + d.RejectedPanels.Count + " listed in verbose mode)"); break; }
                    sb.AppendLine("    - " + line);
                }
            }
            if (d.EquipmentTypeSamples.Count > 0)
                sb.AppendLine("  Equipment type samples:    " + string.Join(" | ", d.EquipmentTypeSamples));

            sb.AppendLine("  ElectricalSystems (class): " + d.SystemsFound);
            sb.AppendLine("  ElectricalSystems (categ): " + d.SystemsByCategory);
            foreach (var line in d.LinkedModelSystems)
                sb.AppendLine("  Systems in link — " + line);
            sb.AppendLine("  Circuits with valid panel: " + d.CircuitsWithPanel);
            sb.AppendLine("  Circuits without panel:    " + d.CircuitsWithoutPanel);
            sb.AppendLine("  Panel name groups:         " + d.RelationshipPanels + " (shared Route Conduit provider list)");
            sb.AppendLine("  ... with matched devices:  " + d.RelationshipPanelsWithDevices);
            sb.AppendLine("  Panels reported to UI:     " + d.PanelsReportedToUI + " (panels carrying reported circuits)");
            sb.AppendLine("  UI panel list items:       " + d.UiPanelListItems);
            // Both values come from the same case-insensitive grouping of record panel names. They
            // match when the UI list count was set from the same diagnostics object as the
            // reported count.
            sb.AppendLine("  Footer panel count:        " + d.PanelsReportedToUI
                + (d.UiPanelListItems == d.PanelsReportedToUI ? " (MATCH)" : " (MISMATCH — report this)"));
            sb.AppendLine("  Linked circuits collected: " + d.LinkedCircuitsCollected + " (" + d.LinkedCircuitsWithHostConduit + " matched host conduit)");
            if (!string.IsNullOrEmpty(d.JoinSummary)) sb.AppendLine("  Conduit join:              " + d.JoinSummary);
            foreach (var kvp in d.CircuitSourceCounts)
                sb.AppendLine("    source — " + kvp.Key + ": " + kvp.Value);
            sb.AppendLine("  UI circuit rows available: " + d.UiCircuitRowsAvailable);
            sb.AppendLine("  UI device rows available:  " + d.UiDeviceRowsAvailable);
            // The export block prints only after an export has filled these values, or when the
            // collection was reused. Preview dumps skip it.
            if (d.ExportCircuitRows > 0 || d.ExportDeviceRows > 0 || d.ExportUsedSameResult)
            {
                sb.AppendLine("  Export circuit rows:       " + d.ExportCircuitRows);
                sb.AppendLine("  Export device rows:        " + d.ExportDeviceRows);
                sb.AppendLine("  Same authoritative result: " + (d.ExportUsedSameResult ? "yes" : "no (collection shape changed; rebuilt once)"));
            }
            foreach (var kvp in d.StageTimings)
                sb.AppendLine("  timing — " + kvp.Key + ": " + kvp.Value + " ms");
            if (!string.IsNullOrEmpty(d.ProofLine)) sb.AppendLine("  PROOF — " + d.ProofLine);
            sb.AppendLine("  Device categories:         ElectricalFixtures " + d.ElectricalFixtureCount
                + ", LightingFixtures " + d.LightingFixtureCount + ", LightingDevices " + d.LightingDeviceCount);
            sb.AppendLine("  Connected devices (unique):" + d.DevicesFound);
            foreach (var kvp in d.DevicesRejected)
                sb.AppendLine("    rejected — " + kvp.Key + ": " + kvp.Value);
            sb.AppendLine("  Conduit elements found:    " + d.ConduitElementsFound);
            sb.AppendLine("  Reported to UI:            Panels " + d.PanelsReportedToUI + "  Circuits " + d.CircuitsReported
                + "  Devices " + d.UiDeviceRowsAvailable + "  Conduit " + d.ConduitElementsFound + "  Export rows " + d.ExportRowsPlanned
                + "  QA issues " + d.QaIssuesTotal);
            if (counts != null && counts.InconsistencyWarning != null)
                sb.AppendLine("  WARNING: " + counts.InconsistencyWarning);
            return sb.ToString();
        }

        /// <summary>
        /// Calls to this method are kept only when the DEBUG symbol is defined at build time. It
        /// shows the verbose diagnostics and the selection probe in a dialog.
        /// </summary>
        [Conditional("DEBUG")]
        private static void ShowDebugDiagnostics(LengthIQDiagnostics diagnostics, Iq.LengthIQStatusCounts counts, UIDocument uidoc)
        {
            var text = FormatDiagnostics(diagnostics, counts, true) + "\n" + BuildSelectionProbe(uidoc);
            TaskDialog.Show("LengthIQ — DEBUG Diagnostics", text);
        }

        /// <summary>
        /// Describes up to four selected elements: type, category, the MEP model's system counts,
        /// connectors, and circuit data for electrical systems. Each Revit property read goes
        /// through SafeText or SafeCount, so one throwing property becomes inline text instead of
        /// ending the probe.
        /// </summary>
        private static string BuildSelectionProbe(UIDocument uidoc)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Selection probe (select a panel + a device, then Shift+click Update Counts):");
            try
            {
                var selectionIds = uidoc.Selection.GetElementIds();
                if (selectionIds == null || selectionIds.Count == 0)
                {
                    sb.AppendLine("  (nothing selected)");
                    return sb.ToString();
                }
                int shown = 0;
                foreach (var id in selectionIds)
                {
                    // The post-increment check lets four elements through. On the fifth it prints
                    // a "more selected" note and stops.
                    if (shown++ >= 4) { sb.AppendLine("  ... more elements selected (showing first 4)"); break; }
                    var element = uidoc.Document.GetElement(id);
                    if (element == null) { sb.AppendLine("  " + id + ": (null element)"); continue; }
                    sb.AppendLine("  Element " + id + " \"" + SafeText(() => element.Name) + "\"");
                    sb.AppendLine("    Runtime type: " + element.GetType().FullName);
                    sb.AppendLine("    Category:     " + SafeText(() => element.Category != null ? element.Category.Name : "(none)"));

                    var fi = element as FamilyInstance;
                    if (fi != null)
                    {
                        MEPModel mep = null;
                        // Reading MEPModel can throw on some family instances, so the read is
                        // caught and treated as null.
                        try { mep = fi.MEPModel; } catch { mep = null; }
                        sb.AppendLine("    MEPModel:     " + (mep == null ? "(null)" : mep.GetType().FullName));
                        if (mep != null)
                        {
                            sb.AppendLine("    Assigned systems (as source): "
                                + SafeCount<ElectricalSystem>(() => mep.GetAssignedElectricalSystems()));
                            sb.AppendLine("    Member systems (as load):     "
                                + SafeCount<ElectricalSystem>(() => mep.GetElectricalSystems()));
                            ProbeConnectors(sb, () => mep.ConnectorManager);
                        }
                    }

                    var sys = element as ElectricalSystem;
                    if (sys != null)
                    {
                        sb.AppendLine("    ElectricalSystem: circuit \"" + SafeText(() => sys.CircuitNumber)
                            + "\" panel \"" + SafeText(() => sys.PanelName)
                            + "\" members " + SafeText(() => sys.Elements != null ? sys.Elements.Size.ToString() : "0"));
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("  Probe failed: " + ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts only the items that are Connector objects. A failure while reading IsConnected or
        /// Domain on one connector skips that tally for that connector only.
        /// </summary>
        private static void ProbeConnectors(StringBuilder sb, Func<ConnectorManager> getManager)
        {
            try
            {
                var cm = getManager();
                if (cm == null || cm.Connectors == null) { sb.AppendLine("    Connectors:   (none)"); return; }
                int total = 0, connected = 0, electrical = 0;
                foreach (var obj in cm.Connectors)
                {
                    var conn = obj as Connector;
                    if (conn == null) continue;
                    total++;
                    try { if (conn.IsConnected) connected++; } catch { }
                    try { if (conn.Domain == Domain.DomainElectrical) electrical++; } catch { }
                }
                sb.AppendLine("    Connectors:   " + total + " total, " + electrical + " electrical, " + connected + " connected");
            }
            catch (Exception ex)
            {
                sb.AppendLine("    Connectors:   read failed — " + ex.Message);
            }
        }

        /// <summary>
        /// Turns a property read into display text. Null becomes "(null)", and an exception becomes
        /// its message in parentheses, so diagnostics never throw.
        /// </summary>
        private static string SafeText(Func<string> read)
        {
            try { return read() ?? "(null)"; } catch (Exception ex) { return "(throws: " + ex.Message + ")"; }
        }

        /// <summary>
        /// Same guard for collection reads, returning the count as text.
        /// </summary>
        private static string SafeCount<T>(Func<ICollection<T>> read)
        {
            try { var c = read(); return c == null ? "(null)" : c.Count.ToString(); }
            catch (Exception ex) { return "(throws: " + ex.Message + ")"; }
        }

        /// <summary>
        /// Groups record panel names, trimmed and compared case-insensitively in the current
        /// culture, and keeps the first spelling seen as the key. Circuit numbers are compared
        /// ordinally ignoring case. A panel whose records all have blank circuit numbers still
        /// appears, with an empty circuit list. Panel names are sorted but circuit lists are not.
        /// </summary>
        private static Iq.LengthIQPanelData DerivePanelData(LengthReportResult report)
        {
            var data = new Iq.LengthIQPanelData();
            if (report == null) return data;
            var panels = new Dictionary<string, HashSet<string>>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var record in report.Records)
            {
                if (string.IsNullOrWhiteSpace(record.PanelName)) continue;
                var key = record.PanelName.Trim();
                HashSet<string> circuits;
                if (!panels.TryGetValue(key, out circuits)) { circuits = new HashSet<string>(StringComparer.OrdinalIgnoreCase); panels[key] = circuits; }
                if (!string.IsNullOrWhiteSpace(record.CircuitNumber)) circuits.Add(record.CircuitNumber.Trim());
            }
            foreach (var kvp in panels)
            {
                data.PanelNames.Add(kvp.Key);
                data.CircuitsByPanel[kvp.Key] = kvp.Value.ToList();
            }
            data.PanelNames.Sort(StringComparer.CurrentCultureIgnoreCase);
            return data;
        }

        /// <summary>
        /// Keeps phase names in document order, trimmed, with blanks dropped and duplicates kept.
        /// Any failure ends the loop quietly and returns the names gathered so far.
        /// </summary>
        private static List<string> CollectPhaseNames(Document doc)
        {
            var names = new List<string>();
            try
            {
                var phases = doc.Phases;
                if (phases != null)
                    foreach (var obj in phases)
                        if (obj is Phase ph)
                        { string n = null; try { n = ph.Name; } catch { n = null; } if (!string.IsNullOrWhiteSpace(n)) names.Add(n.Trim()); }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with an underscore, so
        /// "Site:North" becomes "Site_North_LengthIQ_&lt;yyyyMMdd_HHmm&gt;.xlsx" under My
        /// Documents. The stamp uses local time to the minute, so two runs in the same minute get
        /// the same default name.
        /// </summary>
        private static string BuildDefaultOutputPath(Document doc)
        {
            var title = doc.Title ?? "Model";
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                title = title.Replace(c, '_');
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return System.IO.Path.Combine(folder, title + "_LengthIQ_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx");
        }

        /// <summary>
        /// A null return means entire-model scope. Selection scope returns the selection as given.
        /// View scope lists the non-type elements visible in the view, and falls back to null with
        /// a warning if that read throws.
        /// </summary>
        private static ICollection<ElementId> ViewOrSelectionIds(Document doc, LengthReportOptions options,
            ICollection<ElementId> selectionIds, ElementId activeViewId)
        {
            if (options.Scope == LengthReportScope.CurrentSelection) return selectionIds;
            if (options.Scope == LengthReportScope.ActiveView && activeViewId != null)
            {
                try { return new FilteredElementCollector(doc, activeViewId).WhereElementIsNotElementType().ToElementIds(); }
                catch (Exception ex)
                {
                    RunLogger.Warn("LengthIQ: view scope read failed; falling back to entire model. " + ex.Message);
                    return null;
                }
            }
            return null; // entire model
        }

        private static void StampMetadata(LengthReportResult report, Document doc, LengthReportOptions options)
        {
            // Metadata is attached just before the export gates, so it describes the final options
            // and scope, not the preview.
            report.Metadata = new ReportMetadata
            {
                ModelTitle = doc.Title,
                ToolVersion = "ConduitRouteIQ LengthIQ " + ToolVersion(),
                GeneratedUtc = DateTime.UtcNow,
                ScopeDescription = options.Scope.ToString(),
                OptionsSnapshot = DescribeOptions(options)
            };
        }

        private static string ToolVersion()
        {
            // Reads the executing assembly's version, with "unknown" if reflection fails.
            try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Builds a comma-separated summary of the inclusion options. For example, Physical,
        /// Electrical, Estimated with 15% and 10 ft, exclude demolished and two panels gives
        /// "Physical, Electrical, Estimated(+15% +10ft), NoDemo, Panels=2". Export flags are not
        /// described.
        /// </summary>
        private static string DescribeOptions(LengthReportOptions o)
        {
            var notes = new List<string>();
            if (o.IncludePhysical) notes.Add("Physical");
            if (o.IncludeCircuit) notes.Add("Electrical");
            if (o.IncludeEstimated) notes.Add("Estimated(+" + o.AllowancePercent + "% +" + o.AllowanceFlatFt + "ft)");
            if (o.IncludeFittings) notes.Add("Fittings");
            if (o.IncludeFabricationParts) notes.Add("Fabrication");
            if (o.IncludeLinkedModels) notes.Add("Links");
            if (o.ExcludeDemolished) notes.Add("NoDemo");
            if (!string.IsNullOrEmpty(o.PhaseName)) notes.Add("Phase=" + o.PhaseName);
            if (o.PanelNames != null && o.PanelNames.Count > 0) notes.Add("Panels=" + o.PanelNames.Count);
            return string.Join(", ", notes);
        }

        /// <summary>
        /// Copies the accepted options back into the session statics, so the next run opens the
        /// dialog with these choices.
        /// </summary>
        private static void RememberDefaults(LengthReportOptions o, int scopeIndex)
        {
            _lastScopeIndex = scopeIndex;
            _lastIncludePhysical = o.IncludePhysical;
            _lastIncludeCircuit = o.IncludeCircuit;
            _lastIncludeEstimated = o.IncludeEstimated;
            _lastIncludeFittings = o.IncludeFittings;
            _lastIncludeFabrication = o.IncludeFabricationParts;
            _lastIncludeLinks = o.IncludeLinkedModels;
            _lastExcludeDemo = o.ExcludeDemolished;
            _lastAllowancePct = o.AllowancePercent;
            _lastAllowanceFlatFt = o.AllowanceFlatFt;
            _lastExportSummary = o.ExportCircuitSummary;
            _lastExportTakeoff = o.ExportMaterialTakeoff;
            _lastExportQa = o.ExportQaReport;
            _lastExportDevices = o.ExportDeviceDetail;
        }

        /// <summary>
        /// Owns one collection per command run so the preview and the export share it.
        /// The key covers scope, options, and a selection timestamp so it never goes stale.
        /// </summary>
        private sealed class SessionEngine
        {
            private readonly Document _doc;
            private readonly UIDocument _uidoc;
            /// <summary>
            /// Null after a null result, which forces the next GetReport call to collect again.
            /// </summary>
            private string _collectionKey;
            /// <summary>
            /// Circuits, segments and collection-time QA findings are kept together and replaced
            /// together. A non-null _circuits is one condition for reuse.
            /// </summary>
            private List<CircuitInfo> _circuits;
            private List<ConduitSegmentInfo> _segments;
            private List<QaFinding> _collectionQa;
            private LengthIQDiagnostics _diagnostics;
            private long _collectMs;

            public SessionEngine(Document doc, UIDocument uidoc) { _doc = doc; _uidoc = uidoc; }
            /// <summary>
            /// Created lazily, and replaced with a new instance on every rescan. Values stored
            /// before a rescan do not carry over into the new diagnostics.
            /// </summary>
            public LengthIQDiagnostics Diagnostics { get { return _diagnostics ?? (_diagnostics = new LengthIQDiagnostics()); } }
            public Iq.LengthIQStatusCounts LastCounts;
            public LengthReportOptions LastOptions;

            /// <summary>
            /// Only scope, phase, physical, fittings, fabrication, linked-model, host-circuit,
            /// linked-circuit and demolition flags form the key. Changing allowances, panel
            /// filters, electrical or estimated inclusion, or export sheets therefore reuses the
            /// collection. Example: entire model, no phase, all flags on except links gives
            /// "EntireModel||P|F|B|l|H|K|D".
            /// </summary>
            private static string CollectionKey(LengthReportOptions o)
            {
                // The tick-based key never equals an earlier one, so a selection is always
                // re-read.
                if (o.Scope == LengthReportScope.CurrentSelection)
                    return "SEL|" + DateTime.UtcNow.Ticks; // never cache a selection
                return string.Join("|", new[] {
                    o.Scope.ToString(), o.PhaseName ?? "", o.IncludePhysical ? "P" : "p", o.IncludeFittings ? "F" : "f",
                    o.IncludeFabricationParts ? "B" : "b", o.IncludeLinkedModels ? "L" : "l",
                    o.IncludeHostCircuits ? "H" : "h", o.IncludeLinkedCircuits ? "K" : "k", o.ExcludeDemolished ? "D" : "d"
                });
            }

            /// <summary>Returns the report for the given options, collecting only when the
            /// collection-affecting scope has changed since the last call (or reusing on preview changes).</summary>
            public LengthReportResult GetReport(LengthReportOptions options, out bool reusedCollection)
            {
                // Reuse needs both a key match and an existing collection. Otherwise the
                // diagnostics and QA lists are reset before collecting.
                var key = CollectionKey(options);
                reusedCollection = key == _collectionKey && _circuits != null;
                if (!reusedCollection)
                {
                    var collectSw = Stopwatch.StartNew();
                    _diagnostics = new LengthIQDiagnostics();
                    _collectionQa = new List<QaFinding>();
                    ICollection<ElementId> selectionIds = null;
                    ElementId viewId = null;
                    if (options.Scope == LengthReportScope.CurrentSelection)
                    {
                        selectionIds = _uidoc.Selection.GetElementIds();
                        // An empty selection or a missing active view clears the key and returns
                        // null, so the next call collects again rather than reusing stale data.
                        if (selectionIds == null || selectionIds.Count == 0) { _collectionKey = null; return null; }
                    }
                    else if (options.Scope == LengthReportScope.ActiveView)
                    {
                        var view = _doc.ActiveView;
                        if (view == null) { _collectionKey = null; return null; }
                        viewId = view.Id;
                    }
                    var circuitSw = Stopwatch.StartNew();
                    // Circuit collection receives the element list from ViewOrSelectionIds, or
                    // null for the entire model.
                    _circuits = new CircuitLengthCalculator().Collect(_doc, options,
                        LengthIQCommand.ViewOrSelectionIds(_doc, options, selectionIds, viewId),
                        _collectionQa, _diagnostics);
                    // The stopwatch is restarted after circuit collection, so the recorded
                    // "Conduit collection" stage covers only the physical pass.
                    circuitSw.Restart();
                    // With physical lengths excluded, no conduit is scanned and the segment list
                    // is empty, which makes ConduitElementsFound zero. The physical calculator
                    // gets the raw selection and view id, not the view's element list.
                    _segments = options.IncludePhysical
                        ? new PhysicalLengthCalculator(new Services.ParameterMappingService(ConduitRouteIQ.Shared.ParameterMapMode.CompanyShared)).Collect(_doc, options, selectionIds, viewId, _collectionQa)
                        : new List<ConduitSegmentInfo>();
                    _diagnostics.RecordStage("Conduit collection", circuitSw.ElapsedMilliseconds);
                    _diagnostics.ConduitElementsFound = _segments.Count;
                    _collectMs = collectSw.ElapsedMilliseconds;
                    _collectionKey = key;
                }

                var sw = Stopwatch.StartNew();
                // Projection runs on every call, including reuse, so filter and allowance changes
                // take effect without a rescan.
                var report = LengthCalculator.BuildReport(_circuits, _segments, options);
                // Collection-time QA findings are put ahead of the projection's findings, and the
                // health count is recomputed afterwards so it includes both.
                report.QaFindings.InsertRange(0, _collectionQa);
                report.ProjectHealth.QaIssueCount = report.QaFindings.Count;
                Diagnostics.RecordStage(reusedCollection ? "Re-projection (no rescan)" : "Report projection", sw.ElapsedMilliseconds);
                Diagnostics.UiCircuitRowsAvailable = report.Records.Count;
                Diagnostics.UiDeviceRowsAvailable = report.DeviceDetails.Count;
                LengthIQCommand.StampProof(report, Diagnostics);
                return report;
            }

            public long LastCollectMs { get { return _collectMs; } }
        }

        /// <summary>
        /// Uses the first record with at least one device as the sample line, with lengths rounded
        /// to one decimal. If no record has devices, the proof line stays null and
        /// FormatDiagnostics omits it.
        /// </summary>
        private static void StampProof(LengthReportResult report, LengthIQDiagnostics diagnostics)
        {
            // A readable sample proof line: one circuit TO one panel with its devices and lengths.
            diagnostics.ProofLine = null;
            foreach (var record in report.Records)
            {
                if (record.DeviceCount <= 0) continue;
                diagnostics.ProofLine = "panel \"" + record.PanelName + "\" circuit \"" + record.CircuitNumber + "\": "
                    + record.DeviceCount + " device(s), physical " + Math.Round(record.PhysicalLengthFt, 1)
                    + " ft, electrical " + Math.Round(record.ElectricalLengthFt, 1) + " ft, estimated "
                    + Math.Round(record.EstimatedLengthFt, 1) + " ft";
                break;
            }
            // Adds one to the diagnostics counter for each record that comes from a linked model
            // and also has modeled host conduit.
            foreach (var record in report.Records)
                if (record.SourceLinkName != null && record.HasModeledConduit) diagnostics.LinkedCircuitsWithHostConduit++;
        }

        /// <summary>
        /// The longest-circuit and most-loaded-panel lines appear only when their keys are
        /// non-empty. The log path goes in the footer only when the logger has one.
        /// </summary>
        private static void ShowSummary(LengthReportResult report, LengthReportOptions options)
        {
            var health = report.ProjectHealth;
            var dlg = new TaskDialog("LengthIQ — Report Complete");
            dlg.MainInstruction = "Model Health " + health.ModelHealthScore + " / 100 — "
                + report.CircuitsReported + " circuit(s) exported";
            dlg.MainContent = "Modeled: " + health.CircuitsModeled + "   Estimated: " + health.CircuitsEstimatedOnly
                + "   Missing: " + health.CircuitsMissing
                + "\nTotal conduit: " + Math.Round(health.TotalConduitFt, 1) + " ft"
                + (string.IsNullOrEmpty(health.LongestCircuitKey) ? "" : "\nLongest circuit: " + health.LongestCircuitKey + " (" + Math.Round(health.LongestCircuitFt, 1) + " ft)")
                + (string.IsNullOrEmpty(health.MostLoadedPanel) ? "" : "\nMost loaded panel: " + health.MostLoadedPanel + " (" + health.MostLoadedPanelDevices + " devices)")
                + "\nQA findings: " + report.QaFindings.Count + "\n\nWorkbook:\n" + options.OutputPath;
            dlg.CommonButtons = TaskDialogCommonButtons.Close;
            dlg.TitleAutoPrefix = false;
            if (!string.IsNullOrEmpty(RunLogger.LogFilePath)) dlg.FooterText = "Log: " + RunLogger.LogFilePath;
            dlg.Show();
        }
    }
}
