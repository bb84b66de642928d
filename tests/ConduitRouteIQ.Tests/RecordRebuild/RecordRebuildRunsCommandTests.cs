/*
 * Runs the Record / Rebuild Runs command end to end against a model loaded from JSON, with a
 * WinForms timer answering each window the command opens. The tests cover scanning, offset
 * rebuilds that roll back a run which cannot build, fitting a run between two points, saving to
 * and loading from the route library, level mapping, banks of parallel runs and template
 * comparison. Each test lists its user steps in the order the windows appear, and Run fails if any
 * step goes unused. New elements are picked out by id, above the highest id the model held before
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;
using ConduitRouteIQ.Tests.App;
using Xunit;

namespace ConduitRouteIQ.Tests.RecordRebuild
{
    /// <summary>Record / Rebuild Runs through its own Execute on a stand-in document, the workspace answered as a user would.</summary>
    [Collection("Host")]
    public class RecordRebuildRunsCommandTests : IDisposable
    {
        private readonly TrialLicence _licence = new TrialLicence();   // the route library lives under its AppData
        /// <summary>
        /// Collects the task dialogs the command shows; the Compare test reads them back.
        /// </summary>
        private readonly TaskDialogs _dialogs = new TaskDialogs();

        public void Dispose()
        {
            _dialogs.Dispose();
            _licence.Dispose();
        }

        [Fact]
        public void ScanningTheProjectListsBothRunsWithTheirSegmentsAndElbows()
        {
            // Each test loads its own document, so one test's edits never reach another.
            var doc = Load();
            List<RunBatchItem> rows = null;
            // First workspace window: set the scope to the whole project and scan. Second: read
            // the scanned items and close.
            var result = Run(doc,
                Workspace(f => { Ctl<ComboBox>(f, "cmbScope").SelectedIndex = (int)RunScope.Project; Click(f, "btnScan"); }),
                Workspace(f => { rows = Session(f).Items.ToList(); Click(f, "btnClose"); }));

            Assert.Equal(Result.Succeeded, result);
            // One EMT run and one run of the No Bend type.
            Assert.Equal(2, rows.Count);
            var emt = rows.Single(r => r.TypeName == "EMT");
            Assert.Equal(2, emt.Template.Segments.Count);
            Assert.Single(emt.Template.Fittings);
            // 0.0625 ft is 3/4 inch (0.75 / 12).
            Assert.Equal(0.0625, emt.DiameterFeet, 6);
            Assert.Equal(17.0, emt.TotalLengthFeet, 6);   // 9 ft + 8 ft of conduit
            // Only the run's two conduits are source elements; the elbow is not among them.
            Assert.Equal(new long[] { 600, 601 }, emt.SourceElementIds.OrderBy(v => v).ToArray());
            Assert.Equal(2, rows.Single(r => r.TypeName == "No Bend").Template.Segments.Count);
        }

        [Fact]
        public void RebuildingAtAnOffsetMakesTheSameRunMovedStampedAndConnectedAndRollsBackTheRunThatCannotBuild()
        {
            var doc = Load();
            // Captured before Execute, so only elements the rebuild adds have larger ids.
            long highest = Highest(doc);
            string resultText = null;
            var result = Run(doc,
                Workspace(f => { Ctl<ComboBox>(f, "cmbScope").SelectedIndex = (int)RunScope.Project; Click(f, "btnScan"); }),
                Workspace(f =>
                {
                    // OffsetFromOriginal with X = 100 moves each rebuilt run 100 ft along X.
                    // ContinueOnFailure lets the EMT run commit though the other run fails.
                    Ctl<ComboBox>(f, "cmbPlacement").SelectedIndex = (int)PlacementMode.OffsetFromOriginal;
                    Ctl<TextBox>(f, "txtOffsetX").Text = "100";
                    Ctl<ComboBox>(f, "cmbPolicy").SelectedIndex = (int)BatchCommitPolicy.ContinueOnFailure;
                    Click(f, "btnRebuild");
                }),
                Step<PreflightDialog>(f => Click(f, "btnOk")),                 // the "No Bend" type blocks: rebuild anyway
                Step<RebuildResultDialog>(f => { resultText = Ctl<TextBox>(f, "txtDetail").Text; Click(f, "btnClose"); }),
                Workspace(f => Click(f, "btnClose")));

            Assert.Equal(Result.Succeeded, result);
            var added = new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.Id.Value > highest).ToList();
            // Ordered by start Y: the X leg starts at Y = 0 and the Y leg at Y = 1.
            var conduits = added.OfType<Conduit>().OrderBy(c => ((LocationCurve)c.Location).Curve.GetEndPoint(0).Y).ToList();
            var fittings = added.OfType<FamilyInstance>().Where(e => e.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting).ToList();

            // only the EMT run: the same conduits moved 100 ft in X (each a 1 ft leg short of the corner, at the
            // elbow's connectors), joined by one elbow
            Assert.Equal(2, conduits.Count);
            Assert.All(conduits, c => Assert.Equal(100L, c.GetTypeId().Value));
            // The scanned legs (0,0)–(9,0) and (10,1)–(10,9) at Z = 10 stop 1 ft short of the
            // corner at (10,0); each is shifted by 100 in X.
            AssertLine(conduits[0], new XYZ(100, 0, 10), new XYZ(109, 0, 10));
            AssertLine(conduits[1], new XYZ(110, 1, 10), new XYZ(110, 9, 10));
            Assert.Single(fittings);
            // The ordered owner list equals the two conduit ids, so the elbow's connectors join
            // exactly those two conduits and nothing else.
            var elbowOwners = fittings[0].MEPModel.ConnectorManager.Connectors.SelectMany(c => c.AllRefs).Select(c => c.Owner.Id).ToList();
            Assert.Equal(conduits.Select(c => c.Id).OrderBy(i => i.Value), elbowOwners.OrderBy(i => i.Value));
            // every new element carries the run stamp of one run instance
            var stamps = conduits.Cast<Element>().Concat(fittings).Select(RunInstanceStore.Read).ToList();
            Assert.All(stamps, s => Assert.NotNull(s));
            Assert.Single(stamps.Select(s => s.RunInstanceId).Distinct());
            // the "No Bend" run left nothing behind and is named as failed
            Assert.DoesNotContain(added.OfType<Conduit>(), c => c.GetTypeId().Value == 102);
            Assert.Contains("Failed / rolled-back runs (1)", resultText);
            // Searches only the text after the failed-runs heading, so the reason must be listed
            // among the failed runs.
            Assert.Contains("no Bend fitting", resultText.Substring(resultText.IndexOf("Failed / rolled-back", StringComparison.Ordinal)));
        }

        [Fact]
        public void FittingARunBetweenTwoPickedPointsBuildsItStretchedFromTheStartToTheEnd()
        {
            var doc = Load();
            long highest = Highest(doc);
            // Start point, then end point, dequeued in that order by the two pick buttons.
            var points = new Queue<XYZ>(new[] { new XYZ(0, -20, 10), new XYZ(16, -5, 10) });
            // A static hook answers point picks. It is cleared in finally so later tests in the
            // Host collection, which xUnit runs one at a time, do not inherit it.
            Autodesk.Revit.UI.Selection.Selection.PickPointHandler = (d, prompt) => points.Dequeue();
            try
            {
                var result = Run(doc,
                    Workspace(f => { Ctl<ComboBox>(f, "cmbScope").SelectedIndex = (int)RunScope.Project; Click(f, "btnScan"); }),
                    Workspace(f =>
                    {
                        // Selects the EMT row; each of the next three windows takes one click:
                        // start point, end point, build.
                        Ctl<ListView>(f, "lvRuns").Items.Cast<ListViewItem>().First(i => ((RunBatchItem)i.Tag).TypeName == "EMT").Selected = true;
                        Click(f, "btnFitStart");
                    }),
                    Workspace(f => Click(f, "btnFitEnd")),
                    Workspace(f => Click(f, "btnBuildFit")),
                    Step<RebuildResultDialog>(f => Click(f, "btnClose")),
                    Workspace(f => Click(f, "btnClose")));

                Assert.Equal(Result.Succeeded, result);
            }
            finally { Autodesk.Revit.UI.Selection.Selection.PickPointHandler = null; }
            var conduits = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfType<Conduit>().Where(c => c.Id.Value > highest)
                .Select(c => ((LocationCurve)c.Location).Curve).OrderBy(l => l.GetEndPoint(0).Y).ToList();
            // the run's 10 ft x 9 ft L stretched to 16 ft x 15 ft between the two points
            Assert.Equal(2, conduits.Count);
            Assert.True(conduits[0].GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, -20, 10), 1e-6), "start " + conduits[0].GetEndPoint(0));
            // The span from start to end is 16 ft in X and 15 ft in Y, so the corner is at (16,
            // -20) and the first leg stops 1 ft short, at X = 15.
            Assert.True(conduits[0].GetEndPoint(1).IsAlmostEqualTo(new XYZ(15, -20, 10), 1e-6), "a leg short of the corner " + conduits[0].GetEndPoint(1));
            Assert.True(conduits[1].GetEndPoint(1).IsAlmostEqualTo(new XYZ(16, -5, 10), 1e-6), "end " + conduits[1].GetEndPoint(1));
        }

        [Fact]
        public void ARunSavedToTheLibraryLoadsBackInTheNextSession()
        {
            List<RunBatchItem> scanned = null, loaded = null;
            // First session: save only the EMT run to the library. The second session starts from
            // a freshly loaded model.
            Run(Load(),
                Workspace(f => { Ctl<ComboBox>(f, "cmbScope").SelectedIndex = (int)RunScope.Project; Click(f, "btnScan"); }),
                Workspace(f =>
                {
                    scanned = Session(f).Items.ToList();
                    foreach (ListViewItem row in Ctl<ListView>(f, "lvRuns").Items) row.Checked = ((RunBatchItem)row.Tag).TypeName == "EMT";
                    Click(f, "btnSave");
                    Click(f, "btnClose");
                }));
            Run(Load(),
                Workspace(f => f.BeginInvoke((Action)(() => Click(f, "btnLoad")))),
                f =>
                {
                    // This step recognises the dialog by its title and only once it is visible.
                    if (f.Text != "Load Saved Routes" || !f.Visible) return false;
                    var grid = f.All<DataGridView>().Single();
                    // The library holds just the run saved above.
                    Assert.Single(grid.Rows.Cast<DataGridViewRow>());
                    grid.Rows[0].Cells["pick"].Value = true;
                    f.Press("Load Selected");
                    return true;
                },
                Workspace(f => { loaded = Session(f).Items.ToList(); Click(f, "btnClose"); }));

            var saved = scanned.Single(r => r.TypeName == "EMT").Template;
            var back = Assert.Single(loaded).Template;
            Assert.Equal(saved.TemplateId, back.TemplateId);
            // Segment lengths are compared as end minus start deltas, so the loaded template keeps
            // the saved shape.
            Assert.Equal(saved.Segments.Select(g => g.EndDelta - g.StartDelta), back.Segments.Select(g => g.EndDelta - g.StartDelta));
            Assert.Equal(saved.Fittings.Count, back.Fittings.Count);
            Assert.Equal(RunReviewStatus.ExistingConflict, loaded[0].Status(ConflictBehavior.SkipExisting));   // it lies on conduits 600-601
        }

        [Fact]
        public void MappingAsOfferedMapsOnlyTheLevelTheModelLacksAndLeavesTheScannedRunOnItsLevel()
        {
            // Seeds the library before the command starts, so the Load dialog lists this run.
            new RunTemplateLibrary(RunTemplateLibrary.DefaultRoot()).Save(RunTemplate.RecordedRun.L(), overwrite: false);   // recorded on "L1"
            RunWorkspaceSession session = null;
            Run(Load(),
                Workspace(f => { Ctl<ComboBox>(f, "cmbScope").SelectedIndex = (int)RunScope.Project; Click(f, "btnScan"); }),
                Workspace(f => f.BeginInvoke((Action)(() => Click(f, "btnLoad")))),
                f =>
                {
                    if (f.Text != "Load Saved Routes" || !f.Visible) return false;
                    f.All<DataGridView>().Single().Rows[0].Cells["pick"].Value = true;
                    f.Press("Load Selected");
                    return true;
                },
                Workspace(f => f.BeginInvoke((Action)(() => Click(f, "btnMap")))),
                f => { if (f.Text != "Resolve type / level mappings" || !f.Visible) return false; f.Press("Apply"); return true; },
                Workspace(f => { session = Session(f); Click(f, "btnClose"); }));

            // only "L1" is offered and mapped; the scanned EMT run stays on Level 1, though the model's Basement lies below it
            Assert.Equal(new[] { "L1" }, session.UserLevelMap.Keys);
            // Library items carry SourceLabel "Library"; this condition picks the scanned run.
            Assert.Equal("Level 1", session.Items.Single(i => i.TypeName == "EMT" && i.SourceLabel != "Library").Plan.Segments[0].LevelName);
        }

        [Fact]
        public void ABankBuildsTheChosenRowsAndColumnsAtTheChosenSpacingInTheRunsOwnSize()
        {
            var doc = Load();
            long highest = Highest(doc);
            Run(doc,
                Workspace(f => { Ctl<ComboBox>(f, "cmbScope").SelectedIndex = (int)RunScope.Project; Click(f, "btnScan"); }),
                Workspace(f =>
                {
                    Ctl<ListView>(f, "lvRuns").Items.Cast<ListViewItem>().First(i => ((RunBatchItem)i.Tag).TypeName == "EMT").Selected = true;
                    // Two rows with the column count left as it is; the eight conduits below show
                    // that this gives two columns.
                    Ctl<NumericUpDown>(f, "nudBankRows").Value = 2;
                    Ctl<NumericUpDown>(f, "nudBankColSpacing").Value = 6;
                    Ctl<NumericUpDown>(f, "nudBankRowSpacing").Value = 5;
                    Click(f, "btnBuildBank");
                }),
                Step<RebuildResultDialog>(f => Click(f, "btnClose")),
                Workspace(f => Click(f, "btnClose")));

            var conduits = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfType<Conduit>().Where(c => c.Id.Value > highest).ToList();
            Assert.Equal(8, conduits.Count);   // four runs of two conduits, each the EMT run's 3/4"
            Assert.All(conduits, c => Assert.Equal(0.0625, c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble(), 6));
            // the bank's first conduits start (Y,Z in inches) in two columns 6" apart about the run's start (0,0,120) and two rows 5" apart up
            var starts = conduits.Select(c => ((LocationCurve)c.Location).Curve.GetEndPoint(0)).Where(p => p.X < 1)
                .OrderBy(p => p.Y).ThenBy(p => p.Z).Select(p => Math.Round(p.Y * 12, 6) + "," + Math.Round(p.Z * 12, 6));
            // Columns sit at Y = ±3 in, 6 apart about 0. Rows sit at Z = 120 and 125 in, 5 apart
            // upward from 10 ft.
            Assert.Equal(new[] { "-3,120", "-3,125", "3,120", "3,125" }, starts);
        }

        [Fact]
        public void ComparingABuiltRunShowsThatItMatchesItsTemplateAndThenTheLengthThatChanged()
        {
            var doc = Load();
            long highest = Highest(doc);
            // Evaluated at each pick, after the rebuild, this returns the new conduit with the
            // largest start Y, the run's second leg.
            Conduit Last() => new FilteredElementCollector(doc).WhereElementIsNotElementType().OfType<Conduit>().Where(c => c.Id.Value > highest)
                .OrderBy(c => ((LocationCurve)c.Location).Curve.GetEndPoint(0).Y).Last();
            // Every element pick the command asks for is answered with that conduit.
            Autodesk.Revit.UI.Selection.Selection.PickElementsHandler = request => new[] { Last().Id };
            try
            {
                Run(doc,
                    Workspace(f => { Ctl<ComboBox>(f, "cmbScope").SelectedIndex = (int)RunScope.Project; Click(f, "btnScan"); }),
                    Workspace(f =>
                    {
                        foreach (ListViewItem row in Ctl<ListView>(f, "lvRuns").Items) row.Checked = ((RunBatchItem)row.Tag).TypeName == "EMT";
                        Ctl<ComboBox>(f, "cmbPlacement").SelectedIndex = (int)PlacementMode.OffsetFromOriginal;
                        Ctl<TextBox>(f, "txtOffsetX").Text = "100";
                        Click(f, "btnRebuild");
                    }),
                    Step<RebuildResultDialog>(f => Click(f, "btnClose")),
                    Workspace(f => Click(f, "btnCompare")),
                    Workspace(f =>
                    {
                        using (var t = new Transaction(doc, "lengthen"))   // the run's last conduit made 1 ft longer
                        {
                            t.Start();
                            var line = (LocationCurve)Last().Location;
                            // Moves the end 1 ft further in Y, lengthening the second segment,
                            // which the second compare reports.
                            line.Curve = Line.CreateBound(line.Curve.GetEndPoint(0), line.Curve.GetEndPoint(1) + new XYZ(0, 1, 0));
                            t.Commit();
                        }
                        Click(f, "btnCompare");
                    }),
                    Workspace(f => Click(f, "btnClose")));
            }
            finally { Autodesk.Revit.UI.Selection.Selection.PickElementsHandler = null; }

            // Each Compare result appears as a task dialog titled Compare, in the order the
            // compares ran.
            var compares = _dialogs.Where(d => d.Title == "Compare").Select(d => d.MainInstruction + d.MainContent).ToList();
            Assert.Equal(2, compares.Count);
            Assert.Contains("The built run matches its template.", compares[0]);
            Assert.Contains("Segment 2 length changed", compares[1]);
        }

        // ---- helpers ------------------------------------------------------------------

        private static Document Load() => Document.Load(Path.Combine(AppContext.BaseDirectory, "Models", "rebuild-model.json"));

        /// <summary>The highest element id in the model: every element a command adds is above it.</summary>
        private static long Highest(Document doc) =>
            new FilteredElementCollector(doc).WhereElementIsNotElementType().Select(e => e.Id.Value)
                .Concat(new FilteredElementCollector(doc).WhereElementIsElementType().Select(e => e.Id.Value)).Max();

        /// <summary>
        /// Checks both end points within 1e-6 ft and puts the actual point in the failure text.
        /// </summary>
        private static void AssertLine(Conduit c, XYZ start, XYZ end)
        {
            var line = ((LocationCurve)c.Location).Curve;
            Assert.True(line.GetEndPoint(0).IsAlmostEqualTo(start, 1e-6), "start " + line.GetEndPoint(0));
            Assert.True(line.GetEndPoint(1).IsAlmostEqualTo(end, 1e-6), "end " + line.GetEndPoint(1));
        }

        /// <summary>
        /// Shorthand for a step answered by the run workspace form.
        /// </summary>
        private static Func<Form, bool> Workspace(Action<MultiRunWorkspaceForm> user) => Step(user);

        /// <summary>One user step: acts on the first open form of the type.</summary>
        private static Func<Form, bool> Step<T>(Action<T> user) where T : Form =>
            f => { if (!(f is T t) || !t.Visible) return false; user(t); return true; };

        /// <summary>Runs Execute; each step answers the next window the command opens, in order.</summary>
        private static Result Run(Document doc, params Func<Form, bool>[] steps)
        {
            // The command reaches the document through the active UI document.
            var uiapp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            int next = 0;
            // A WinForms timer ticks on the UI thread, so it fires while Execute's modal windows
            // pump messages. Every 50 ms it offers the current step to each open form.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Once every step is used, further ticks do nothing.
                    if (next >= steps.Length) return;
                    // The open-forms list is copied first, because a step can open or close forms.
                    // The first form a step accepts advances the counter, and the loop stops for
                    // that tick.
                    foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                        if (steps[next](f)) { next++; break; }
                };
                timer.Start();
                string message = "";
                var result = new RecordRebuildRunsCommand().Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
                // Fails if Execute returned before every expected window appeared and was
                // answered.
                Assert.Equal(steps.Length, next);
                return result;
            }
        }

        /// <summary>
        /// Reads the form's private _session field by reflection to inspect scanned and loaded
        /// items.
        /// </summary>
        private static RunWorkspaceSession Session(MultiRunWorkspaceForm f) =>
            (RunWorkspaceSession)typeof(MultiRunWorkspaceForm).GetField("_session", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(f);

        /// <summary>
        /// Finds a control by name anywhere in the form's tree; Single throws on none or on
        /// duplicates.
        /// </summary>
        private static T Ctl<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// PerformClick runs the button's handler as a user click would.
        /// </summary>
        private static void Click(Form form, string name) => Ctl<Button>(form, name).PerformClick();
    }
}
