/*
 * WindowPlacement.Resolve must ignore a saved rectangle that lies on no monitor, and pull one that
 * overhangs a monitor edge back inside while keeping the maximized request.
 */
using System.Collections.Generic;
using Velrato.Shared.WindowState;
using Xunit;

namespace ConduitRouteIQ.Tests.Shared
{
    public class WindowPlacementTests
    {
        [Fact]
        public void OffScreenRecordIsIgnoredAndOverhangIsClampedIntoTheMonitor()
        {
            var monitors = new List<PixelRect> { new PixelRect(0, 0, 1920, 1040), new PixelRect(1920, 0, 1280, 1000) };

            var gone = WindowPlacement.Resolve(new PixelRect(5000, 5000, 800, 600), false, monitors, 100, 100);
            Assert.Equal(PlacementAction.Ignore, gone.Action);

            var overhang = WindowPlacement.Resolve(new PixelRect(2900, -50, 800, 600), true, monitors, 100, 100);
            Assert.Equal(PlacementAction.ApplyMaximized, overhang.Action);
            // 2900+800 runs past the second monitor's right edge at 3200, so X becomes
            // 3200-800=2400, and Y -50 is raised to the top edge at 0.
            Assert.Equal(new PixelRect(2400, 0, 800, 600), overhang.Rect);
        }
    }
}
