/*
 * Starts the add-in against an in-memory Revit application and checks the ribbon it builds: one
 * tab, two panels in order, and nine push buttons in a fixed order. Every button must point at the
 * add-in's own assembly file and name a class in it that implements IExternalCommand, and must
 * carry a tooltip and a large image.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI;
using ConduitRouteIQ.App;
using Xunit;

namespace ConduitRouteIQ.Tests.App
{
    public class StartupTests
    {
        [Fact]
        public void StartingTheApplicationBuildsTwoPanelsOfButtonsThatNameTheAddinsCommands()
        {
            var app = new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application(), IntPtr.Zero);

            var start = new ConduitRouteIQApplication();
            Assert.Equal(Result.Succeeded, start.OnStartup(app));
            start.OnShutdown(app);   // the owner window it set is this test's, not the next one's

            Assert.Contains("ConduitRouteIQ", app.TabNames);
            var panels = app.GetRibbonPanels("ConduitRouteIQ");
            Assert.Equal(new[] { "Routing", "Reporting" }, panels.Select(p => p.Name).ToArray());
            var buttons = panels.SelectMany(p => p.ItemData).Cast<PushButtonData>().ToList();
            Assert.Equal(new[] { "RouteConduit", "RoutingZones", "RecordRebuildRun", "RollingOffset", "Kick90",
                                 "LengthIQ", "RunLookup", "License", "About" }, buttons.Select(b => b.Name).ToArray());
            var addin = typeof(ConduitRouteIQApplication).Assembly;
            foreach (var b in buttons)
            {
                Assert.Equal(addin.Location, b.AssemblyName);
                // GetType with throwOnError set to true fails the test outright if a button names
                // a class the assembly does not contain.
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(addin.GetType(b.ClassName, true)), b.ClassName);
                Assert.False(string.IsNullOrEmpty(b.ToolTip));
                Assert.NotNull(b.LargeImage);
            }
        }
    }
}
