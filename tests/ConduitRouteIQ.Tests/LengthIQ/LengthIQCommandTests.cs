/*
 * Drives LengthIQCommand.Execute end to end against a JSON model file. Run starts a WinForms timer
 * that waits for the LengthIQForm to be visible, lets the test set its controls by name, then
 * presses Export. The tests check the written workbook's sheets, the status label, the session
 * log, the command's result and the dialogs gathered in _dialogs. Each test instance works in its
 * own temporary folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;
using Xunit;

namespace ConduitRouteIQ.Tests.LengthIQ
{
    /// <summary>LengthIQ through its own Execute on a model with two panels, three circuits and conduit on two of them.</summary>
    [Collection("Host")]
    public class LengthIQCommandTests : IDisposable
    {
        /// <summary>
        /// The GUID in the folder name keeps each test instance's files apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "criq-lengthiq-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Built with TaskDialogResult.Yes; the tests read its entries' MainInstruction, and it is
        /// disposed with the test.
        /// </summary>
        private readonly TaskDialogs _dialogs = new TaskDialogs(TaskDialogResult.Yes);

        public LengthIQCommandTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _dialogs.Dispose();
            // Recursive delete removes the workbooks and rewritten models a test left behind.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void WorkbookGivesEachCircuitsPanelNumberAndLengthsAndTheConduitTakeoff()
        {
            var path = Path.Combine(_dir, "report.xlsx");
            var listed = new List<string>();
            var result = Run(form =>
            {
                Combo(form, "Scope").SelectedIndex = 0;
                var circuits = (CheckedListBox)form.Controls.Find("Circuits", true)[0];
                listed.AddRange(circuits.Items.Cast<object>().Select(o => o.ToString()));
                form.Controls.Find("OutputPath", true)[0].Text = path;
            });

            Assert.Equal(Result.Succeeded, result);
            // The list shows the form's "Panel : Circuit" text, each panel's circuits following
            // that panel.
            Assert.Equal(new[] { "LP-A : 1", "LP-A : 3", "LP-B : 2" }, listed);
            Assert.Contains("3 circuit(s) exported", _dialogs.Last().MainInstruction);

            var summary = Workbook.ReadSheet(path, "Circuit Summary");
            Assert.Equal("Panel", summary[0][0]);
            // LP-A has two rows (circuits 1 and 3), hence First; LP-B has exactly one.
            var a = summary.First(r => r[0] == "LP-A");
            var b = summary.Single(r => r[0] == "LP-B");
            Assert.Equal("1", a[1]);
            Assert.Equal("2", b[1]);
            // modeled: the conduit carrying the circuit; electrical: Revit's panel-to-farthest-device wire length;
            // estimated: straight panel-to-device distance + 15 % + 10 ft
            Assert.Equal(10.0, Number(a[4]), 2);
            Assert.Equal(20.0, Number(b[4]), 2);
            Assert.Equal(10 + 2.5, Number(a[5]), 2);
            Assert.Equal(20 + 2.5, Number(b[5]), 2);
            // For LP-A: sqrt(10² + 2.5²) ≈ 10.308, times 1.15 ≈ 11.854, plus 10 ≈ 21.854 ft,
            // within ±0.05.
            Assert.InRange(Number(a[6]) - (Math.Sqrt(10 * 10 + 2.5 * 2.5) * 1.15 + 10), -0.05, 0.05);
            Assert.InRange(Number(b[6]) - (Math.Sqrt(20 * 20 + 2.5 * 2.5) * 1.15 + 10), -0.05, 0.05);
            Assert.Equal(10.0, Number(a[7]), 2);

            var takeoff = Workbook.ReadSheet(path, "Material Takeoff");
            var emt = takeoff.Single(r => r[0] == "EMT");
            // Two EMT runs, 10 ft on LP-A and 20 ft on LP-B, make 30 ft.
            Assert.Equal(2, (int)Number(emt[2]));
            Assert.Equal(30.0, Number(emt[3]), 2);

            // the circuit without conduit: one finding, its key written as panel and circuit
            var unmodelled = Assert.Single(Workbook.ReadSheet(path, "QA Report"), r => r[0] == "Circuit without modeled conduit");
            // The key uses ToOptions' "Panel / Circuit" form, not the list's "Panel : Circuit".
            Assert.Contains("\"LP-A / 3\"", unmodelled[4]);
        }

        [Fact]
        public void DialogCountsEachDeviceOnceAndOnlyThoseOfTickedPanels()
        {
            string status = null;
            Run(form =>
            {
                Combo(form, "Scope").SelectedIndex = 0;
                ((CheckedListBox)form.Controls.Find("Panels", true)[0]).SetItemChecked(1, false);   // LP-B
                ((Button)form.Controls.Find("UpdateCounts", true)[0]).PerformClick();
                // PerformClick carries no Shift, so the run is not verbose. The status is read
                // right after the callback returns, since the click runs it synchronously.
                status = form.Controls.Find("Status", true)[0].Text;
                form.Controls.Find("OutputPath", true)[0].Text = Path.Combine(_dir, "lp-a.xlsx");
            });

            // The trailing space keeps a value such as "Devices: 20" from matching.
            Assert.Contains("Devices: 2 ", status);                                                      // LP-A's, each once
            Assert.Contains("Connected devices (unique):3", File.ReadAllText(RunLogger.LogFilePath));    // the session log: all, each once
        }

        [Fact]
        public void ACircuitUntickedOnOnePanelStaysOutThoughAnotherPanelHasItsNumberTicked()
        {
            // LP-B's circuit renumbered 1, as LP-A's first circuit
            var model = Path.Combine(_dir, "shared-number.json");
            // Rewrites the model text so each "2" value and circuitNumber becomes "1", giving LP-B
            // a circuit 1 as well.
            File.WriteAllText(model, File.ReadAllText(ModelPath).Replace("\"value\": \"2\"", "\"value\": \"1\"")
                .Replace("\"circuitNumber\": \"2\"", "\"circuitNumber\": \"1\""));
            var path = Path.Combine(_dir, "report.xlsx");
            Run(form =>
            {
                Combo(form, "Scope").SelectedIndex = 0;
                ((CheckedListBox)form.Controls.Find("Circuits", true)[0]).SetItemChecked(0, false);   // LP-A : 1
                form.Controls.Find("OutputPath", true)[0].Text = path;
            }, model);

            var summary = Workbook.ReadSheet(path, "Circuit Summary");
            // Circuit keys carry the panel, so unticking LP-A : 1 leaves LP-B : 1 in the export.
            Assert.DoesNotContain(summary, r => r[0] == "LP-A" && r[1] == "1");
            Assert.Contains(summary, r => r[0] == "LP-B" && r[1] == "1");
        }

        [Fact]
        public void CurrentSelectionWithNothingSelectedEndsWithoutAFile()
        {
            var path = Path.Combine(_dir, "never.xlsx");
            var result = Run(form =>
            {
                // Index 2 is Current Selection; the test expects the loaded document to have
                // nothing selected.
                Combo(form, "Scope").SelectedIndex = 2;
                form.Controls.Find("OutputPath", true)[0].Text = path;
            });

            // The command cancels after exactly one dialog and writes no workbook.
            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("nothing is selected", Assert.Single(_dialogs).MainInstruction);
            Assert.False(File.Exists(path));
        }

        /// <summary>Runs the command; when its dialog opens, <paramref name="answer"/> sets it and Export is pressed.</summary>
        private static Result Run(Action<LengthIQForm> answer, string model = null)
        {
            var doc = Document.Load(model ?? ModelPath);
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            // A WinForms timer ticks on this thread's message loop, which keeps running while the
            // command's dialog is open, so the callback can reach the form.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = System.Windows.Forms.Application.OpenForms.OfType<LengthIQForm>().FirstOrDefault();
                    // Ticks before the form shows do nothing. The timer stops before answering, so
                    // the form is handled once.
                    if (form == null || !form.Visible) return;
                    timer.Stop();
                    answer(form);
                    ((Button)form.Controls.Find("Export", true)[0]).PerformClick();
                };
                timer.Start();
                string message = null;
                // Execute returns once Export closes the dialog and the command finishes; the
                // timer is disposed after that.
                return new LengthIQCommand().Execute(new ExternalCommandData(app), ref message, new ElementSet());
            }
        }

        private static string ModelPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "lengthiq-model.json");

        private static ComboBox Combo(Form form, string name) => (ComboBox)form.Controls.Find(name, true)[0];

        /// <summary>
        /// Cells are parsed with the invariant culture, so "12.5" reads the same whatever the
        /// machine's culture.
        /// </summary>
        private static double Number(string cell) => double.Parse(cell, CultureInfo.InvariantCulture);
    }
}
