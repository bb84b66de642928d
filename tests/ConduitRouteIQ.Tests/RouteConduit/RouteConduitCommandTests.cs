using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;
using ConduitRouteIQ.Tests.App;
using Xunit;

namespace ConduitRouteIQ.Tests.RouteConduit
{
    /// <summary>The Route Conduit command on a stand-in document, its dialog answered as a user would.</summary>
    [Collection("Host")]
    public class RouteConduitCommandTests : IDisposable
    {
        private readonly TrialLicence _licence = new TrialLicence();
        private readonly TaskDialogs _dialogs = new TaskDialogs();

        public void Dispose()
        {
            _dialogs.Dispose();
            _licence.Dispose();
        }

        [Fact]
        public void RoutingOnePanelsCircuitInStraight90JoinsPanelToEachDeviceWithElbowsAndParameters()
        {
            var doc = Load();
            string chooser = null;

            var result = Run(doc, form =>
            {
                chooser = form.All<ComboBox>().Single(c => c.Items.Contains("LP-1 / 3 (PowerCircuit)")).Text;
                Check(List(form, "panels"), "LP-1");
                form.Press("Refresh");
                Assert.Equal(new[] { "1", "3" }, List(form, "circuits").Items.Cast<string>().ToArray());
                Check(List(form, "circuits"), "1");
                Radio(form, "Straight-90").Checked = true;
                Box(form, "Parallel conduits").Checked = false;
                Combo(form, "Shape (Straight-90 / L)");
                ((ComboBox)Find(form, "tradeSize")).SelectedItem = "3/4\"";
                form.Press("Route");
            }, 300);

            Assert.Equal("LP-1 / 1 (PowerCircuit)", chooser);   // the selected panel's circuits, the first one chosen
            Assert.True(result == Result.Succeeded, string.Join("\n", _dialogs.Select(d => d.MainInstruction)));
            var conduits = New<Conduit>(doc);
            var elbows = New<FamilyInstance>(doc).Where(f => f.Category.Id.Value == (long)BuiltInCategory.OST_ConduitFitting).ToList();
            // panel → → R-2, each rise / plan run / drop
            Assert.Equal(6, conduits.Count);
            Assert.Equal(4, elbows.Count);
            var ends = conduits.SelectMany(c => new[] { End(c, 0), End(c, 1) }).ToList();
            Assert.Contains(ends, p => p.IsAlmostEqualTo(new XYZ(0, 0, 4)));       // the panel
            Assert.Contains(ends, p => p.IsAlmostEqualTo(new XYZ(10, 10, 1.5)));
            Assert.Contains(ends, p => p.IsAlmostEqualTo(new XYZ(20, 10, 1.5)));
            Assert.DoesNotContain(ends, p => p.IsAlmostEqualTo(new XYZ(10, 20, 1.5))); // circuit 3 not chosen
            foreach (var c in conduits)
            {
                Assert.Equal(10L, c.LevelId.Value);
                Assert.Equal(0.0625, c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble(), 6);
                Assert.Equal("Panel: LP-1  Ckts: 1", c.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
                Assert.Equal("LP-1", c.LookupParameter("Component From").AsString());
                Assert.Equal("1", c.LookupParameter("Circuit").AsString());
                Assert.Contains(c.LookupParameter("_seco_Component_To").AsString(), new[] { "R-1", "R-2" });
            }
            foreach (var e in elbows)
            {
                var joined = e.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
                    .SelectMany(k => k.AllRefs.Cast<Connector>()).Select(k => k.Owner.Id).ToList();
                Assert.Equal(2, joined.Count);
                Assert.All(joined, id => Assert.Contains(conduits, c => c.Id == id));
                Assert.Equal("LP-1", e.LookupParameter("Component From").AsString());
            }
            Assert.Contains("Created conduit runs: 2", Assert.Single(_dialogs).MainInstruction);
        }

        [Fact]
        public void AcceptingWithNoPanelChosenIsRefusedWithTheCommandsMessage()
        {
            var doc = Load();
            string before = doc.ToJson();

            var result = Run(doc, form => form.Press("Route"));

            Assert.Equal(Result.Cancelled, result);
            Assert.Equal("Please select at least one panel.", Assert.Single(_dialogs).MainInstruction);
            Assert.Equal(before, doc.ToJson());
        }

        [Fact]
        public void ParallelCountTwoMakesTwoRunsPerLeg()
        {
            var doc = Load();

            var result = Run(doc, form =>
            {
                Check(List(form, "panels"), "LP-1");
                form.Press("Refresh");
                Check(List(form, "circuits"), "1");
                Radio(form, "Straight-90").Checked = true;
                Combo(form, "Shape (Straight-90 / L)");
                Box(form, "Parallel conduits").Checked = true;
                ((NumericUpDown)Find(form, "parallelCount")).Value = 2;
                form.Press("Route");
            });

            Assert.True(result == Result.Succeeded, string.Join("\n", _dialogs.Select(d => d.MainInstruction)));
            var conduits = New<Conduit>(doc);
            Assert.Equal(12, conduits.Count);   // panel → → R-2, each rise / plan run / drop, twice
            var flat = conduits.Where(c => Math.Abs(End(c, 0).Z - End(c, 1).Z) < 1e-9).ToList();
            var toR2 = flat.Where(c => Math.Abs(End(c, 1).X - 19) < 1e-9).Select(c => End(c, 0).Y).OrderBy(y => y).ToArray();   // a 1 ft elbow leg short of R-2
            Assert.Equal(new[] { 9.75, 10.25 }, toR2);   // 0.5 ft apart, centred on the devices' line
            var fromPanel = flat.Where(c => End(c, 0).X < 1).ToList();
            Assert.Equal(2, fromPanel.Count);
            Assert.Equal(0.5, End(fromPanel[0], 0).DistanceTo(End(fromPanel[1], 0)), 6);
        }

        [Fact]
        public void RouteThroughZonesSendsTheRunThroughTheDrawnZoneRecordsItAndColoursByCircuit()
        {
            var doc = Load();
            var zone = new RoutingZone
            {
                Id = "z1", Name = "Corridor", LevelId = 10, LevelName = "Level 1", Kind = ZoneKind.Drawn,
                MinX = 4, MinY = -6, MaxX = 8, MaxY = -2, BottomElevation = 6, TopElevation = 9,
            };
            using (var t = new Transaction(doc, "Routing Zones"))
            {
                t.Start();
                Assert.True(RoutingZoneStore.SaveCatalog(doc, new ZoneCatalog { DrawnZones = { zone } }));
                t.Commit();
            }

            var result = Run(doc, form =>
            {
                Check(List(form, "panels"), "LP-1");
                form.Press("Refresh");
                Check(List(form, "circuits"), "3");
                Box(form, "Parallel conduits").Checked = false;
                Box(form, "Colour by circuit").Checked = true;
                Combo(form, "Route Through Zones");
                Combo(form, "Drawn zones");
                form.All<CheckedListBox>().Single(l => l.Name.Length == 0).SetItemChecked(0, true);   // the zone list
                form.Press("Route");
            });

            Assert.True(result == Result.Succeeded, string.Join("\n", _dialogs.Select(d => d.MainInstruction)));
            Assert.All(New<Conduit>(doc), c =>   // circuit 3: second phase, red
            {
                var colour = doc.ActiveView.GetElementOverrides(c.Id).ProjectionLineColor;
                Assert.Equal(new byte[] { 255, 0, 0 }, new[] { colour.Red, colour.Green, colour.Blue });
            });
            var ends = New<Conduit>(doc).SelectMany(c => new[] { End(c, 0), End(c, 1) }).ToList();
            Assert.Contains(ends, p => p.IsAlmostEqualTo(new XYZ(0, 0, 4)));       // the panel
            Assert.Contains(ends, p => p.IsAlmostEqualTo(new XYZ(10, 20, 1.5)));   // the circuit 3 device
            Assert.Contains(New<FamilyInstance>(doc).Select(e => ((LocationPoint)e.Location).Point),
                p => p.X >= 4 && p.X <= 8 && p.Y >= -6 && p.Y <= -2 && p.Z >= 6 && p.Z <= 9);   // a bend in the zone
            var record = Assert.Single(RoutingZoneStore.ReadCatalog(Document.Parse(doc.ToJson())).Routes);
            Assert.Equal(RouteMethod.Zones, record.Provenance.Method);
            Assert.Equal(new[] { "z1" }, record.Provenance.OrderedZoneIds);
        }

        [Fact]
        public void APanelWhoseRoutingFailsIsRolledBackAndItsRunsAreLeftOutOfTheSummary()
        {
            // R-2 a thousandth of a foot from R-1: the run between them is too short to draw, so LP-1 fails after its first run
            var doc = Document.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Models", "route-model.json"))
                .Replace("[20, 10, 1.5]", "[10, 10.001, 1.5]"));
            Run(doc, form =>
            {
                Check(List(form, "panels"), "LP-1");
                Check(List(form, "panels"), "LP-2");
                form.Press("Refresh");
                Check(List(form, "circuits"), "1");
                form.Press("Route");
            });
            Assert.Contains("Created conduit runs: 1", Assert.Single(_dialogs).MainInstruction);   // LP-2's run, the one left in the model
        }

        // ---- helpers ---------------------------------------------------------------------------------

        private static Document Load() => Document.Load(Path.Combine(AppContext.BaseDirectory, "Models", "route-model.json"));

        private static List<T> New<T>(Document doc) where T : Element =>
            new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Where(e => e.Id.Value > 403).ToList();

        private static XYZ End(Conduit c, int i) => ((LocationCurve)c.Location).Curve.GetEndPoint(i);

        private static Result Run(Document doc, Action<PanelToDeviceRoutingForm> user, params long[] selected)
        {
            bool acted = false;
            using (var revit = new Form())   // Revit's main window, owner of the progress window
            using (var timer = new Timer { Interval = 50 })
            {
                var uiapp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc), MainWindowHandle = revit.Handle };
                uiapp.ActiveUIDocument.Selection.SetElementIds(selected.Select(v => new ElementId(v)).ToList());
                timer.Tick += (s, e) =>
                {
                    var form = System.Windows.Forms.Application.OpenForms.OfType<PanelToDeviceRoutingForm>().FirstOrDefault();
                    if (form == null || acted) return;
                    acted = true;
                    user(form);
                };
                timer.Start();
                var result = ExternalCommandRunner.Run(new PanelToDeviceConduitCommand(), new ExternalCommandData(uiapp), new ElementSet(), out _, out var error);
                Assert.Null(error);
                return result;
            }
        }

        private static CheckBox Box(Form form, string text) => form.All<CheckBox>().Single(b => b.Text == text);

        private static void Combo(Form form, string item)
        {
            var combo = form.All<ComboBox>().Single(c => c.Items.Contains(item));
            combo.SelectedItem = item;
        }

        private static void Check(CheckedListBox list, string item) => list.SetItemChecked(list.Items.IndexOf(item), true);

        private static CheckedListBox List(Form form, string name) => (CheckedListBox)Find(form, name);

        private static Control Find(Form form, string name) => form.All<Control>().Single(c => c.Name == name);

        private static RadioButton Radio(Form form, string text) => form.All<RadioButton>().Single(r => r.Text == text);
    }
}
