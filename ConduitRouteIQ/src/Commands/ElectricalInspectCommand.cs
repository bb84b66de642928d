/*
 * Builds a read-only text report on whether the active Revit model holds electrical circuit
 * objects and how a panel and a device are wired. Execute drives three steps in order: the user
 * picks a panelboard, then a device, and each is dumped through DumpElement, which fans out to the
 * system, connector and parameter helpers. Document-wide counts from the class, category and link
 * collectors then feed Verdict. All output goes into one shared StringBuilder. The finished report
 * is logged, saved to a timestamped file and previewed in a dialog, and every model read is
 * wrapped so that a failing property becomes report text rather than an abort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// Read-only diagnostic for LengthIQ electrical project discovery.
    ///
    /// Answers one question with evidence, with no writes to any element:
    ///   Does this Revit model actually contain ElectricalSystem objects, and how are devices and
    ///   panels connected (or not) today?
    ///
    /// Method (all model calls are get-only):
    ///   1. Inspect one user-picked panelboard: assigned and member electrical systems,
    ///      connector domain/system data, and electrical parameters.
    ///   2. Inspect one user-picked device the same way.
    ///   3. Count ElectricalSystem elements via two independent collectors (class filter and
    ///      category filter), all MEPSystems, and ElectricalSystems in linked models.
    /// The report is logged, written to a text file and previewed in a dialog.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ElectricalInspectCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                // A null ActiveUIDocument, as when no project is open, makes doc null through the
                // ?. chain, so the command fails with a message before any picking starts.
                UIDocument uidoc = data.Application.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (doc == null) { message = "No active document."; return Result.Failed; }

                // The logging session opens before the picks. If the user cancels at step 1 or 2,
                // the command returns Cancelled with only this header logged, and no report is
                // written or shown.
                RunLogger.BeginSession("ConduitRouteIQ — Electrical Inspect (TEMP)", "Doc: " + doc.Title);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("ELECTRICAL OBJECT-MODEL INSPECTION — " + doc.Title);
                sb.AppendLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine(new string('=', 70));

                // ---------------------------------------------------------------- STEP 1: known panelboard
                Element panelPick = Pick(uidoc, "Select one known PANELBOARD, then click Finish/OK.");
                // A Revit pick cancelled with Escape throws OperationCanceledException, which the
                // catch below turns into Cancelled. This null check covers a pick that returns no
                // reference.
                if (panelPick == null) return Result.Cancelled;
                sb.AppendLine();
                sb.AppendLine("STEP 1 — SELECTED PANELBOARD");
                // The true flag makes DumpElement add the panel-specific lines (panel name,
                // distribution system) instead of the device lines (circuit number, panel).
                DumpElement(sb, panelPick, true);

                // ---------------------------------------------------------------- STEP 2: known device
                Element devicePick = Pick(uidoc, "Select one known DEVICE on a circuit (receptacle / light fixture).");
                if (devicePick == null) return Result.Cancelled;
                sb.AppendLine();
                sb.AppendLine("STEP 2 — SELECTED DEVICE");
                DumpElement(sb, devicePick, false);

                // ---------------------------------------------------------------- STEP 3: document-wide counts
                sb.AppendLine();
                sb.AppendLine("STEP 3 — DOCUMENT-WIDE ELECTRICAL SYSTEM CHECK");
                // The same ElectricalSystem question is asked two ways, by class and by circuit
                // category, so Verdict can compare them. Each helper returns -1 when its collector
                // throws, which keeps a failure distinct from a real zero.
                int systemsByClass = CountByClass(doc, typeof(ElectricalSystem));
                int systemsByCategory = CountByCategory(doc, BuiltInCategory.OST_ElectricalCircuit);
                // MEPSystem covers every discipline's systems, so this total can exceed the
                // electrical counts when the model also has piping or duct systems.
                int mepSystemCount = CountByClass(doc, typeof(MEPSystem));

                sb.AppendLine("  ElectricalSystem (by class):            " + systemsByClass);
                sb.AppendLine("  ElectricalSystem (by circuit category): " + systemsByCategory);
                sb.AppendLine("  MEPSystem, all disciplines (by class):  " + mepSystemCount);

                List<string> linkLines = new List<string>();
                // The helper adds one line per link instance, including unloaded links and links
                // that failed to read. The count passed to Verdict is therefore a count of links
                // found, not of links that contain circuits.
                CountLinkedSystems(doc, linkLines);
                if (linkLines.Count == 0) sb.AppendLine("  Linked models with ElectricalSystems:   (none)");
                foreach (string l in linkLines) sb.AppendLine("  Link — " + l);

                sb.AppendLine();
                sb.AppendLine("VERDICT");
                sb.AppendLine(Verdict(systemsByClass, systemsByCategory, linkLines.Count));

                string report = sb.ToString();
                RunLogger.Info(report);

                string savedPath = WriteReportFile(report);

                // The dialog preview is cut at 3500 characters with a pointer to the file. The
                // full text still goes to the log and to the saved file.
                string preview = report.Length > 3500 ? report.Substring(0, 3500) + "\n... (truncated — full report in the file below)" : report;
                TaskDialog td = new TaskDialog("Electrical Inspect (TEMP)");
                td.MainInstruction = "Inspection complete";
                td.MainContent = preview;
                td.CommonButtons = TaskDialogCommonButtons.Close;
                td.TitleAutoPrefix = false;
                // WriteReportFile returns null when writing fails, so the footer appears only when
                // a file path actually exists.
                if (savedPath != null) td.FooterText = "Report file: " + savedPath;
                td.Show();

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RunLogger.Error("Electrical Inspect: unhandled failure.", ex);
                message = ex.Message;
                TaskDialog.Show("Electrical Inspect — Error", ex.Message);
                return Result.Failed;
            }
        }

        // ------------------------------------------------------------------ Per-element dump

        private static void DumpElement(StringBuilder sb, Element e, bool isPanelStep)
        {
            // ValueOf prints 0 for a null id or a failed read, so a 0 here means the id could not
            // be read.
            sb.AppendLine("  ElementId:        " + ValueOf(e.Id));
            sb.AppendLine("  Runtime type:     " + e.GetType().FullName);
            sb.AppendLine("  Category:         " + Safe(delegate { return e.Category != null ? e.Category.Name : "(none)"; }));
            sb.AppendLine("  Family / Type:    " + FamilyAndType(e));

            // Only FamilyInstance exposes MEPModel. Other elements get the parameter sweep only,
            // and the system and connector sections are skipped.
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null)
            {
                sb.AppendLine("  (not a FamilyInstance — no MEPModel to interrogate)");
                DumpInterestingParameters(sb, e);
                return;
            }

            MEPModel mep = null;
            // A throwing MEPModel getter is treated like a null one, so the report shows "(null)"
            // and moves on to the parameter lines.
            try { mep = fi.MEPModel; } catch { mep = null; }
            sb.AppendLine("  MEPModel type:    " + (mep == null ? "(null)" : mep.GetType().FullName));

            if (mep != null)
            {
                sb.AppendLine("  Assigned ElectricalSystems (as source):");
                // The reads are passed as delegates so DumpSystems can run them inside its own
                // try. An exception from either API call then becomes a "(throws: ...)" line under
                // the right heading instead of ending the whole dump.
                DumpSystems(sb, delegate { return mep.GetAssignedElectricalSystems(); });

                sb.AppendLine("  Member ElectricalSystems (as load):");
                DumpSystems(sb, delegate { return mep.GetElectricalSystems(); });

                DumpConnectors(sb, mep);
            }

            if (isPanelStep)
            {
                sb.AppendLine("  Panel Name param: \"" + PanelNameOf(e) + "\"");
                // These lines look parameters up by display name through ReadParamByName, so they
                // report "(parameter not present)" when a family or language uses a different
                // name.
                sb.AppendLine("  Distribution System: " + Safe(delegate { return ReadParamByName(e, "Distribution System"); }));
            }
            else
            {
                sb.AppendLine("  Circuit Number param: " + Safe(delegate { return ReadParamByName(e, "Circuit Number"); }));
                sb.AppendLine("  Panel param:          " + Safe(delegate { return ReadParamByName(e, "Panel"); }));
            }

            DumpInterestingParameters(sb, e);
        }

        private static void DumpSystems(StringBuilder sb, Func<System.Collections.Generic.ISet<ElectricalSystem>> read)
        {
            try
            {
                System.Collections.Generic.ISet<ElectricalSystem> systems = read();
                // A null set and an empty set are reported separately as "count null" and "count
                // 0", so the two cases stay distinguishable in the report.
                if (systems == null || systems.Count == 0) { sb.AppendLine("    (none — count " + (systems == null ? "null" : "0") + ")"); return; }
                sb.AppendLine("    count " + systems.Count);
                int shown = 0;
                foreach (ElectricalSystem system in systems)
                {
                    if (system == null) continue;
                    // The counter is tested before it is incremented. The sixth non-null system
                    // prints the "first 5 shown" marker and stops the loop. Null entries are
                    // skipped without using up one of the five slots.
                    if (shown++ >= 5) { sb.AppendLine("    ... (first 5 shown)"); break; }
                    // Each field is read through Safe, so a property that throws for one circuit
                    // spoils only that field and not the rest of the line.
                    sb.AppendLine("    - id " + ValueOf(system.Id)
                        + "  circuit \"" + Safe(delegate { return system.CircuitNumber; })
                        + "\"  panel \"" + Safe(delegate { return system.PanelName; })
                        + "\"  members " + Safe(delegate { return system.Elements != null ? system.Elements.Size.ToString() : "0"; })
                        + "  type " + Safe(delegate { return system.SystemType.ToString(); }));
                }
            }
            catch (Exception ex) { sb.AppendLine("    (throws: " + ex.Message + ")"); }
        }

        private static void DumpConnectors(StringBuilder sb, MEPModel mep)
        {
            try
            {
                ConnectorManager cm = mep.ConnectorManager;
                // A missing ConnectorManager or connector set is reported as having no connectors,
                // which tells a non-connectable family apart from one whose connectors exist but
                // are unwired.
                if (cm == null || cm.Connectors == null) { sb.AppendLine("  Connectors:       (none — ConnectorManager null)"); return; }

                int total = 0;
                List<string> shown = new List<string>();
                foreach (object o in cm.Connectors)
                {
                    Connector c = o as Connector;
                    if (c == null) continue;
                    total++;
                    // Counting continues after eight connectors have been described, so the
                    // "total" line stays exact while the detail lines are capped at eight.
                    if (shown.Count >= 8) continue;

                    string dom = Safe(delegate { return c.Domain.ToString(); });
                    // ElectricalSystemType is read only for electrical-domain connectors, and
                    // other domains show "-". The Domain comparison here sits outside Safe, so if
                    // it throws, the outer catch replaces the whole connector section with a "read
                    // failed" line.
                    string sysType = c.Domain == Domain.DomainElectrical ? Safe(delegate { return c.ElectricalSystemType.ToString(); }) : "-";
                    string connected = Safe(delegate { return c.IsConnected.ToString(); });
                    List<string> refs = new List<string>();
                    try
                    {
                        ConnectorSet refsSet = c.AllRefs;
                        if (refsSet != null)
                            foreach (object refObj in refsSet)
                            {
                                Connector refConn = refObj as Connector;
                                if (refConn == null) continue;
                                Element owner = null;
                                try { owner = refConn.Owner; } catch { owner = null; }
                                // Up to four owner elements are listed per connector, each as its
                                // runtime type name and id. These show what the connector attaches
                                // to, such as another device or an ElectricalSystem.
                                if (owner != null && refs.Count < 4) refs.Add(owner.GetType().Name + " " + ValueOf(owner.Id));
                            }
                    }
                    catch { /* AllRefs unsupported for this connector — not fatal */ }

                    shown.Add("    - domain " + dom + ", systemType " + sysType + ", connected " + connected
                        + (refs.Count > 0 ? ", refs: " + string.Join(", ", refs) : ", refs: (none)"));
                }
                sb.AppendLine("  Connectors:       " + total + " total");
                foreach (string line in shown) sb.AppendLine(line);
                // The marker appears only when more than eight connectors exist. For example, with
                // 11 connectors it prints "first 8 shown".
                if (total > shown.Count) sb.AppendLine("    ... (first " + shown.Count + " shown)");
            }
            catch (Exception ex) { sb.AppendLine("  Connectors:       read failed — " + ex.Message); }
        }

        private static void DumpInterestingParameters(StringBuilder sb, Element e)
        {
            sb.AppendLine("  Electrical parameters (name = value):");
            int shown = 0;
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p == null || p.Definition == null) continue;
                    string name = null;
                    try { name = p.Definition.Name; } catch { name = null; }
                    if (string.IsNullOrEmpty(name)) continue;

                    // The match is a case-insensitive substring test, so names such as "Panel",
                    // "Circuit Number" or "Apparent Load" all qualify, along with any unrelated
                    // name that happens to contain one of the five words.
                    bool interesting =
                        name.IndexOf("Panel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Circuit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Distribution", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Voltage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Load", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!interesting) continue;

                    // The sixteenth matching parameter prints the marker and stops the sweep.
                    // Because shown is then 16, the "no parameters found" line further down is not
                    // printed.
                    if (shown++ >= 15) { sb.AppendLine("    ... (first 15 shown)"); break; }

                    string value;
                    // AsValueString gives the display-formatted value with units for numeric
                    // parameters. When that is empty, as it can be for text parameters, the code
                    // falls back to AsString.
                    try { value = p.AsValueString(); } catch { value = null; }
                    if (string.IsNullOrEmpty(value))
                    {
                        try { value = p.AsString(); } catch { value = null; }
                    }
                    sb.AppendLine("    " + name + " = " + (string.IsNullOrEmpty(value) ? "(empty)" : value));
                }
                if (shown == 0) sb.AppendLine("    (no Panel/Circuit/Distribution/Voltage/Load parameters found)");
            }
            catch (Exception ex) { sb.AppendLine("    parameter sweep failed — " + ex.Message); }
        }

        // ------------------------------------------------------------------ Collectors

        private static int CountByClass(Document doc, Type type)
        {
            // WhereElementIsNotElementType restricts the count to instances. Any exception becomes
            // -1, which appears in the report and is never positive, so Verdict treats it like
            // zero.
            try { return new FilteredElementCollector(doc).OfClass(type).WhereElementIsNotElementType().GetElementCount(); }
            catch { return -1; }
        }

        private static int CountByCategory(Document doc, BuiltInCategory category)
        {
            try { return new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().GetElementCount(); }
            catch { return -1; }
        }

        private static void CountLinkedSystems(Document doc, List<string> lines)
        {
            try
            {
                FilteredElementCollector links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType();
                foreach (Element link in links)
                {
                    RevitLinkInstance rli = link as RevitLinkInstance;
                    if (rli == null) continue;
                    try
                    {
                        Document linkDoc = rli.GetLinkDocument();
                        // GetLinkDocument is null when the link is not loaded. The link is still
                        // listed as "(unloaded)" so it shows up in the report and in the count
                        // passed to Verdict.
                        if (linkDoc == null) { lines.Add(Safe(delegate { return rli.Name; }) + ": (unloaded)"); continue; }
                        // Only the ElectricalSystem class count is taken inside a link, with no
                        // category cross-check as is done for the host.
                        int systems = new FilteredElementCollector(linkDoc).OfClass(typeof(ElectricalSystem)).WhereElementIsNotElementType().GetElementCount();
                        lines.Add(Safe(delegate { return rli.Name; }) + ": " + systems + " ElectricalSystem(s)");
                    }
                    catch (Exception ex) { lines.Add(Safe(delegate { return rli.Name; }) + ": read failed — " + ex.Message); }
                }
            }
            catch { /* leave link section empty */ }
        }

        private static string Verdict(int byClass, int byCategory, int linksWithEntries)
        {
            // A positive count from either collector puts the verdict in this branch. For example,
            // 12 by class and 12 by category reports that the model contains systems. 7 by class
            // and 0 by category, or 5 by class and -1 from a failed category read, falls through
            // to the disagreement message instead.
            if (byClass > 0 || byCategory > 0)
            {
                if (byClass == byCategory || (byClass > 0 && byCategory > 0))
                    return "  This model DOES contain ElectricalSystem objects (" + byClass + " by class, " + byCategory + " by category). If LengthIQ reports zero, the collector is the bug — send this report file.";
                return "  Class and category collectors DISAGREE (" + byClass + " vs " + byCategory + "). Collector defect — send this report file.";
            }
            // This branch is reached only when neither host count is positive. Any link line, even
            // one for an unloaded or failed link, selects the linked-model message.
            if (linksWithEntries > 0)
                return "  This document contains NO ElectricalSystem objects, but linked model(s) were found (counts above). If circuits live in a link, LengthIQ currently reads the host only — reading linked circuits is a scoped change requiring approval.";
            return "  This document contains NO ElectricalSystem objects by class OR category, and no linked circuits were found. Nothing in this model has been circuited in Revit: the project uses placed equipment + conduit with parameter-based attribution instead of the Revit electrical object model. The device/panel connector dumps above show whether circuiting is even possible (electrical connectors present) or the families are non-connectable.";
        }

        // ------------------------------------------------------------------ Helpers

        private static Element Pick(UIDocument uidoc, string prompt)
        {
            // ObjectType.Element allows any model element to be picked, so the panel and device
            // steps do not check the picked element's category. DumpElement reports whatever was
            // chosen.
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, prompt);
            if (r == null) return null;
            return uidoc.Document.GetElement(r);
        }

        private static string WriteReportFile(string report)
        {
            try
            {
                string folder = null;
                // The report goes next to the RunLogger log file when its path is known, otherwise
                // into the user's temp folder.
                if (!string.IsNullOrEmpty(RunLogger.LogFilePath)) folder = Path.GetDirectoryName(RunLogger.LogFilePath);
                if (string.IsNullOrEmpty(folder)) folder = Path.GetTempPath();

                // The file name carries the time to the second, so two runs within the same second
                // would write to the same path.
                string path = Path.Combine(folder, "ElectricalInspect_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                File.WriteAllText(path, report);
                return path;
            }
            catch (Exception ex) { RunLogger.Warn("Electrical Inspect: report file not written. " + ex.Message); return null; }
        }

        private static string FamilyAndType(Element e)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi != null)
            {
                string fam = null; string typ = null;
                try
                {
                    FamilySymbol sym = fi.Symbol;
                    if (sym != null)
                    {
                        try { typ = sym.Name; } catch { typ = null; }
                        try { fam = sym.Family != null ? sym.Family.Name : null; } catch { fam = null; }
                    }
                }
                catch { /* symbol unresolved */ }
                // A family or type name that is missing or throws shows as "?", while the rest of
                // the line is kept.
                return "\"" + (fam ?? "?") + "\" / \"" + (typ ?? "?") + "\"";
            }
            // Elements that are not family instances get only their element name, labelled as a
            // system family.
            return "(system family) \"" + Safe(delegate { return e.Name; }) + "\"";
        }

        private static string PanelNameOf(Element e)
        {
            try
            {
                // The built-in panel name parameter is tried first. A blank value or a failed read
                // falls back to the element name, so this line is never empty.
                Parameter p = e.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                if (p != null)
                {
                    string v = p.AsString();
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            }
            catch { /* fall through to element name */ }
            return Safe(delegate { return e.Name; });
        }

        private static string ReadParamByName(Element e, string parameterName)
        {
            try
            {
                // LookupParameter matches on the visible parameter name and returns one match. The
                // three outcomes, parameter not present, empty value or thrown exception, each get
                // their own text.
                Parameter p = e.LookupParameter(parameterName);
                if (p == null) return "(parameter not present)";
                string s = null;
                try { s = p.AsValueString(); } catch { s = null; }
                if (string.IsNullOrEmpty(s))
                {
                    try { s = p.AsString(); } catch { s = null; }
                }
                return string.IsNullOrEmpty(s) ? "(empty)" : s;
            }
            catch (Exception ex) { return "(throws: " + ex.Message + ")"; }
        }

        private static string Safe(Func<string> read)
        {
            // This wraps a single property read. A null result becomes "(null)" and an exception
            // becomes its message, so callers can build report lines without their own try blocks.
            try { return read() ?? "(null)"; }
            catch (Exception ex) { return "(throws: " + ex.Message + ")"; }
        }

        private static long ValueOf(ElementId id)
        {
            // Returns the id's numeric value, or 0 when the id is null or the read throws.
            try { return id != null ? id.Value : 0L; }
            catch { return 0L; }
        }
    }
}
