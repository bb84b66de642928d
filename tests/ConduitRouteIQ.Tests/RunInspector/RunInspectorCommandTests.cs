/*
 * Opens the run-inspection window through RunLookupCommand.Execute on runinspector-model.json with
 * a chosen selection, then works its scope combo, settings, columns and exports. The window posts
 * its work as external-event requests, so each action is followed by ExternalEvent.RaisePending,
 * which runs the queue and is expected to report one request. Rows are read back from each grid
 * row's Tag as LookupRow values. Modal dialogs are answered by Answer's timer while the click that
 * opened them blocks. Dispose closes any open windows and clears the pick handler, so no state
 * leaks into the next test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Core.RunLookup;
using ConduitRouteIQ.UI;
using ConduitRouteIQ.Tests.App;
using Xunit;
using Form = System.Windows.Forms.Form;

namespace ConduitRouteIQ.Tests.RunInspector
{
    /// <summary>
    /// Run Inspector through its own Execute on a model with run 650 (four conduits, three 90° elbows) joined
    /// by a coupling to run 660 (one 12 ft conduit). The modeless window is driven as the host drives it:
    /// its requests run when the test drains the external-event queue.
    /// </summary>
    [Collection("Host")]
    public class RunInspectorCommandTests : IDisposable
    {
        // run 650: 9 + 7.5 + 8 + 9 ft of conduit and three elbows of radius 1 ft (π/2 ft each)
        private const double Run650 = 33.5 + 3 * Math.PI / 2;
        private readonly TrialLicence _licence = new TrialLicence();   // the window's stores live under its AppData
        /// <summary>
        /// A fresh document and application are built for each test, since every test gets its own
        /// instance.
        /// </summary>
        private readonly Document _doc;
        private readonly UIApplication _app;

        public RunInspectorCommandTests()
        {
            _doc = Document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "runinspector-model.json"));
            _app = new UIApplication(_doc.Application) { ActiveUIDocument = new UIDocument(_doc) };
        }

        public void Dispose()
        {
            // ToList copies the open forms first, because closing one changes the OpenForms
            // collection during the loop.
            foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<RunLookupForm>().ToList()) f.Close();
            // This clears the handler set by the cancelled-pick test so it does not answer picks
            // in other tests.
            Selection.PickElementsHandler = null;
            _licence.Dispose();
        }

        [Fact]
        public void RowsGiveLengthBendsAndLimitReviewInEachScopeAndShowInModelSelectsTheRun()
        {
            // Conduits 600 and 601 are both in run 650, so the entire-runs scope turns them into a
            // single row.
            var form = Open(600, 601);

            Scope(form, LookupScope.EntireRuns);
            var run = Assert.Single(Rows(form));
            Assert.Equal("Run 650", run.RunIdText);
            Assert.Equal("3/4\"", run.Size);
            // The expected length is 33.5 + 3π/2 ≈ 38.212 ft, the straight lengths plus the three
            // elbow arcs.
            Assert.Equal(Run650, run.LengthFeet.Value, 3);
            Assert.Equal(LengthBasis.NativeRun, run.LengthBasis);
            Assert.Equal(3, run.BendCount);
            Assert.Equal(270, run.TotalBendAngleDeg.Value, 1);
            Assert.False(run.Limit.Over);

            Scope(form, LookupScope.SelectedElements);
            var picked = Rows(form);
            // The selected-elements scope gives one row for each picked conduit: the 9 ft and the
            // 7.5 ft one, with no elbows.
            Assert.Equal(new[] { 9.0, 7.5 }, picked.Select(r => Math.Round(r.LengthFeet.Value, 3)).OrderByDescending(x => x));
            Assert.All(picked, r => Assert.Equal(0, r.BendCount));

            Scope(form, LookupScope.AllConnected);
            var all = Assert.Single(Rows(form));
            // The connected scope crosses the coupling into run 660. Straight lengths add to 33.5
            // + 12 = 45.5 ft, and only run 650's elbows count as bends.
            Assert.Equal(33.5 + 12, all.LengthFeet.Value, 3);       // both runs' straight segments
            Assert.Equal(3, all.BendCount);
            // The nine elements are four conduits, three elbows, the coupling and run 660's
            // conduit.
            Assert.Equal(9, all.ElementIds.Count);

            Scope(form, LookupScope.EntireRuns);
            // Show in Model only posts a request; the selection changes when the queue is drained
            // below.
            Click(form, "Show in Model");
            Assert.Equal(1, ExternalEvent.RaisePending(_app));
            // the run's conduits and elbows, and the coupling its last conduit ends in
            Assert.Equal(new long[] { 600, 601, 602, 603, 610, 611, 612, 613 },
                _app.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value).OrderBy(v => v));
        }

        [Fact]
        public void SettingsBendLimitAndAnExtraColumnChangeTheTableAndAreKeptForTheProject()
        {
            var form = Open(602);
            // The settings dialog has a single text box, the bend limit, set here to 180°.
            Answer<RunInspectorSettingsForm>(() => Click(form, "Settings…"), dlg =>
            {
                dlg.All<TextBox>().Single().Text = "180";
                Click(dlg, "OK");
            });
            // OK on settings posts one re-collect, which picks up the new limit.
            Assert.Equal(1, ExternalEvent.RaisePending(_app));

            var run = Assert.Single(Rows(form));
            Assert.True(run.Limit.Over);
            Assert.Equal(180, run.Limit.LimitDeg, 1);
            // Run 650 bends 270° in total, so with a 180° limit the excess is 270 − 180 = 90.
            Assert.Equal(90, run.Limit.ExcessDeg.Value, 1);
            Assert.Contains("exceeds by 90", Cell(form, 0, "Bend Limit Review"));

            Answer<RunLookupColumnsForm>(() => Click(form, "Columns…"), dlg =>
            {
                var list = dlg.All<CheckedListBox>().Single();
                // This ticks the first column entry whose text mentions Diameter.
                list.SetItemChecked(list.Items.Cast<object>().ToList().FindIndex(i => i.ToString().Contains("Diameter")), true);
                Click(dlg, "OK");
            });
            Assert.Equal(1, ExternalEvent.RaisePending(_app));
            Assert.Single(Rows(form));
            Assert.Equal("0.0625", Cell(form, 0, "Diameter(Trade Size)"));

            // a new window for the same project starts from the saved limit and columns
            form.Close();
            form = Open(602);
            Assert.True(Assert.Single(Rows(form)).Limit.Over);
            Assert.Equal("0.0625", Cell(form, 0, "Diameter(Trade Size)"));
        }

        [Fact]
        public void CsvAndExcelExportsHoldTheTable()
        {
            var form = Open(600);
            // Switching scope away and back forces two re-collects before the export.
            Scope(form, LookupScope.AllConnected);
            Scope(form, LookupScope.EntireRuns);
            var grid = form.All<DataGridView>().Single();
            grid.CurrentCell = grid.Rows[0].Cells[1];   // the user clicks the run's id after the re-collects: the run stays ticked
            // The export files go into the licence's folder.
            string csv = Path.Combine(_licence.Folder, "runs.csv"), xlsx = Path.Combine(_licence.Folder, "runs.xlsx");
            Answer<Form>(() => Click(form, "Export CSV"), dlg => Save(dlg, csv));
            Answer<Form>(() => Click(form, "Export Excel"), dlg => Save(dlg, xlsx));

            var lines = File.ReadAllLines(csv);
            // The CSV starts with a UTF-8 byte-order mark, which is stripped from the header line.
            var header = Fields(lines[0].TrimStart('\uFEFF'));
            var row = Fields(lines[1]);
            Assert.Equal("Run 650", row[Array.IndexOf(header, "Run/ID")]);
            Assert.Equal(Run650, double.Parse(row[Array.FindIndex(header, h => h.StartsWith("Length ("))], CultureInfo.InvariantCulture), 2);
            Assert.Equal("3", row[Array.IndexOf(header, "Bend Count")]);
            Assert.Equal(270, double.Parse(row[Array.IndexOf(header, "Total Bend Angle (deg)")], CultureInfo.InvariantCulture), 1);

            var sheet = Workbook.ReadSheet(xlsx);
            Assert.Equal(header, sheet[0].Take(header.Length));
            // Empty spreadsheet cells come back as null and are compared as empty strings, as in
            // the CSV.
            Assert.Equal(row, sheet[1].Take(header.Length).Select(c => c ?? ""));
        }

        [Fact]
        public void NothingSelectedAndThePickCancelledEndsWithoutAWindow()
        {
            // The handler returns null, which the command takes as a cancelled pick, and nothing
            // is selected beforehand.
            Selection.PickElementsHandler = request => null;
            string message = null;
            var result = new RunLookupCommand().Execute(new ExternalCommandData(_app), ref message, new ElementSet());
            Assert.Equal(Result.Cancelled, result);
            Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<RunLookupForm>());
        }

        // ---- driving the window --------------------------------------------------------------

        private RunLookupForm Open(params long[] selected)
        {
            _app.ActiveUIDocument.Selection.SetElementIds(selected.Select(v => new ElementId(v)).ToList());
            string message = null;
            // Execute returns as soon as the modeless window is shown, so the window is looked up
            // in OpenForms afterwards.
            Assert.Equal(Result.Succeeded, new RunLookupCommand().Execute(new ExternalCommandData(_app), ref message, new ElementSet()));
            return Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<RunLookupForm>());
        }

        /// <summary>Picks the scope in the window's combo and lets the host run the re-collect it posts.</summary>
        private void Scope(RunLookupForm form, LookupScope scope)
        {
            var combo = form.All<ComboBox>().Single();
            // Setting the index the combo already holds raises no change, so no request would be
            // posted and the drain check below would fail.
            if (combo.SelectedIndex == (int)scope) return;
            combo.SelectedIndex = (int)scope;
            Assert.Equal(1, ExternalEvent.RaisePending(_app));
        }

        private static List<LookupRow> Rows(RunLookupForm form) =>
            form.All<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => (LookupRow)r.Tag).ToList();

        private static string Cell(RunLookupForm form, int row, string header)
        {
            var grid = form.All<DataGridView>().Single();
            var col = grid.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText == header);
            // FormattedValue gives the cell's displayed text, the one the user sees.
            return Convert.ToString(grid.Rows[row].Cells[col.Index].FormattedValue);
        }

        /// <summary>
        /// Ampersands are removed so mnemonic captions such as "&amp;Save" match, and only visible
        /// buttons count.
        /// </summary>
        private static void Click(Control root, string text) =>
            root.All<Button>().First(b => b.Text.Replace("&", "") == text && b.Visible).PerformClick();

        /// <summary>Does <paramref name="open"/>; when a modal dialog of type T opens, answers it.</summary>
        private static void Answer<T>(Action open, Action<T> answer) where T : Form
        {
            // The timer ticks on the modal dialog's message loop while open() blocks.
            // RunLookupForm is excluded so that Answer<Form> does not seize the inspector window
            // itself.
            bool answered = false;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dlg = System.Windows.Forms.Application.OpenForms.OfType<T>()
                        .FirstOrDefault(f => f.Visible && f.Modal && !(f is RunLookupForm));
                    if (dlg == null) return;
                    // The timer is stopped before answering so a later tick cannot answer the same
                    // dialog again.
                    timer.Stop();
                    answered = true;
                    answer(dlg);
                };
                timer.Start();
                open();
            }
            Assert.True(answered, "no " + typeof(T).Name + " opened");
        }

        /// <summary>The save dialog: types the full path as the file name and presses Save.</summary>
        private static void Save(Form dialog, string path)
        {
            // The file-name field of the save dialog is its visible editable drop-down combo.
            var name = dialog.All<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.Visible);
            name.Text = path;
            Click(dialog, "Save");
        }

        /// <summary>A CSV line's fields (no field of these rows holds a comma): quotes taken off.</summary>
        private static string[] Fields(string line) =>
            line.Split(',').Select(f => f.StartsWith("\"") ? f.Substring(1, f.Length - 2).Replace("\"\"", "\"") : f).ToArray();
    }
}
