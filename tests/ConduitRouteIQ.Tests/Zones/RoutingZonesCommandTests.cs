/*
 * RoutingZonesCommand is run end to end on a document loaded from Models/zones-model.json. Each
 * test first seeds a ZoneCatalog through Store. Run then executes the command while timers press
 * buttons on the open RoutingZonesForm and answer each message box with _answer. Outcomes are
 * checked through the returned Result, the catalog read back from the document, and the
 * DirectShape boxes ZoneGraphicsService finds. _messages collects every message-box text so a test
 * can check what the user was told.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;
using Xunit;

namespace ConduitRouteIQ.Tests.Zones
{
    /// <summary>The Routing Zones command on a stand-in document, its window answered as a user would.</summary>
    [Collection("Host")]
    public class RoutingZonesCommandTests
    {
        /// <summary>
        /// Texts of the message boxes Run answered, in the order they appeared.
        /// </summary>
        private readonly List<string> _messages = new List<string>();

        [Fact]
        public void ZoneFromPreselectionIsSavedWithTheRoutesAndItsBoxIsShownThenHidden()
        {
            var doc = Document.Load(Path.Combine(AppContext.BaseDirectory, "Models", "zones-model.json"));
            // An existing route record that must survive the command saving a new zone.
            var kept = new RouteRecord { RunId = "run-1", Provenance = new RouteProvenance() };
            Store(doc, new ZoneCatalog { Routes = { kept } });

            // Elements 300 and 301 are preselected; "New from Selection" builds the zone from
            // them.
            var result = Run(doc, new[] { 300L, 301L }, form =>
            {
                form.Press("New from Selection");
                Field(form, "Name").Text = "Riser";
                form.Press("Apply Changes");
                form.Press("Show Graphics (all)");
            });
            Assert.Equal(Result.Succeeded, result);

            // the model file keeps the zone, the route record and a box tagged with the zone's id
            var reopened = Document.Parse(doc.ToJson());
            var catalog = RoutingZoneStore.ReadCatalog(reopened);
            var zone = Assert.Single(catalog.DrawnZones);
            Assert.Equal("Riser", zone.Name);
            Assert.Equal(11L, zone.LevelId);   // the lowest level, though listed second
            // The order is min X, min Y, bottom, max X, max Y, top, matching the box corners
            // checked below.
            Assert.Equal(new[] { -1, -0.4, 0.5, 8.5, 3.3, 6.5 },
                new[] { zone.MinX, zone.MinY, zone.BottomElevation, zone.MaxX, zone.MaxY, zone.TopElevation });
            Assert.Equal("run-1", Assert.Single(catalog.Routes).RunId);
            var box = (DirectShape)reopened.GetElement(Assert.Single(ZoneGraphicsService.FindAllGraphics(reopened)));
            // The box is tied to its zone only through the comments parameter: the CRIQ-ZONE:
            // prefix plus the zone id.
            Assert.Equal("CRIQ-ZONE:" + zone.Id, box.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            var bb = box.get_BoundingBox(null);
            Assert.True(bb.Min.IsAlmostEqualTo(new XYZ(-1, -0.4, 0.5)) && bb.Max.IsAlmostEqualTo(new XYZ(8.5, 3.3, 6.5)));

            // reopening lists the zone; Hide Graphics removes the boxes and leaves the catalog
            string listed = null;
            // With nothing selected, the window opens on the saved catalog and its Name field
            // shows the saved zone.
            Assert.Equal(Result.Succeeded, Run(reopened, new long[0], form =>
            {
                listed = Field(form, "Name").Text;
                form.Press("Hide Graphics (all)");
            }));
            Assert.Equal("Riser", listed);
            Assert.Empty(new FilteredElementCollector(reopened).OfClass(typeof(DirectShape)));
            Assert.Single(RoutingZoneStore.ReadCatalog(reopened).DrawnZones);
        }

        [Fact]
        public void TopBelowBottomIsRefusedWithTheFormsMessageAndNothingChanges()
        {
            var doc = Document.Load(Path.Combine(AppContext.BaseDirectory, "Models", "zones-model.json"));
            // Zone A has bottom 0, so a top of -5 must be refused.
            Store(doc, new ZoneCatalog { DrawnZones = { Zone("A") } });
            string before = doc.ToJson();

            var result = Run(doc, new long[0], form =>
            {
                Field(form, "Top Z (ft)").Text = "-5";
                form.Press("Apply Changes");
                form.Press("Close");
            });

            // Closing after the refused apply gives Cancelled, and identical JSON proves nothing
            // was written.
            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("Top must be above Bottom", Assert.Single(_messages));
            Assert.Equal(before, doc.ToJson());
        }

        [Fact]
        public void DeletingAZoneRoutesReferenceAsksFirstThenKeepsTheRouteAndRemovesTheBox()
        {
            var doc = Document.Load(Path.Combine(AppContext.BaseDirectory, "Models", "zones-model.json"));
            var zone = Zone("A");
            var route = new RouteRecord { RunId = "run-a", Provenance = RouteProvenance.ForZoneRoute(ZoneSource.DrawnZones, new[] { zone }, "P1", "id:301") };
            Store(doc, new ZoneCatalog { DrawnZones = { zone }, Routes = { route } });
            // A box is drawn in its own transaction first so the delete path has graphics to
            // remove.
            using (var t = new Transaction(doc, "box")) { t.Start(); ZoneGraphicsService.ShowZone(doc, zone); t.Commit(); }

            // "No" keeps the zone
            _answer = DialogResult.No;
            // Answering No gives Cancelled, one warning, and the zone still in the catalog.
            Assert.Equal(Result.Cancelled, Run(doc, new long[0], form => { form.Press("Delete"); form.Press("Close"); }));
            Assert.Contains("referenced by 1 existing route(s)", Assert.Single(_messages));
            Assert.Single(RoutingZoneStore.ReadCatalog(doc).DrawnZones);

            // Yes removes the zone and its box, while the route record stays and still lists A
            // among its references.
            _answer = DialogResult.Yes;
            Assert.Equal(Result.Succeeded, Run(doc, new long[0], form => { form.Press("Delete"); form.Press("Close"); }));
            var catalog = RoutingZoneStore.ReadCatalog(doc);
            Assert.Empty(catalog.DrawnZones);
            Assert.Equal(new[] { "run-a" }, catalog.RoutesReferencing("A"));
            Assert.Empty(ZoneGraphicsService.FindAllGraphics(doc));
        }

        // ---- helpers ---------------------------------------------------------------------------------

        private DialogResult _answer = DialogResult.OK;

        /// <summary>
        /// A 10 by 10 ft drawn zone, 10 ft tall, on level 11.
        /// </summary>
        private static RoutingZone Zone(string id) => new RoutingZone
        {
            Id = id, Name = "Zone " + id, LevelId = 11, LevelName = "Level 1", Kind = ZoneKind.Drawn,
            MinX = 0, MinY = 0, MaxX = 10, MaxY = 10, BottomElevation = 0, TopElevation = 10,
        };

        private static void Store(Document doc, ZoneCatalog catalog)
        {
            using (var t = new Transaction(doc, "seed"))
            {
                t.Start();
                // SaveCatalog must report success; it runs inside a transaction because it changes
                // the document.
                Assert.True(RoutingZoneStore.SaveCatalog(doc, catalog));
                t.Commit();
            }
        }

        /// <summary>Runs the command with a selection; <paramref name="user"/> works the window, message boxes are answered with _answer.</summary>
        private Result Run(Document doc, long[] selection, Action<RoutingZonesForm> user)
        {
            // The document becomes the active UI document, and its selection is set to the given
            // ids before the command reads it.
            var uiapp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            uiapp.ActiveUIDocument.Selection.SetElementIds(selection.Select(v => new ElementId(v)).ToList());
            // Ensures the user's steps run once although the timer keeps ticking.
            bool acted = false;
            // two timers: a tick does not fire again while its own handler runs (Mono), and the user's
            // steps wait inside the message boxes they open
            using (var boxes = new Timer { Interval = 50 })
            using (var timer = new Timer { Interval = 50 })
            {
                boxes.Tick += (s, e) =>
                {
                    // OpenForms is copied first because answering a box closes it while the loop
                    // runs.
                    foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                        if (f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None)
                        {
                            // The text is read from Mono's private msgbox_text field by
                            // reflection.
                            _messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
                            // Setting DialogResult closes the modal box and hands _answer back to
                            // the code that showed it.
                            f.DialogResult = _answer;
                        }
                };
                timer.Tick += (s, e) =>
                {
                    // Nothing happens until the command's window is open.
                    var form = System.Windows.Forms.Application.OpenForms.OfType<RoutingZonesForm>().FirstOrDefault();
                    if (form == null || acted) return;
                    acted = true;
                    user(form);
                };
                boxes.Start();
                timer.Start();
                // The command's window is shown during this call, so the user's steps can only
                // arrive through the timers started above.
                var result = ExternalCommandRunner.Run(new RoutingZonesCommand(), new ExternalCommandData(uiapp), new ElementSet(), out _, out var error);
                // Any error text returned by the command fails the test.
                Assert.Null(error);
                return result;
            }
        }

        /// <summary>The editor box beside the label with this text.</summary>
        private static Control Field(Form form, string label)
        {
            // Takes the first label whose text matches exactly.
            var caption = form.All<Label>().First(l => l.Text == label);
            var grid = (TableLayoutPanel)caption.Parent;
            // The editor is the control in column 1 of the label's row in the same
            // TableLayoutPanel.
            return grid.GetControlFromPosition(1, grid.GetPositionFromControl(caption).Row);
        }
    }
}
