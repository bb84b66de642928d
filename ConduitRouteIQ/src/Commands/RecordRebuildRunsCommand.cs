/*
 * Records existing conduit runs in a Revit model as templates and rebuilds them, through a loop
 * that keeps reopening a modal workspace form. Execute fills a RunWorkspaceSession with the host's
 * conduit types, levels and conduit index, then shows MultiRunWorkspaceForm. After the form
 * closes, Execute performs the action the form chose (scan, pick points, preview, rebuild, fit,
 * bank, field markers or compare) and reopens the form with the same session. Scan replaces the
 * session items with runs found in the host or in a link. Preview draws a temporary overlay, which
 * RemovePreview clears before builds and on exit. Rebuilds pass license, route-group and preflight
 * gates before BatchRebuilder runs, and ShowResult then reports the outcome; Compare orders a
 * built run's conduits into a chain and compares it with its template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;
using Velrato.Shared.UI;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// Manual transaction mode means each model change below opens its own Transaction or
    /// TransactionGroup. That is why preview clearing and building run as separate transactions in
    /// a fixed order.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class RecordRebuildRunsCommand : IExternalCommand
    {
        // ── Adaptive-tools helpers (Fit / Bank) ────────────────────────────────

        /// <summary>The run the adaptive tools act on = the selected single run on the Discover tab.</summary>
        private static ConduitRouteIQ.Core.RunTemplate.ConduitRunTemplate ToolTemplate(RunWorkspaceSession s)
        {
            // Returns the first session item whose template id equals the adaptive target and
            // whose template is rebuildable. An empty target or no match returns null, and every
            // caller turns that into a "Select a rebuildable run" dialog.
            string id = s.Adaptive.TargetTemplateId;
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var it in s.Items) if (it != null && it.Template != null && it.Template.TemplateId == id && it.Template.IsRebuildable) return it.Template;
            return null;
        }

        /// <summary>One click of "Pick start/end": prompt for a point and store it as a fixed NEW endpoint.
        /// In a plan view the Z is implied; the user can also pick any 3D point.</summary>
        private void PickFitPoint(Autodesk.Revit.UI.UIDocument uidoc, RunWorkspaceSession s, bool isStart)
        {
            try
            {
                // Esc raises OperationCanceledException, which is caught below without a message;
                // any other pick failure is logged and shown with a hint to try a plan view.
                var p = uidoc.Selection.PickPoint(isStart ? "Pick the NEW START point" : "Pick the NEW END point");
                if (p == null) return;
                var v = new Vec3(p.X, p.Y, p.Z);
                // A picked point replaces any earlier endpoint for that side and clears its
                // connector flag, so the fit request gets a free point rather than a connector.
                if (isStart) { s.Adaptive.HasFitStart = true; s.Adaptive.FitStart = v; s.Adaptive.FitStartIsConnector = false; }
                else { s.Adaptive.HasFitEnd = true; s.Adaptive.FitEnd = v; s.Adaptive.FitEndIsConnector = false; }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* cancelled */ }
            catch (Exception ex) { RunLogger.Warn("Fit pick failed: " + ex.Message); TaskDialog.Show("Fit", "Could not pick a point (try a plan view).\n\n" + ex.Message); }
        }

        private void PreviewFit(Autodesk.Revit.DB.Document doc, RunWorkspaceSession s)
        {
            var t = ToolTemplate(s);
            if (t == null) { TaskDialog.Show("Fit", "Select a rebuildable run on the Discover tab."); return; }
            // Preview solves the fit without a license check; only BuildFit asks for the license.
            // A failed or empty result shows FitMessage and returns before PreviewPlans, so any
            // earlier preview stays on screen.
            var res = FitSolver.Solve(t, s.Adaptive.BuildFitRequest());
            if (!res.Ok || res.Plans.Count == 0) { TaskDialog.Show("Fit", FitMessage(res)); return; }
            // Every fit plan is drawn in the same green (40, 160, 60).
            PreviewPlans(doc, res.Plans, 40, 160, 60);
        }

        private void BuildFit(Autodesk.Revit.DB.Document doc, RunWorkspaceSession s, string creationVersion)
        {
            var t = ToolTemplate(s);
            if (t == null) { TaskDialog.Show("Fit", "Select a rebuildable run on the Discover tab."); return; }
            // The license check comes after the template lookup, so a missing selection is
            // reported before any license prompt.
            if (!ConduitRouteIQ.App.LicenseGate.Ensure("routing.execute", "Fit Between Two Points")) return;
            // The fit is solved again from the current adaptive settings instead of reusing the
            // preview result, so the build follows any change made since previewing.
            var res = FitSolver.Solve(t, s.Adaptive.BuildFitRequest());
            if (!res.Ok || res.Plans.Count == 0) { TaskDialog.Show("Fit", FitMessage(res)); return; }
            // Each plan becomes a request with no conflict record. It is named after the template
            // plus " (fit)", or "run (fit)" when the template has no name; RunBatch then builds it
            // with CreateAnyway.
            var reqs = res.Plans.Select(p => new BatchRunRequest { Plan = p, Template = t, Conflict = null, Name = (t.Name ?? "run") + " (fit)" }).ToList();
            RunBatch(doc, s, creationVersion, reqs, "Fit Between Two Points");
        }

        private static string FitMessage(ConduitRouteIQ.Core.RunTemplate.FitResult res)
        {
            // An unresolved displacement is reported per axis in inches through In. For example,
            // (0.5, 0, 0) feet reads "unresolved displacement (6 in, 0 in, 0 in)". Otherwise the
            // message ends with the first error diagnostic, or with the first diagnostic of any
            // severity.
            if (res.HasUnresolved)
                return "Cannot fit — unresolved displacement (" + In(res.UnresolvedDisplacement.X) + ", " + In(res.UnresolvedDisplacement.Y) + ", " + In(res.UnresolvedDisplacement.Z)
                     + ").\n\nChoose a stretch segment aligned with it, or move the end point.";
            return "Cannot fit. " + FirstDiag(res.Diagnostics);
        }

        private void PreviewBank(Autodesk.Revit.DB.Document doc, RunWorkspaceSession s)
        {
            var t = ToolTemplate(s);
            if (t == null) { TaskDialog.Show("Conduit Bank", "Select a rebuildable run on the Discover tab."); return; }
            // The bank builder returns every conduit, valid or not; only valid ones that have a
            // plan are drawn, all in one blue.
            var bank = BankBuilder.Build(t, s.Adaptive.Bank);
            var ps = bank.Conduits.Where(k => k.Valid && k.Plan != null).Select(k => k.Plan).ToList();
            if (ps.Count == 0) { TaskDialog.Show("Conduit Bank", "No valid conduits to preview.\n\n" + FirstDiag(bank.Diagnostics)); return; }
            PreviewPlans(doc, ps, 60, 120, 200);
        }

        private void BuildBank(Autodesk.Revit.DB.Document doc, RunWorkspaceSession s, string creationVersion)
        {
            var t = ToolTemplate(s);
            if (t == null) { TaskDialog.Show("Conduit Bank", "Select a rebuildable run on the Discover tab."); return; }
            if (!ConduitRouteIQ.App.LicenseGate.Ensure("routing.execute", "Conduit Bank")) return;
            var bank = BankBuilder.Build(t, s.Adaptive.Bank);
            var valid = bank.Conduits.Where(k => k.Valid && k.Plan != null).ToList();
            if (valid.Count == 0) { TaskDialog.Show("Conduit Bank", "No valid conduits to build.\n\n" + FirstDiag(bank.Diagnostics)); return; }
            // When only some bank conduits are valid, the user must agree to continue. The dialog
            // defaults to No, so pressing Enter builds nothing.
            if (valid.Count != bank.Count)
            {
                var ask = new TaskDialog("Conduit Bank") { MainInstruction = valid.Count + " of " + bank.Count + " conduits are valid.",
                    MainContent = "Build only the valid conduits? Invalid runs are listed on the Conduit Bank tab.",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, DefaultButton = TaskDialogResult.No };
                if (ask.Show() != TaskDialogResult.Yes) return;
            }
            // Bank conduits are named by their RunInstanceId rather than by the template name.
            var reqs = valid.Select(k => new BatchRunRequest { Plan = k.Plan, Template = t, Conflict = null, Name = k.RunInstanceId }).ToList();
            RunBatch(doc, s, creationVersion, reqs, "Conduit Bank");
        }

        /// <summary>Paints a set of buildable plans in one preview colour.</summary>
        private void PreviewPlans(Autodesk.Revit.DB.Document doc, List<ConduitRouteIQ.Core.RunTemplate.RunRebuildPlan> plans, byte r, byte g, byte b)
        {
            try
            {
                // Any earlier preview is cleared in its own transaction first, so the new set
                // replaces it rather than adding to it.
                RemovePreview(doc);
                // Null plans and plans that cannot build are dropped, so "Nothing to preview" can
                // appear even when the caller passed plans.
                var runs = plans.Where(p => p != null && p.CanBuild).Select(p => new ConduitRouteIQ.Services.RunPreviewService.PreviewRun { Plan = p, R = r, G = g, B = b }).ToList();
                if (runs.Count == 0) { TaskDialog.Show("Preview", "Nothing to preview."); return; }
                using (var t = new Transaction(doc, "ConduitRouteIQ — Preview"))
                {
                    t.Start();
                    // The overlay is drawn in the active view inside one committed transaction. A
                    // failure anywhere in this method is only logged, with no dialog.
                    ConduitRouteIQ.Services.RunPreviewService.ShowBatch(doc, doc.ActiveView, runs);
                    t.Commit();
                }
            }
            catch (Exception ex) { RunLogger.Warn("Adaptive preview failed: " + ex.Message); }
        }

        /// <summary>Fabricates and approves the requests of the Fit / Conduit Bank actions (conflicts are created anyway).</summary>
        private void RunBatch(Autodesk.Revit.DB.Document doc, RunWorkspaceSession s, string creationVersion, List<BatchRunRequest> requests, string title)
        {
            try
            {
                // The preview is cleared before the batch starts, so clearing it does not depend
                // on the batch's transactions.
                RemovePreview(doc);
                // No coupling provisioning cache or failure list is passed here, unlike
                // RebuildBatch.
                var rebuilder = new BatchRebuilder(doc, creationVersion, null, null);
                var dlg = IqProgressDialog.Show(ConduitRouteIQ.UI.IqUiContext.Current, title, true);
                BatchRebuildResult result;
                // The progress dialog is completed and closed in finally, and its own errors are
                // swallowed. This way a rebuild that throws still removes the dialog before the
                // outer catch reports the error.
                try
                {
                    // Conflicts are always created anyway, whatever the session's
                    // ConflictBehavior; commit policy and end connection still come from the
                    // session. The progress callback reports each run and returns false once the
                    // user asks to cancel. ApproveSummary supplies the keep-or-roll-back answer.
                    result = rebuilder.Rebuild(requests, ConflictBehavior.CreateAnyway, s.CommitPolicy, s.ConnectEnds,
                        (done, total, name) => { dlg.Report(done, total, name); return !dlg.CancelRequested; },
                        rr => ApproveSummary(rr));
                }
                finally { try { dlg.Complete("Done"); dlg.Close(); } catch { } }
                // This line runs only when Rebuild returned normally; an exception skips the
                // result dialog and shows the failure text instead.
                ShowResult(result);
            }
            catch (Exception ex) { RunLogger.Error(title + " failed", ex); TaskDialog.Show(title, "The build failed.\n\n" + ex.Message); }
        }

        /// <summary>Places text-note markers at the computed layout points in the active view, asks once, and either
        /// keeps them (one assimilated transaction group) or rolls all back.</summary>
        private void BuildFieldMarkers(Document doc, RunWorkspaceSession s)
        {
            var t = ToolTemplate(s);
            if (t == null) { TaskDialog.Show("Field Layout", "Select a rebuildable run on the Discover tab."); return; }
            // Couplings and the fraction denominator come from the adaptive settings, and the
            // template name is passed as the route name.
            var opt = new FieldLayoutOptions { IncludeCouplings = s.Adaptive.FieldIncludeCouplings, FractionDenominator = s.Adaptive.FieldFractionDenominator, RouteName = t.Name };
            var report = FieldLayoutBuilder.Build(t, opt);
            // An empty report returns before any transaction is opened.
            if (report.Count == 0) { TaskDialog.Show("Field Layout", "No layout points."); return; }
            try
            {
                if (doc.IsReadOnly) { TaskDialog.Show("Field Layout", "Document is read-only."); return; }
                // Markers use the document's default text note type; when there is none, nothing
                // is placed.
                var typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                if (typeId == null || typeId == ElementId.InvalidElementId) { TaskDialog.Show("Field Layout", "No text note type is available to place markers."); return; }
                var view = doc.ActiveView;
                // The group wraps the marker transaction so the user can see the notes before
                // deciding. Assimilate merges the committed transaction into one undo entry.
                // RollBack removes the notes even though the inner transaction has already
                // committed.
                using (var tg = new TransactionGroup(doc, "ConduitRouteIQ — Field Layout Markers"))
                {
                    tg.Start();
                    using (var t2 = new Transaction(doc, "Place layout markers"))
                    {
                        t2.Start();
                        // Each layout point becomes a text note in the active view at the point's
                        // host coordinates, with the point's label as its text.
                        foreach (var p in report.Points)
                            TextNote.Create(doc, view.Id, new XYZ(p.Host.X, p.Host.Y, p.Host.Z), p.Label, typeId);
                        t2.Commit();
                    }
                    var ask = new TaskDialog("Field Layout");
                    ask.MainInstruction = "Placed " + report.Count + " layout marker(s).";
                    ask.MainContent = "Keep the markers?";
                    ask.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                    ask.DefaultButton = TaskDialogResult.Yes;
                    // The default button is Yes, so Enter keeps the markers.
                    if (ask.Show() == TaskDialogResult.Yes) tg.Assimilate(); else tg.RollBack();
                }
            }
            catch (Exception ex) { RunLogger.Error("Field markers failed", ex); TaskDialog.Show("Field Layout", "Could not place markers.\n\n" + ex.Message); }
        }

        /// <summary>As-built comparison: pick a generated conduit, gather its run chain, compare to its source template.</summary>
        private void CompareRun(Autodesk.Revit.UI.UIDocument uidoc, Document doc, RunWorkspaceSession s, RunTemplateLibrary library)
        {
            try
            {
                Reference pick;
                // Only whole conduits can be picked, and Esc ends the compare without a message.
                try { pick = uidoc.Selection.PickObject(ObjectType.Element, new ConduitOnlyFilter(), "Select any conduit of the generated run to compare"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                var picked = doc.GetElement(pick.ElementId) as Conduit;
                if (picked == null) { TaskDialog.Show("Compare", "Pick a conduit."); return; }
                // The stamp ties the conduit to a run instance and a template id; a conduit
                // without a run instance id cannot be compared.
                var stamp = RunInstanceStore.Read(picked);
                if (stamp == null || string.IsNullOrEmpty(stamp.RunInstanceId))
                {
                    TaskDialog.Show("Compare", "That conduit was not created by this tool (no run stamp), so it cannot be compared to a template.");
                    return;
                }
                // Session items are searched before the library, so a loaded run's template is
                // used ahead of a library template with the same id.
                var template = FindTemplate(s, library, stamp.TemplateId);
                if (template == null)
                {
                    TaskDialog.Show("Compare", "The source template '" + stamp.TemplateId + "' was not found in the loaded runs or the library.");
                    return;
                }
                // Every conduit carrying the same run instance id is collected and ordered into
                // one chain before the comparison.
                var ids = RunInstanceStore.FindByRunInstance(doc, stamp.RunInstanceId);
                var chain = GatherAndOrder(doc, ids);
                if (chain.Count == 0) { TaskDialog.Show("Compare", "No conduit elements found for that run instance."); return; }

                // Revit may order connected segments start→end OR end→start. Compare both the as-built chain and its
                // reverse and keep the result with fewer differences.
                var snapForward = MakeSnapshot(template, stamp, chain);
                var snapReverse = MakeSnapshot(template, stamp, ReverseChain(chain));
                var cmp = RouteComparer.Compare(template, snapForward, null);
                var cmpRev = RouteComparer.Compare(template, snapReverse, null);
                // Forward wins ties, because the reverse result is chosen only when it has
                // strictly fewer diffs. The chosen result and the run instance id are kept on the
                // adaptive state.
                var result = s.Adaptive.LastCompare = cmpRev.Diffs.Count < cmp.Diffs.Count ? cmpRev : cmp;
                s.Adaptive.CompareRunInstanceId = stamp.RunInstanceId;
                TaskDialog.Show("Compare", "Status: " + result.Status + "\n\n" + (result.Matches ? "The built run matches its template."
                    : string.Join("\n", result.Diffs.Select(d => d.Message))));
            }
            catch (Exception ex) { RunLogger.Error("Compare failed", ex); TaskDialog.Show("Compare", "Comparison failed.\n\n" + ex.Message); }
        }

        private static ConduitRouteIQ.Core.RunTemplate.ConduitRunTemplate FindTemplate(RunWorkspaceSession s, RunTemplateLibrary library, string templateId)
        {
            // A null or empty id finds nothing. A failure while listing the library is swallowed
            // and treated as "not found".
            if (string.IsNullOrEmpty(templateId)) return null;
            foreach (var it in s.Items) if (it?.Template != null && it.Template.TemplateId == templateId) return it.Template;
            try { foreach (var t in library.List().Templates) if (t.TemplateId == templateId) return t; } catch { }
            return null;
        }

        private List<AsBuiltSegment> GatherAndOrder(Document doc, List<ElementId> ids)
        {
            var segs = new List<AsBuiltSegment>();
            // Missing elements, non-conduits and conduits without a location curve are skipped, so
            // the chain can be shorter than the id list.
            foreach (var id in ids)
            {
                var c = doc.GetElement(id) as Conduit;
                if (c == null) continue;
                var lc = c.Location as LocationCurve;
                if (lc?.Curve == null) continue;
                // Curve end 0 becomes Start and end 1 becomes End; OrderChain may swap them later.
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                var seg = new AsBuiltSegment
                {
                    Start = new Vec3(a.X, a.Y, a.Z), End = new Vec3(b.X, b.Y, b.Z),
                    DiameterFeet = SafeDiameter(c), TypeName = SafeTypeName(doc, c), ElementId = id.Value
                };
                // Connection flags are read per end before ordering, so SwapEnds can move them
                // together with the points.
                ConnectorState(c, a, b, seg);
                segs.Add(seg);
            }
            return OrderChain(segs);
        }

        // Revit may order connected conduits start→end or end→start. Start from the end with the fewest coincident
        // neighbours, then chain each next segment off the nearest remaining endpoint.
        private static List<AsBuiltSegment> OrderChain(List<AsBuiltSegment> segs)
        {
            // An empty list or a single segment is returned as given, without any swap.
            if (segs.Count <= 1) return segs;
            const double tol = 1.0 / 96.0; // 1/8 in, in feet
            int firstIdx = 0; bool firstReversed = false; int bestNeighbours = int.MaxValue;
            // Picks the endpoint with the fewest nearby endpoints as the open start of the chain.
            // Example: X runs (1,0,0)→(2,0,0) and Y runs (1,0,0)→(0,0,0). X.Start touches Y (1
            // neighbour) and X.End touches nothing (0), so X is chosen reversed. Ties keep the
            // earliest index and prefer the start, because both tests use strict less-than.
            for (int i = 0; i < segs.Count; i++)
            {
                int ns = Coincidences(segs, i, segs[i].Start, tol); // neighbours at start → start is outside → as-is
                int ne = Coincidences(segs, i, segs[i].End, tol);   // neighbours at end → end is outside → reverse
                if (ns < bestNeighbours) { bestNeighbours = ns; firstIdx = i; firstReversed = false; }
                if (ne < bestNeighbours) { bestNeighbours = ne; firstIdx = i; firstReversed = true; }
            }
            var remaining = new List<AsBuiltSegment>(segs);
            var first = remaining[firstIdx];
            remaining.RemoveAt(firstIdx);
            if (firstReversed) SwapEnds(first);
            var ordered = new List<AsBuiltSegment> { first };
            var current = first;
            // Greedy walk: each step takes the remaining endpoint nearest the current end, with no
            // tolerance, and flips that segment when its End was the nearer one. In the example, X
            // reversed ends at (1,0,0), which is 0 from Y.Start, giving (2,0,0)→(1,0,0)→(0,0,0).
            // Branched or disconnected sets still come out as one list, joined at the nearest
            // gaps.
            while (remaining.Count > 0)
            {
                var want = current.End;
                int bestIdx = 0; double best = double.MaxValue; bool bestReversed = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double ds = want.DistanceTo(remaining[i].Start);
                    double de = want.DistanceTo(remaining[i].End);
                    if (ds < best) { best = ds; bestIdx = i; bestReversed = false; }
                    if (de < best) { best = de; bestIdx = i; bestReversed = true; }
                }
                current = remaining[bestIdx];
                remaining.RemoveAt(bestIdx);
                if (bestReversed) SwapEnds(current);
                ordered.Add(current);
            }
            return ordered;
        }

        private static int Coincidences(List<AsBuiltSegment> segs, int self, Vec3 pt, double tol)
        {
            // Counts the other segments that have either endpoint within tol of pt; a segment
            // touching at both of its ends still counts once.
            int n = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                if (i == self) continue;
                if (pt.DistanceTo(segs[i].Start) < tol || pt.DistanceTo(segs[i].End) < tol) n++;
            }
            return n;
        }

        private static void SwapEnds(AsBuiltSegment s)
        {
            // Swaps in place, so the segments passed to OrderChain come back flipped, with their
            // connection flags swapped along with the points.
            var t = s.Start; s.Start = s.End; s.End = t;
            var c = s.StartConnected; s.StartConnected = s.EndConnected; s.EndConnected = c;
        }

        private static List<AsBuiltSegment> ReverseChain(List<AsBuiltSegment> chain)
        {
            // Builds new segments in reverse order, each one flipped, and leaves the forward chain
            // unchanged for its own comparison.
            var rev = new List<AsBuiltSegment>(chain.Count);
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                var u = chain[i];
                rev.Add(new AsBuiltSegment { Start = u.End, End = u.Start, StartConnected = u.EndConnected, EndConnected = u.StartConnected,
                    DiameterFeet = u.DiameterFeet, TypeName = u.TypeName, LevelName = u.LevelName, ElementId = u.ElementId });
            }
            return rev;
        }

        private static AsBuiltSnapshot MakeSnapshot(ConduitRouteIQ.Core.RunTemplate.ConduitRunTemplate template,
            RunInstanceStamp stamp, List<AsBuiltSegment> ordered)
        {
            // The generated template version stays null. The insertion point and rotation come
            // from the first chained segment; an empty chain keeps the snapshot's defaults.
            var snap = new AsBuiltSnapshot
            {
                TemplateId = stamp.TemplateId, RunInstanceId = stamp.RunInstanceId,
                GeneratedTemplateVersion = null
            };
            snap.Segments.AddRange(ordered);
            if (ordered.Count > 0)
            {
                snap.InsertionWorld = ordered[0].Start;
                snap.RotationDeg = DeriveRotationDeg(template, ordered[0]);
            }
            return snap;
        }

        private static double DeriveRotationDeg(ConduitRouteIQ.Core.RunTemplate.ConduitRunTemplate t, AsBuiltSegment first)
        {
            // Rotation is in plan only: both first-segment directions go through Atan2 on X and Y,
            // and Z is ignored. Example: a template at 170° and an as-built run at -170° give
            // -340, and adding 360 turns it into 20. A template without segments gives 0.
            if (t.Segments == null || t.Segments.Count == 0) return 0;
            var tmplDir = (t.Segments[0].EndDelta - t.Segments[0].StartDelta).Normalized(1e-9);
            var firstDir = (first.End - first.Start).Normalized(1e-9);
            double a = Math.Atan2(tmplDir.Y, tmplDir.X), b = Math.Atan2(firstDir.Y, firstDir.X);
            double deg = (b - a) * 180.0 / Math.PI;
            while (deg > 180) deg -= 360;
            while (deg < -180) deg += 360;
            return deg;
        }

        private static double SafeDiameter(Conduit c)
        {
            // Reads the diameter parameter first. It falls back to the Diameter property when the
            // parameter is missing or throws, and to 0 when that also throws.
            try { var p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM); if (p != null) return p.AsDouble(); } catch { }
            try { return c.Diameter; } catch { return 0; }
        }

        private static string SafeTypeName(Document doc, Conduit c)
        {
            // Any failure, or a missing type element, returns null instead of a name.
            try { var t = doc.GetElement(c.GetTypeId()); return t != null ? t.Name : null; } catch { return null; }
        }

        private static void ConnectorState(Conduit c, XYZ a, XYZ b, AsBuiltSegment seg)
        {
            try
            {
                // Each connector is assigned to the curve end its origin is nearer to; an equal
                // distance goes to the End side. When several connectors are near the same end,
                // the last one read sets the flag. Any exception leaves the flags at their
                // defaults.
                var cm = c.ConnectorManager;
                if (cm == null) return;
                foreach (Connector conn in cm.Connectors)
                {
                    var o = conn.Origin;
                    if (o.DistanceTo(a) < o.DistanceTo(b)) seg.StartConnected = conn.IsConnected;
                    else seg.EndConnected = conn.IsConnected;
                }
            }
            catch { }
        }

        private static string FirstDiag(IEnumerable<ConduitRouteIQ.Core.RunTemplate.RunDiagnostic> ds)
        {
            // Runs two passes: the first Error message, otherwise the first message of any
            // severity, otherwise an empty string. The sequence is enumerated twice.
            foreach (var d in ds) if (d.Severity == ConduitRouteIQ.Core.RunTemplate.RunDiagnosticSeverity.Error) return d.Message;
            foreach (var d in ds) return d.Message;
            return "";
        }

        /// <summary>
        /// Converts feet to inches with up to two decimals; for example, 0.0417 ft becomes "0.5
        /// in".
        /// </summary>
        private static string In(double feet) => (feet * 12.0).ToString("0.##") + " in";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Without an active UI document or document, the command returns Cancelled before any
            // logging session starts.
            var uidoc = commandData?.Application?.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null)
            {
                TaskDialog.Show("Record / Rebuild Conduit Runs", "Open a project first.");
                return Result.Cancelled;
            }

            RunLogger.BeginSession("ConduitRouteIQ — Record / Rebuild Conduit Runs",
                "Doc: " + doc.Title + " | Revit: " + commandData.Application.Application.VersionNumber);
            try
            {
                // One library, at the default root, is shared by the form and by CompareRun for
                // template lookups.
                var library = new RunTemplateLibrary(RunTemplateLibrary.DefaultRoot());

                // Host types, levels and the conduit index are collected before the first form
                // display, so the form has them even before any scan; Scan and RebuildBatch
                // refresh them later.
                var hostConduitTypes = CollectHostTypes(doc);
                var hostTypeNames = hostConduitTypes.Select(h => h.Name).ToList();
                var links = ConduitScopeCollector.LoadedLinks(doc)
                    .Select(li => new MultiRunWorkspaceForm.LinkChoice { Id = li.Id.Value, Name = SafeLinkName(li) }).ToList();
                var revitVersion = commandData.Application.Application.VersionNumber;
                // The assembly version is passed to every BatchRebuilder as the creation version.
                var creationVersion = SafeAssemblyVersion();

                var session = new RunWorkspaceSession();
                session.HostTypeNames = hostTypeNames;
                session.HostTypes = hostConduitTypes;
                session.HostLevels = CollectHostLevels(doc);
                session.HostIndex = HostConduitIndex.Build(doc);
                bool keepOpen = true;
                // Each pass shows the form modally, closes it, and then performs the chosen action
                // with the form gone, so Revit picks, transactions and dialogs can run. The same
                // session is passed back in, so items, picked points and adaptive settings carry
                // over between actions.
                while (keepOpen)
                {
                    MultiRunWorkspaceForm.WorkspaceAction action;
                    RunBatchItem zoomItem = null;
                    using (var dlg = new MultiRunWorkspaceForm(library, session, links, hostTypeNames, hostConduitTypes))
                    {
                        dlg.ShowDialog();    // Esc / Cancel closes without acting
                        action = dlg.Action;
                        // The zoom target is read before the form is disposed.
                        zoomItem = dlg.ZoomTarget;
                    }

                    switch (action)
                    {
                        case MultiRunWorkspaceForm.WorkspaceAction.ScanRuns:
                            Scan(uidoc, doc, session, revitVersion, hostTypeNames, hostConduitTypes);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.PickStartPoint:
                            PickStart(uidoc, session);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.Preview:
                            Preview(doc, uidoc, session);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.ClearPreview:
                            RemovePreview(doc);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.Rebuild:
                            RebuildBatch(uidoc, doc, session, creationVersion);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.ZoomToSource:
                            Zoom(uidoc, zoomItem);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.PickFitStart:
                            PickFitPoint(uidoc, session, true);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.PickFitEnd:
                            PickFitPoint(uidoc, session, false);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.PreviewFit:
                            PreviewFit(doc, session);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.BuildFit:
                            BuildFit(doc, session, creationVersion);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.PreviewBank:
                            PreviewBank(doc, session);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.BuildBank:
                            BuildBank(doc, session, creationVersion);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.BuildFieldMarkers:
                            BuildFieldMarkers(doc, session);
                            break;
                        case MultiRunWorkspaceForm.WorkspaceAction.CompareSelectedRun:
                            CompareRun(uidoc, doc, session, library);
                            break;
                        // Any action value not listed above ends the loop.
                        default:
                            keepOpen = false;
                            break;
                    }
                }

                RemovePreview(doc);     // leaving / cancelling the workspace clears the preview
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                RunLogger.Error("Record / Rebuild Conduit Runs failed", ex);
                // The preview is also cleared on failure; RemovePreview logs its own errors
                // instead of throwing, so the error dialog below still appears.
                RemovePreview(doc);
                TaskDialog.Show("Record / Rebuild Conduit Runs", "The command failed.\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        // ── Scan ──────────────────────────────────────────────────────────────

        private void Scan(UIDocument uidoc, Document host, RunWorkspaceSession s, string revitVersion,
                          List<string> typeNames, List<HostConduitType> hostTypes)
        {
            try
            {
                Document source = host;
                Transform sourceToHost = Transform.Identity;      // linked-frame → HOST frame
                RunLinkSource linkInfo = null;
                string sourceLabel = "Host model";

                // A link source is scanned in the link's own document, and its results are mapped
                // into the host frame with the instance's total transform. A missing or unloaded
                // link stops the scan with a message.
                if (s.SourceKind == RunSourceKind.Link)
                {
                    var li = host.GetElement(new ElementId(s.SelectedLinkInstanceId)) as RevitLinkInstance;
                    var ld = li != null ? SafeLinkDoc(li) : null;
                    if (li == null || ld == null) { TaskDialog.Show("Scan", "The selected link is unloaded or missing."); return; }
                    source = ld;
                    sourceToHost = li.GetTotalTransform();
                    sourceLabel = SafeLinkName(li);
                    // The link's identity and its flattened transform are passed to discovery
                    // together with the transform.
                    linkInfo = BuildLinkSource(li, ld, sourceToHost);
                }

                // Gather candidate conduits.
                var conduits = new List<Conduit>();
                // Picking is used only for a host source. The Selected scope with a link source
                // falls through to the last branch and scans the whole linked model.
                if (s.Scope == RunScope.Selected && s.SourceKind == RunSourceKind.Host)
                {
                    try
                    {
                        var refs = uidoc.Selection.PickObjects(ObjectType.Element, new ConduitSelectionFilter(),
                            "Select one or more conduits, then click Finish (Esc to cancel)");
                        // Picked elements that are not conduits are ignored, and Esc returns from
                        // Scan without touching the session.
                        foreach (var r in refs) if (host.GetElement(r.ElementId) is Conduit c) conduits.Add(c);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; } // user pressed Esc
                }
                else if (s.Scope == RunScope.ActiveView)
                {
                    // Host → view-filtered. Linked → conduits narrowed to link ∩ view crop/section box ∩ view range.
                    if (s.SourceKind == RunSourceKind.Host)
                    {
                        conduits = ConduitScopeCollector.HostConduitsInView(host, host.ActiveView);
                    }
                    else
                    {
                        var li = host.GetElement(new ElementId(s.SelectedLinkInstanceId)) as RevitLinkInstance;
                        // For a link in the active view, the collector reports counts at each
                        // narrowing stage, and they go only to the log.
                        var funnel = ConduitScopeCollector.LinkConduitsInViewDetailed(host, host.ActiveView, li);
                        conduits = funnel.Conduits;
                        RunLogger.Info("[Scan] Linked In-View funnel for '" + (funnel.LinkLabel ?? sourceLabel) + "': all-in-link="
                            + funnel.AllInLinkedModel + ", collector=" + funnel.CollectorReturned
                            + ", after crop/section=" + funnel.AfterCropSectionBox + ", after view-range=" + funnel.AfterViewRange
                            + (funnel.LinkHidden ? " (link instance hidden in view)" : ""));
                    }
                }
                else
                {
                    // Whole-model scope takes every conduit in the link document or in the host
                    // project.
                    conduits = s.SourceKind == RunSourceKind.Link
                        ? ConduitScopeCollector.LinkConduitsAllInModel(source)
                        : ConduitScopeCollector.ConduitsInProject(source);
                }

                if (conduits.Count == 0) { TaskDialog.Show("Scan", "No conduits found for the chosen source and scope."); return; }
                // A linked scan asks the user to confirm the count; declining returns before
                // discovery and leaves the session unchanged.
                if (s.SourceKind == RunSourceKind.Link && !ConfirmLinkedCount(conduits.Count, sourceLabel, s.Scope)) return;

                // Only the active-view scope tells discovery that the candidates are limited to
                // the view.
                bool visibleScope = s.Scope == RunScope.ActiveView;
                var discovery = new ConduitRunDiscovery(source, sourceToHost, sourceLabel, linkInfo, revitVersion);
                var dlg = IqProgressDialog.Show(ConduitRouteIQ.UI.IqUiContext.Current, "Scanning conduit runs", true);
                List<DiscoveredRun> discovered;
                try
                {
                    // Each stage message updates the dialog, and the callback returns false once
                    // cancel is requested.
                    discovered = discovery.Discover(conduits, msg => { dlg.Stage(msg); return !dlg.CancelRequested; }, visibleScope);
                }
                finally { try { dlg.Complete("Scanned"); dlg.Close(); } catch { } }
                // The scan summary goes to the diagnostics log (RunLogger), not the user-facing window.
                RunLogger.Info("[Scan] grouped " + conduits.Count + " candidate conduit(s) into " + discovered.Count + " run(s).");

                // Host types, levels and the conduit index are refreshed so the session matches
                // the host model at scan time; then the item list is replaced as a whole.
                s.HostTypeNames = typeNames;
                s.HostTypes = hostTypes;
                s.HostLevels = CollectHostLevels(host);
                s.HostIndex = HostConduitIndex.Build(host);
                // Each discovered run becomes an item that is preselected only when supported;
                // unsupported runs get a display name ending in "(unsupported)".
                s.Items = discovered.Select(r => new RunBatchItem
                {
                    Template = r.Template,
                    SourceLabel = r.SourceLabel,
                    Selected = r.Supported,
                    DisplayName = r.Supported ? null : r.SourceLabel + " (unsupported)",
                    SourceElementIds = r.SourceElementIds,
                    Diagnostics = r.Diagnostics
                }).ToList();
                // RecomputeAll runs after the item list is replaced, so it works on the newly
                // discovered items.
                s.RecomputeAll();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user cancelled the scan */ }
            catch (Exception ex)
            {
                RunLogger.Error("Scan failed", ex);
                TaskDialog.Show("Scan", "Scan failed.\n\n" + ex.Message);
            }
        }

        // ── Pick / preview / rebuild ──────────────────────────────────────────

        private void PickStart(UIDocument uidoc, RunWorkspaceSession s)
        {
            try
            {
                var p = uidoc.Selection.PickPoint("Pick the batch start point");
                // A picked point becomes the batch start; cancelling keeps the previous start.
                if (p != null) { s.HasPickedPoint = true; s.PickedPoint = new Vec3(p.X, p.Y, p.Z); }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user cancelled the pick */ }
            catch (Exception ex)
            {
                RunLogger.Warn("Pick start failed: " + ex.Message);
                TaskDialog.Show("Pick", "Could not pick a point (try a plan view).\n\n" + ex.Message);
            }
        }

        private void Preview(Document doc, UIDocument uidoc, RunWorkspaceSession s)
        {
            try
            {
                // Recomputed first, so the colours reflect the current settings and plans.
                s.RecomputeAll();
                var runs = new List<ConduitRouteIQ.Services.RunPreviewService.PreviewRun>();
                foreach (var it in s.Items)
                {
                    // Only selected items with a buildable plan are drawn; every other item is
                    // skipped, whatever its status.
                    if (it == null || !it.Selected || it.Plan == null || !it.Plan.CanBuild) continue;
                    // Preview the same status the grid shows (plan status AND conflict).
                    var st = it.Status(s.ConflictBehavior);
                    byte r, g, b;
                    if (st == RunReviewStatus.Ready) { r = 40; g = 160; b = 60; }          // green = Ready
                    else if (st == RunReviewStatus.ExistingConflict) { r = 230; g = 150; b = 30; }   // orange = existing conflict
                    else { r = 210; g = 60; b = 60; }                                      // red = any other status
                    runs.Add(new ConduitRouteIQ.Services.RunPreviewService.PreviewRun { Plan = it.Plan, R = r, G = g, B = b });
                }
                if (runs.Count == 0) { TaskDialog.Show("Preview", "No selected runs are previewable."); return; }

                using (var t = new Transaction(doc, "ConduitRouteIQ — Preview"))
                {
                    t.Start();
                    // Drawn in the active view within one committed transaction; failures are only
                    // logged.
                    ConduitRouteIQ.Services.RunPreviewService.ShowBatch(doc, doc.ActiveView, runs);
                    t.Commit();
                }
            }
            catch (Exception ex) { RunLogger.Warn("Preview failed: " + ex.Message); }
        }

        private void RemovePreview(Document doc)
        {
            try
            {
                // Does nothing for a null or read-only document or when no preview exists, so
                // callers can call it at any time. It opens its own transaction, so Revit refuses
                // it while another transaction is open.
                if (doc == null || doc.IsReadOnly) return;
                if (!ConduitRouteIQ.Services.RunPreviewService.Exists(doc)) return;
                using (var t = new Transaction(doc, "ConduitRouteIQ — Clear Preview"))
                {
                    t.Start();
                    ConduitRouteIQ.Services.RunPreviewService.Remove(doc);
                    t.Commit();
                }
            }
            catch (Exception ex) { RunLogger.Warn("Clear preview failed: " + ex.Message); }
        }

        private void RebuildBatch(UIDocument uidoc, Document doc, RunWorkspaceSession s, string creationVersion)
        {
            try
            {
                // The license gate comes first. A fresh host index and a recompute follow, so
                // readiness reflects the model as it is now.
                if (!ConduitRouteIQ.App.LicenseGate.Ensure("routing.execute", "Rebuild Conduit Runs")) return;
                s.HostIndex = HostConduitIndex.Build(doc);     // fresh host index for this rebuild action
                s.RecomputeAll();

                // ALL-OR-NOTHING route-group gate: before ANY transaction, check every group member. If a selected group
                // has members that are not ready, nothing rebuilds (no partial group).
                var gate = s.CheckGroupsAllOrNothing();
                // A failed gate stops the whole action with a dialog showing blocker counts by
                // category, and each reason line in the expanded area.
                if (!gate.Ok)
                {
                    var msg = new System.Text.StringBuilder();
                    msg.AppendLine("The route group '" + gate.GroupName + "' rebuilds all-or-nothing, but " + gate.Blockers.Count + " member(s) are not ready:");
                    foreach (var kv in gate.CountsByCategory()) msg.AppendLine("   • " + kv.Value + " " + kv.Key);
                    msg.AppendLine();
                    msg.AppendLine("Nothing was built. Resolve/approve and select every member, or enable");
                    msg.AppendLine("\"Rebuild group members individually\" under Advanced Options.");
                    new TaskDialog("Rebuild Conduit Runs")
                    {
                        MainInstruction = "Route group cannot rebuild",
                        MainContent = msg.ToString(),
                        ExpandedContent = string.Join("\n", gate.ReasonLines()),
                        CommonButtons = TaskDialogCommonButtons.Close, DefaultButton = TaskDialogResult.Close
                    }.Show();
                    return;
                }

                var requests = new List<BatchRunRequest>();
                foreach (var it in s.Items)
                {
                    // Only selected items that pass IsRebuildReady become requests, each using the
                    // session's effective template for that item.
                    if (it == null || !it.Selected || !s.IsRebuildReady(it)) continue;
                    var tpl = s.EffectiveTemplate(it);
                    requests.Add(new BatchRunRequest
                    {
                        Plan = it.Plan, Template = tpl, Conflict = it.Conflict, Name = it.Name,
                        RollbackIfSkipped = it.InGroup && !s.GroupIndividualControl  // group member choosing "individually" ⇒ per-run partial build
                    });
                }

                // With nothing ready, no preflight, provisioning or transaction takes place.
                if (requests.Count == 0) { TaskDialog.Show("Rebuild", "No selected runs are Ready to rebuild."); return; }

                // Tear down the review preview BEFORE the rebuild's transaction(s): clearing it inside the batch could be
                // rolled back along with the batch, leaving stale preview geometry behind.
                RemovePreview(doc);

                // Preflight gate BEFORE the fabrication transactions: the user decides before any delete/create/commit
                // happens. Missing link union coupling types are provisioned first.
                if (!PreflightGate(doc, requests, s.HostTypes)) return;
                // Coupling provisioning runs only after the preflight accepts, and only when
                // linked runs need recorded union types. Its cache and failures go to the
                // rebuilder.
                var couplingNeeds = GatherCouplingNeeds(requests);
                var provision = couplingNeeds.Count > 0 ? CouplingProvisioning.Ensure(doc, couplingNeeds) : new CouplingProvisionResult();
                var rebuilder = new BatchRebuilder(doc, creationVersion, provision.Cache, provision.Failures);
                var dlg = IqProgressDialog.Show(ConduitRouteIQ.UI.IqUiContext.Current, "Rebuilding conduit runs", true);
                BatchRebuildResult result;
                try
                {
                    // Unlike RunBatch, conflict handling follows the session's ConflictBehavior,
                    // and each request carries its own conflict.
                    result = rebuilder.Rebuild(requests, s.ConflictBehavior, s.CommitPolicy, s.ConnectEnds,
                        (done, total, name) => { dlg.Report(done, total, name); return !dlg.CancelRequested; },
                        rr => ApproveSummary(rr));
                }
                finally { try { dlg.Complete("Done"); dlg.Close(); } catch { } }

                ShowResult(result);
            }
            catch (Exception ex)
            {
                RunLogger.Error("Batch rebuild failed", ex);
                TaskDialog.Show("Rebuild", "The rebuild failed.\n\n" + ex.Message);
            }
        }

        /// <summary>Recorded union coupling types that linked-source runs need, for provisioning.</summary>
        private static List<CouplingNeed> GatherCouplingNeeds(List<BatchRunRequest> requests)
        {
            // Only requests with a plan and a template whose link instance id is nonzero
            // contribute. Within them, only coupling fittings whose source is a union with a
            // recorded family and type are added, one need per fitting.
            var list = new List<CouplingNeed>();
            foreach (var req in requests)
            {
                var tpl = req.Template;
                long linkId = tpl != null && tpl.LinkSource != null ? tpl.LinkSource.LinkInstanceId : 0;
                if (linkId == 0 || req.Plan == null) continue;
                foreach (var pf in req.Plan.Fittings)
                {
                    if (pf.Kind != FittingKind.Coupling) continue;
                    var src = pf.Source;
                    if (src == null || !src.IsSourceUnion || !FittingFidelity.HasRecordedType(src.FamilyName, src.TypeName)) continue;
                    list.Add(new CouplingNeed { Family = src.FamilyName, Type = src.TypeName, LinkInstanceId = linkId });
                }
            }
            return list;
        }

        private static bool ApproveSummary(BatchRebuildResult r)
        {
            // When ShouldPromptApproval rejects the success count, this returns false without a
            // dialog. Otherwise Yes, the default, returns true and No returns false.
            if (!BatchResultText.ShouldPromptApproval(r.Succeeded)) return false;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Rebuild summary — approve to keep, cancel to roll back everything:");
            sb.AppendLine();
            sb.AppendLine("Succeeded: " + r.Succeeded + "   Skipped: " + r.Skipped + "   Failed: " + r.Failed);
            var td = new TaskDialog("Approve rebuild")
            {
                MainInstruction = "Keep " + r.Succeeded + " rebuilt run(s)?",
                MainContent = sb.ToString(),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.Yes
            };
            return td.Show() == TaskDialogResult.Yes;
        }

        /// <summary>
        /// Flat (run, code, message) source data for failure classification: every run the rebuilder attempted and
        /// failed, in order. Prefers the plan-level error diagnostics; falls back to the run's own outcome message
        /// for failures without them.
        /// </summary>
        private static List<RunFailure> CollectRunFailures(BatchRebuildResult r)
        {
            var list = new List<RunFailure>();
            if (r == null || r.Runs == null) return list;
            foreach (var run in r.Runs)
            {
                // Runs that were built or skipped are not failures.
                if (run == null || run.Built || run.Skipped) continue;
                var failures = run.Outcome != null ? run.Outcome.Failures : null;
                // Only Error-severity diagnostics are added, so a run whose failures list has no
                // Error entry adds nothing. A run with no failures at all falls back to its own
                // message, but only when it has a name.
                if (failures != null && failures.Count > 0)
                {
                    foreach (var d in failures)
                        if (d != null && d.Severity == RunDiagnosticSeverity.Error)
                            list.Add(new RunFailure(run.Name, d.Code, d.Message));
                }
                else if (!string.IsNullOrEmpty(run.Name))
                {
                    list.Add(new RunFailure(run.Name, null, run.Message));
                }
            }
            return list;
        }

        private static void ShowResult(BatchRebuildResult r)
        {
            // Outcome text + grouped failures + the result dialog (with the successful-run roster and failed runs).
            var groups = FailureClassifier.Group(CollectRunFailures(r));
            var presentation = BatchResultPresenter.Build(r.Succeeded, r.Failed, r.Skipped, r.Committed, groups, r.FailedRunNames);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(BatchResultText.OutcomeHeadline(r.Succeeded, r.Failed, r.Committed));
            sb.AppendLine();
            sb.AppendLine("Kept/Succeeded: " + r.Succeeded + "   Skipped: " + r.Skipped + "   Failed/Rolled back: " + r.Failed);
            // The kept-element line appears only when the batch committed and kept at least one
            // element.
            if (r.Committed && r.KeptElementCount > 0)
                sb.AppendLine("Kept " + r.KeptElementCount + " element(s) from " + r.Succeeded + " successful run(s).");

            if (groups.Count > 0)
            {
                sb.AppendLine();
                foreach (var line in FailureClassifier.SummaryLines(groups)) sb.AppendLine(line);
            }

            // Full roster of runs that actually built successfully (uncapped), so they aren't lost among failures.
            var successful = r.Runs != null
                ? r.Runs.Where(run => run != null && run.Built && !run.Skipped).ToList()
                : new List<BatchRunResult>();
            if (successful.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Successful runs (" + successful.Count + "):");
                foreach (var run in successful)
                    sb.AppendLine("  " + run.Name);
            }

            if (r.Failed > 0 && r.FailedRunNames != null && r.FailedRunNames.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Failed / rolled-back runs (" + r.FailedRunNames.Count + ") — review:");
                // The failed roster is built by BatchResultText from the failed names and reasons,
                // with 200 passed as its last argument.
                foreach (var line in BatchResultText.FailedRosterLines(r.FailedRunNames, r.FailedRunReasons, 200))
                    sb.AppendLine("  " + line);
            }

            if (r.Failed > 0)
            {
                sb.AppendLine();
                // When any run failed, an audit line compares rolled-back and residual element
                // counts, and at most the first 50 residual ids are listed.
                sb.AppendLine(BatchResultText.ResidualAuditLine(r.RolledBackElementCount, r.ResidualElementIds.Count));
                if (r.ResidualElementIds.Count > 0)
                    sb.AppendLine("  Survivors: " + string.Join(", ", r.ResidualElementIds.Take(50)));
            }

            sb.AppendLine();
            sb.AppendLine("Full developer diagnostics are written to the ConduitRouteIQ log.");

            // The modal result dialog receives both the structured presentation and the text body,
            // and is disposed when it closes.
            using (var form = new ConduitRouteIQ.UI.RebuildResultDialog(presentation, sb.ToString()))
            {
                form.ShowDialog();
            }
        }

        // ── Zoom ──────────────────────────────────────────────────────────────

        private void Zoom(UIDocument uidoc, RunBatchItem item)
        {
            try
            {
                // A null item, or one without source ids, does nothing.
                if (item == null || item.SourceElementIds == null || item.SourceElementIds.Count == 0) return;
                // Ids that do not resolve in the host document are dropped. When none remain, the
                // linked-model message is shown instead of zooming.
                var ids = item.SourceElementIds.Select(v => new ElementId(v)).Where(id => uidoc.Document.GetElement(id) != null).ToList();
                // Selects the elements and brings them into view.
                if (ids.Count > 0) { uidoc.Selection.SetElementIds(ids); uidoc.ShowElements(ids); }
                else TaskDialog.Show("Zoom", "This run is in a linked model; select it in the link for a closer look.");
            }
            catch (Exception ex) { RunLogger.Warn("Zoom failed: " + ex.Message); }
        }

        private static RunLinkSource BuildLinkSource(RevitLinkInstance link, Document ld, Transform x)
        {
            // Flattens the link's total transform into scalar basis and origin fields, next to the
            // instance name, linked title, path and instance id. The path is null when it cannot
            // be read.
            return new RunLinkSource
            {
                LinkInstanceName = SafeLinkName(link), LinkedDocumentTitle = ld.Title, LinkedDocumentPath = SafePath(ld),
                LinkInstanceId = link.Id.Value,
                BasisXX = x.BasisX.X, BasisXY = x.BasisX.Y, BasisXZ = x.BasisX.Z,
                BasisYX = x.BasisY.X, BasisYY = x.BasisY.Y, BasisYZ = x.BasisY.Z,
                BasisZX = x.BasisZ.X, BasisZY = x.BasisZ.Y, BasisZZ = x.BasisZ.Z,
                OriginX = x.Origin.X, OriginY = x.Origin.Y, OriginZ = x.Origin.Z
            };
        }

        /// <summary>
        /// Auto-detected HOST Levels, sorted bottom→top, taken from the model itself. A document with no Level
        /// elements returns an empty list.
        /// </summary>
        private static List<LevelInfo> CollectHostLevels(Document host)
        {
            try
            {
                // Any failure is logged and returns an empty list.
                return new FilteredElementCollector(host).OfClass(typeof(Level)).Cast<Level>()
                    .Select(l => new LevelInfo { Name = l.Name, Elevation = l.Elevation })
                    .OrderBy(l => l.Elevation).ToList();
            }
            catch (Exception ex) { RunLogger.Warn("Collect host levels failed: " + ex.Message); return new List<LevelInfo>(); }
        }

        private static List<HostConduitType> CollectHostTypes(Document host)
        {
            try
            {
                // Types are sorted by name, then by family name, case-insensitively in the current
                // culture, before AssignDisplayNames runs on the sorted list. Any failure is
                // logged and returns an empty list.
                var types = new FilteredElementCollector(host).OfClass(typeof(ConduitType)).Cast<ConduitType>()
                    .Select(t => new HostConduitType { ElementId = t.Id.Value, FamilyName = t.FamilyName, Name = t.Name })
                    .OrderBy(h => h.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(h => h.FamilyName, StringComparer.CurrentCultureIgnoreCase).ToList();
                HostConduitTypes.AssignDisplayNames(types);
                return types;
            }
            catch (Exception ex) { RunLogger.Warn("Collect host conduit types failed: " + ex.Message); return new List<HostConduitType>(); }
        }

        private static bool ConfirmLinkedCount(int count, string sourceLabel, RunScope scope)
        {
            // The wording depends on scope: "visible" for the active view, otherwise "in linked
            // model". Yes is the default and the only answer that continues the scan.
            string where = scope == RunScope.ActiveView ? "visible" : "in linked model";
            var td = new TaskDialog("Scan")
            {
                MainInstruction = count + " " + where + " conduit(s) from " + (sourceLabel ?? "link"),
                MainContent = "Scan these conduits for runs? Cancel if this count is unexpected.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.Yes
            };
            return td.Show() == TaskDialogResult.Yes;
        }

        private static Document SafeLinkDoc(RevitLinkInstance li)
        {
            // Returns null when the link document cannot be read; Scan treats that like an
            // unloaded link.
            try { return li.GetLinkDocument(); } catch { return null; }
        }

        private static string SafeLinkName(RevitLinkInstance li)
        {
            // Falls back to "Link" when the instance name cannot be read.
            try { return li.Name; } catch { return "Link"; }
        }

        private static string SafePath(Document d)
        {
            try { return d.PathName; } catch { return null; }
        }

        private static string SafeAssemblyVersion()
        {
            try { return typeof(RecordRebuildRunsCommand).Assembly.GetName().Version.ToString(); }
            catch { return "1.0.0.0"; }
        }

        /// <summary>
        /// Assisted preflight gate. Runs BEFORE any fabrication transaction: classifies each run's fittings against
        /// its destination conduit type's fitting configuration, aggregates by conduit type, and shows one dialog
        /// only when blocking runs remain. Anything but OK = full cancel, nothing built.
        /// </summary>
        private bool PreflightGate(Document doc, List<BatchRunRequest> requests, List<HostConduitType> hostTypes)
        {
            List<PreflightDialog.TypeGroup> groups;
            int blockingRuns, warningRuns, readyRuns;
            try
            {
                groups = ComputePreflight(doc, requests, hostTypes, out blockingRuns, out warningRuns, out readyRuns);
            }
            catch (Exception ex)
            {
                // Never let the preflight computation break the rebuild: log and proceed — the rebuild's own per-run
                // validation still applies.
                RunLogger.Warn("Preflight computation failed (proceeding with rebuild): " + ex.Message);
                return true;
            }
            if (blockingRuns == 0) return true; // all ready/warning → no prompt, no build stoppage
            // When any run is blocking, only an OK from the dialog lets the rebuild go on; any
            // other result cancels before provisioning or building.
            using (var dlg = new PreflightDialog(groups, blockingRuns, warningRuns, readyRuns, requests.Count))
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        }

        private List<PreflightDialog.TypeGroup> ComputePreflight(Document doc, List<BatchRunRequest> requests,
            List<HostConduitType> hostTypes, out int blockingRuns, out int warningRuns, out int readyRuns)
        {
            blockingRuns = warningRuns = readyRuns = 0;
            // Host union keys are collected once per gate pass and reused for every request.
            var hostUnionKeys = CollectHostUnionKeys(doc);
            var linkLoadCache = new Dictionary<long, bool>();          // per-link loaded flag, computed once per gate pass
            var configByDest = new Dictionary<long, ConduitFittingConfig>(); // resolved destination type config, read once
            var groups = new Dictionary<long, PreflightDialog.TypeGroup>(); // keyed by destination type (0 = unresolved)

            foreach (var req in requests)
            {
                if (req == null || req.Plan == null) continue;
                // Requests that resolve to the same destination conduit type share one group, and
                // unresolved types share key 0. For example, three requests on one type plus one
                // unresolved request give two groups, with RunCount 3 and 1.
                var destType = ResolveDestType(doc, req, hostTypes);
                long key = destType != null ? destType.Id.Value : 0;

                ConduitFittingConfig destCfg = null;
                // A null destination type leaves destCfg null, so that group shows "(unknown)" for
                // its current bend and union.
                if (destType != null && !configByDest.TryGetValue(key, out destCfg))
                {
                    destCfg = ConduitTypeFittingReader.Read(destType);
                    configByDest[key] = destCfg;
                }

                var needs = RunFittingNeeds.Analyze(req.Plan);
                var recorded = RecordedSourceConfig.FromTemplate(req.Template);
                long linkId = req.Template != null && req.Template.LinkSource != null ? req.Template.LinkSource.LinkInstanceId : 0;

                // Coupling availability: a matching host union type, or a loaded source link.
                var couplingResolvable = new Dictionary<FittingTypeKey, bool>();
                foreach (var k in needs.RequiredCouplings)
                {
                    // A required coupling counts as resolvable when the host already has a union
                    // part with that family and type, or when the run comes from a link that is
                    // loaded now.
                    couplingResolvable[k] = hostUnionKeys.Contains(k) || (linkId != 0 && IsLinkLoaded(doc, linkId, linkLoadCache));
                }
                var result = PreflightClassifier.Classify(needs, destCfg, couplingResolvable, recorded);
                // Each request is counted in exactly one of blocking, warning or ready.
                if (result.Severity == PreflightSeverity.Blocking) blockingRuns++;
                else if (result.Severity == PreflightSeverity.Warning) warningRuns++;
                else readyRuns++;

                PreflightDialog.TypeGroup g;
                if (!groups.TryGetValue(key, out g))
                {
                    g = new PreflightDialog.TypeGroup
                    {
                        RebuildUsing = destCfg != null ? destCfg.TypeDisplay : (destType != null ? destType.Name : "(conduit type could not be resolved)"),
                        BendCurrent = destCfg != null ? destCfg.BendDisplay : "(unknown)",
                        UnionCurrent = destCfg != null ? destCfg.UnionDisplay : "(unknown)",
                        RecordedDisplay = recorded.Known ? recorded.TypeDisplay : "(source configuration unknown)",
                        BendRecorded = !recorded.Known ? "(unknown)" : (recorded.HasBend ? recorded.BendDisplay : "(none recorded)"),
                        UnionRecorded = !recorded.Known ? "(unknown)" : (recorded.HasUnion ? recorded.UnionDisplay : "(none recorded)"),
                        StatusLabel = result.StatusLabel,
                        Severity = result.Severity
                    };
                    groups[key] = g;
                }
                g.RunCount++;
                g.Counts.Add(result.Severity);
                // The first request in a group sets its labels. Later requests replace Severity
                // and StatusLabel only when their severity is strictly higher, so the group shows
                // its worst run.
                if (result.Severity > g.Severity) { g.Severity = result.Severity; g.StatusLabel = result.StatusLabel; }
                // Guidance: distinct blocking details, couplings excluded.
                foreach (var iss in result.Issues)
                    if (iss.Severity == PreflightSeverity.Blocking && iss.Fitting != PreflightFitting.Coupling && !g.Guidance.Contains(iss.Detail))
                        g.Guidance.Add(iss.Detail);

                // Connection guide: each fitting kind resolved against the recorded source and the destination type.
                string srcBend = recorded.Known && recorded.HasBend ? recorded.BendDisplay : null;
                string srcUnion = recorded.Known && recorded.HasUnion ? recorded.UnionDisplay : null;
                string bendHost = destCfg != null ? destCfg.BendDisplay : null;
                string unionHost = destCfg != null ? destCfg.UnionDisplay : null;
                g.Guide.Merge(PreflightGuide.FromResult(result, srcBend, srcUnion, bendHost, unionHost));
            }
            // Rows = problem conduit types only: Ready types are left out.
            var problems = groups.Values.Where(g => g.Severity != PreflightSeverity.Ready).ToList();
            problems.Sort((a, b) => b.Severity.CompareTo(a.Severity)); // BLOCKING rows first
            return problems;
        }

        private static ConduitType ResolveDestType(Document doc, BatchRunRequest req, List<HostConduitType> hostTypes)
        {
            try
            {
                // The plan's host type id is used first. When it is 0, the template's conduit type
                // name is matched against the host types. An element that is not a ConduitType, or
                // any exception, gives null.
                long id = req.Plan != null ? req.Plan.HostTypeElementId : 0;
                if (id == 0)
                {
                    var typeName = req.Template != null ? req.Template.ConduitTypeName : null;
                    var m = HostConduitTypes.Resolve(0, typeName, hostTypes);
                    if (m != null) id = m.ElementId;
                }
                if (id == 0) return null;
                return doc.GetElement(new ElementId(id)) as ConduitType;
            }
            catch { return null; }
        }

        private static bool IsLinkLoaded(Document doc, long linkInstanceId, Dictionary<long, bool> cache)
        {
            bool loaded;
            // Cached answers, including false, are reused within one preflight pass; a null cache
            // turns the caching off.
            if (cache != null && cache.TryGetValue(linkInstanceId, out loaded)) return loaded;
            loaded = false;
            try
            {
                var li = doc.GetElement(new ElementId(linkInstanceId)) as RevitLinkInstance;
                loaded = li != null && li.GetLinkDocument() != null;
            }
            catch { loaded = false; }
            if (cache != null) cache[linkInstanceId] = loaded;
            return loaded;
        }

        /// <summary>
        /// Host conduit-fitting types that are union parts (FittingAudit.IsUnionPartType), keyed by family and type name.
        /// </summary>
        private static HashSet<FittingTypeKey> CollectHostUnionKeys(Document doc)
        {
            var keys = new HashSet<FittingTypeKey>();
            try
            {
                // Only conduit-fitting family symbols are checked. A symbol that throws is
                // skipped, and the remaining ones are still read.
                var fss = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_ConduitFitting).Cast<FamilySymbol>();
                foreach (var fs in fss)
                {
                    try
                    {
                        if (!FittingAudit.IsUnionPartType(fs)) continue;
                        string fam = fs.Family != null ? fs.Family.Name : null;
                        // A symbol without a family is keyed with a null family name.
                        keys.Add(new FittingTypeKey(fam, fs.Name));
                    }
                    catch { }
                }
            }
            catch (Exception ex) { RunLogger.Warn("Collect host union keys failed: " + ex.Message); }
            return keys;
        }

        /// <summary>
        /// Accepts whole Conduit elements only and refuses every sub-element reference, such as
        /// faces or edges.
        /// </summary>
        private sealed class ConduitSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Conduit;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Applies the same rule as ConduitSelectionFilter; CompareRun uses it for its
        /// single-conduit pick.
        /// </summary>
        private sealed class ConduitOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Conduit;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
