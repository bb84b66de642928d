/*
 * Runs the Kick 90 and Rolling Offset commands end to end on a model loaded from bends-model.json,
 * filling the Bend Tools dialog through its private control fields and pressing Create from a
 * timer tick. After a run, new elements are told apart by id, anything above 631, and are checked
 * for their elbow angles, for the chain conduit, elbow, connecting conduit, elbow, conduit, and
 * for one shared run id. The TrialLicence provides an accepted EULA and a fresh trial, so the
 * license gate lets the commands through. Dispose resets the static pick handler before the
 * licence folder is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.UI;
using ConduitRouteIQ.Tests.App;
using Xunit;

namespace ConduitRouteIQ.Tests.Bends
{
    /// <summary>Kick 90 and Rolling Offset through their own Execute on a stand-in document, the Bend Tools dialog answered as a user would.</summary>
    [Collection("Host")]
    public class BendCommandTests : IDisposable
    {
        private readonly TrialLicence _licence = new TrialLicence();   // bend settings and run log go to its folder
        /// <summary>
        /// Captures each task dialog; tests read the last one for the command's result message.
        /// </summary>
        private readonly TaskDialogs _dialogs = new TaskDialogs();

        public void Dispose()
        {
            _dialogs.Dispose();
            // The pick handler is static, so a test that set it must not leave it behind for the
            // next test.
            Autodesk.Revit.UI.Selection.Selection.PickElementsHandler = null;
            _licence.Dispose();
        }

        [Fact]
        public void Kick90JoinsTwoCrossingConduitsWithOneConduitAndElbowsAtTheAngleAnd90()
        {
            var doc = Load();
            // Conduits 630 and 631 are the crossing pair; 30° goes into the any-angle box.
            var result = Run(new Kick90Command(), doc, 630, 631, form => AnyAngle(form, 30));
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Kick 90 created", _dialogs.Last().MainInstruction + _dialogs.Last().MainContent);

            var (connecting, elbows) = Added(doc);
            // Rounding to 6 places and sorting keeps the check independent of which elbow was
            // placed first.
            Assert.Equal(new[] { 30.0, 90.0 }, elbows.Select(e => Math.Round(AngleDeg(e), 6)).OrderBy(a => a).ToArray());
            AssertJoined(doc, 630, 631, connecting, elbows);
        }

        [Fact]
        public void RollingOffsetJoinsTwoParallelConduitsWithTwoElbowsAtTheChosenAngle()
        {
            var doc = Load();
            // Conduits 620 and 621 are the parallel pair the rolling-offset tests use.
            var result = Run(new RollingOffsetCommand(), doc, 620, 621, form => AnyAngle(form, 45));
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Rolling offset created", _dialogs.Last().MainInstruction + _dialogs.Last().MainContent);

            var (connecting, elbows) = Added(doc);
            // A tolerance of 3 decimal places absorbs the radian-to-degree conversion.
            Assert.All(elbows, e => Assert.Equal(45.0, AngleDeg(e), 3));
            // At 45° the run across the offset is 4 / sin 45° ≈ 5.657 ft and each elbow leg is tan
            // 22.5° ≈ 0.414 ft, so the length check after this expects about 4.828 ft.
            AssertJoined(doc, 620, 621, connecting, elbows);
            // the connecting conduit spans the 4 ft offset at 45°, less an elbow leg (1 ft radius) at each end
            Assert.Equal(4 / Math.Sin(Math.PI / 4) - 2 * Math.Tan(Math.PI / 8), ((LocationCurve)connecting.Location).Curve.Length, 6);
        }

        [Fact]
        public void RollingOffsetRefusesANonParallelPairWithTheReasonAndChangesNothing()
        {
            var doc = Load();
            // The whole document as JSON, compared after the run, shows that a refused command
            // leaves no element or parameter changed.
            string before = doc.ToJson();
            var result = Run(new RollingOffsetCommand(), doc, 630, 631, form => AnyAngle(form, 45));
            // Only success is ruled out; the test does not fix which other result is returned.
            Assert.NotEqual(Result.Succeeded, result);
            Assert.Contains("not parallel", _dialogs.Last().MainInstruction + _dialogs.Last().MainContent);
            Assert.Equal(before, doc.ToJson());
        }

        [Fact]
        public void AMappedProjectParameterIsCopiedOntoTheNewConduitAndItsRun()
        {
            var doc = Load();
            // Revit lets parameters be set only inside an open transaction, so the Circuit values
            // go in through one that is committed before the command runs.
            using (var t = new Transaction(doc, "setup"))
            {
                t.Start();
                foreach (var id in new[] { 620L, 621L })
                    doc.GetElement(new ElementId(id)).LookupParameter("Circuit").Set("Feeder A");
                t.Commit();
            }
            // The mapping names the parameter by the identity ParamResolver derives from it, used
            // as the source and as both destinations.
            var circuit = ParamResolver.ToIdentity(doc.GetElement(new ElementId(620)).LookupParameter("Circuit"));
            var cfg = ParamMappingConfig.CreateDefault();
            cfg.Enabled = true;
            cfg.Rows.Add(new ParamMappingRow { CustomLabel = "Circuit", Source = circuit, DestConduit = circuit, DestRun = circuit });
            // The mapping is stored in the document; the assertion stops the test if it could not
            // be saved.
            Assert.True(ParamTransferStore.SaveConfigStandalone(doc, cfg));

            var result = Run(new RollingOffsetCommand(), doc, 620, 621, form =>
            {
                AnyAngle(form, 45);
                // The transfer option is turned on in the dialog as well as in the enabled config.
                Ctl<CheckBox>(form, "_chkTransfer").Checked = true;
            });
            Assert.Equal(Result.Succeeded, result);
            var (connecting, _) = Added(doc);
            Assert.Equal("Feeder A", connecting.LookupParameter("Circuit").AsString());
            // The copy is checked on the run element too, reached through the new conduit's RunId.
            Assert.Equal("Feeder A", doc.GetElement(connecting.RunId).LookupParameter("Circuit").AsString());
        }

        [Fact]
        public void RepeatPairsBuildsThePreselectedPairAndEachPickedPair()
        {
            var doc = Load();
            var picks = new Queue<long>(new[] { 622L, 623L });   // the second pair, one conduit a pick; then Esc
            // Each pick call returns one conduit until the queue is empty and then null, which
            // ends the repeat loop; the two picks make up the second pair.
            Autodesk.Revit.UI.Selection.Selection.PickElementsHandler =
                r => picks.Count > 0 ? new List<ElementId> { new ElementId(picks.Dequeue()) } : null;
            var result = Run(new RollingOffsetCommand(), doc, 620, 621, form =>
            {
                AnyAngle(form, 45);
                Ctl<CheckBox>(form, "_chkRepeat").Checked = true;
            });
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Created: 2 pairs", _dialogs.Last().MainInstruction + _dialogs.Last().MainContent);

            // Everything above id 631 is new; two pairs mean two connecting conduits and four
            // elbows.
            var added = new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.Id.Value > 631).ToList();
            Assert.Equal(2, added.OfType<Conduit>().Count());
            var elbows = added.OfType<FamilyInstance>().ToList();
            Assert.Equal(4, elbows.Count);
            Assert.All(elbows, e => Assert.Equal(45.0, AngleDeg(e), 3));
            // the preselected pair is built first, then the picked one
            var conduits = added.OfType<Conduit>().OrderBy(c => c.Id.Value).ToList();
            // An elbow belongs to a connecting conduit when one of its connectors refers to that
            // conduit.
            List<FamilyInstance> ElbowsOf(Conduit c) => elbows.Where(e => e.MEPModel.ConnectorManager.Connectors
                .SelectMany(k => k.AllRefs).Any(r => r.Owner.Id == c.Id)).ToList();
            // Ordering by id pairs the lower-numbered new conduit with 620 and 621, which checks
            // that the preselected pair was built before the picked one.
            AssertJoined(doc, 620, 621, conduits[0], ElbowsOf(conduits[0]));
            AssertJoined(doc, 622, 623, conduits[1], ElbowsOf(conduits[1]));
        }

        [Fact]
        public void BendToolsReopensShowingTheSpecificAngleItLastBuilt()
        {
            var doc = Load();
            Run(new RollingOffsetCommand(), doc, 620, 621, form =>
            {
                // The first run saves a specific choice of 22.5°; the second run only reads the
                // label when the dialog reopens.
                Ctl<RadioButton>(form, "_rbSpecific").Checked = true;
                Ctl<ComboBox>(form, "_cboSpecific").SelectedItem = "22.5°";
            });
            string shown = null;
            // Run still presses Create afterwards, so the second pair is built too; only the label
            // text matters here.
            Run(new RollingOffsetCommand(), doc, 622, 623, form => shown = Ctl<Label>(form, "_lblResolved").Text);
            Assert.StartsWith("Selected bend angle: 22.5°", shown);
        }

        // ---- helpers ------------------------------------------------------------------

        private static Document Load() => Document.Load(Path.Combine(AppContext.BaseDirectory, "Models", "bends-model.json"));

        private static void AnyAngle(BendToolForm form, decimal angle)
        {
            // Chooses the free-angle mode and enters the angle; NumericUpDown throws if the value
            // lies outside its minimum and maximum.
            Ctl<RadioButton>(form, "_rbAny").Checked = true;
            Ctl<NumericUpDown>(form, "_nudAny").Value = angle;
        }

        /// <summary>Runs the command's own Execute with two preselected conduits; <paramref name="user"/> sets the dialog, then Create is pressed.</summary>
        private static Result Run(IExternalCommand command, Document doc, long first, long second, Action<BendToolForm> user)
        {
            // The two conduits go into the selection before Execute, as if the user had picked
            // them first.
            var uiapp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            uiapp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(first), new ElementId(second) });
            // The timer keeps ticking after the click, so this flag keeps the dialog from being
            // answered twice.
            bool acted = false;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // OpenForms is copied first because pressing Create can close the form and
                    // change the collection during the loop.
                    foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                        if (f is BendToolForm form && !acted)
                        {
                            acted = true;
                            user(form);
                            Ctl<Button>(form, "_ok").PerformClick();
                        }
                };
                timer.Start();
                string message = "";
                // Execute shows the dialog modally; the timer fires during that dialog's message
                // loop, and this call returns once the command has finished.
                return command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
            }
        }

        /// <summary>
        /// Reads a private field of BendToolForm by name; if no such field exists, GetField returns
        /// null and the call throws.
        /// </summary>
        private static T Ctl<T>(Form form, string field) where T : Control =>
            (T)typeof(BendToolForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        /// <summary>The new connecting conduit and elbows (ids above the model file's highest, 631).</summary>
        private static (Conduit, List<FamilyInstance>) Added(Document doc)
        {
            // Assert.Single fails unless exactly one conduit was added.
            var added = new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.Id.Value > 631).ToList();
            return (Assert.Single(added.OfType<Conduit>()), added.OfType<FamilyInstance>().ToList());
        }

        /// <summary>
        /// The Angle parameter is in radians; for example 0.785398 rad × 180 / π gives 45°.
        /// </summary>
        private static double AngleDeg(FamilyInstance elbow) => elbow.LookupParameter("Angle").AsDouble() * 180 / Math.PI;

        /// <summary>first ↔ elbow ↔ connecting ↔ elbow ↔ second, each joint at a shared point.</summary>
        private static void AssertJoined(Document doc, long first, long second, Conduit connecting, List<FamilyInstance> elbows)
        {
            // Each elbow has exactly two connections, each at the same point as its partner within
            // 1e-6 ft, and one of them is to the connecting conduit.
            Assert.Equal(2, elbows.Count);
            foreach (var elbow in elbows)
            {
                var owners = elbow.MEPModel.ConnectorManager.Connectors
                    .SelectMany(c => c.AllRefs.Select(r => (c, r))).ToList();
                Assert.Equal(2, owners.Count);
                Assert.All(owners, p => Assert.True(p.c.Origin.IsAlmostEqualTo(p.r.Origin, 1e-6)));
                Assert.Contains(owners, p => p.r.Owner.Id == connecting.Id);
            }
            // Across both elbows, the owners of the joined connectors must include the two
            // original conduits.
            var joined = elbows.SelectMany(e => e.MEPModel.ConnectorManager.Connectors.SelectMany(c => c.AllRefs))
                .Select(r => r.Owner.Id.Value).ToList();
            Assert.Contains(first, joined);
            Assert.Contains(second, joined);
            Assert.All(connecting.ConnectorManager.Connectors, c => Assert.True(c.IsConnected));
            // the joined pieces are one conduit run
            Assert.Single(new[] { first, second, connecting.Id.Value }.Select(id => ((Conduit)doc.GetElement(new ElementId(id))).RunId).Distinct());
        }
    }
}
