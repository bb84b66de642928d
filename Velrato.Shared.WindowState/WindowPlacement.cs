using System.Collections.Generic;

namespace Velrato.Shared.WindowState
{
    // Pure decision logic: given a persisted record and the CURRENT monitor
    // layout, decide where the window should go. No Win32 — the caller
    // supplies monitor data and applies the result.
    //
    // Rules:
    //   - minimum size clamp first, so a corrupt/tiny record can't produce a
    //     degenerate window;
    //   - if NO monitor intersects the saved rect by at least the visibility
    //     threshold → IGNORE;
    //   - otherwise clamp size and position to the owning monitor's
    //     working area.
    // The action tells the caller whether to restore-then-maximize or place
    // normally.
    public enum PlacementAction
    {
        Ignore,
        ApplyNormal,
        ApplyMaximized
    }

    public struct PlacementResult
    {
        public PlacementAction Action { get; private set; }
        public PixelRect Rect { get; private set; }

        public PlacementResult(PlacementAction action, PixelRect rect)
            : this()
        {
            Action = action;
            Rect = rect;
        }

        public static PlacementResult Ignored
        {
            // Callers must test Action, because the zero rect is not a placement.
            get { return new PlacementResult(PlacementAction.Ignore, new PixelRect(0, 0, 0, 0)); }
        }
    }

    public static class WindowPlacement
    {
        // Visibility threshold: ≥120 wide AND ≥40 tall of the window
        // inside a monitor working area, else the record is "off-screen".
        public const int MinVisibleW = 120;
        public const int MinVisibleH = 40;

        public static PlacementResult Resolve(PixelRect saved, bool wasMaximized,
                                              IReadOnlyList<PixelRect> workingAreas,
                                              int minW, int minH)
        {
            if (saved.IsEmpty || workingAreas == null || workingAreas.Count == 0)
                return PlacementResult.Ignored;

            // The minimum size is applied before the reachability test, so visibility is judged on
            // the size actually placed. Clamp can later shrink below minW/minH when a work area is
            // smaller.
            int w = saved.W < minW ? minW : saved.W;
            int h = saved.H < minH ? minH : saved.H;
            PixelRect r = new PixelRect(saved.X, saved.Y, w, h);

            if (!IsReachable(r, workingAreas))
                return PlacementResult.Ignored;

            // Clamp to the monitor the window lands on (center, else largest overlap).
            PixelRect wa = OwningWorkingArea(r, workingAreas);
            r = Clamp(r, wa);

            // The rect is the normal-state bounds even when maximized.
            return new PlacementResult(wasMaximized ? PlacementAction.ApplyMaximized
                                                    : PlacementAction.ApplyNormal, r);
        }

        // Reachability = the window intersects SOME work area by at least the
        // threshold in both dimensions. A fully-offscreen window has zero
        // intersection everywhere and is rejected.
        private static bool IsReachable(PixelRect r, IReadOnlyList<PixelRect> areas)
        {
            for (int i = 0; i < areas.Count; i++)
            {
                PixelRect x = PixelRect.Intersect(areas[i], r);
                // Both thresholds must hold within one area; 100px on each of two monitors does
                // not count.
                if (x.W >= MinVisibleW && x.H >= MinVisibleH)
                    return true;
            }
            return false;
        }

        // The work area containing the window's center, else the one with the
        // largest overlap, else the first.
        private static PixelRect OwningWorkingArea(PixelRect r, IReadOnlyList<PixelRect> areas)
        {
            // Integer division rounds the center down: X=100, W=301 gives cx=250.
            int cx = r.X + r.W / 2;
            int cy = r.Y + r.H / 2;
            for (int i = 0; i < areas.Count; i++)
                if (areas[i].Contains(cx, cy))
                    return areas[i];

            int best = 0;
            // Starting at -1 means ties keep the earliest area. Reachability already guarantees
            // some positive overlap here.
            int bestOverlap = -1;
            for (int i = 0; i < areas.Count; i++)
            {
                int o = PixelRect.Intersect(areas[i], r).Area;
                if (o > bestOverlap)
                {
                    bestOverlap = o;
                    best = i;
                }
            }
            return areas[best];
        }

        // Shrink to the work area if larger; shift back in-bounds.
        private static PixelRect Clamp(PixelRect r, PixelRect wa)
        {
            int w = r.W < wa.W ? r.W : wa.W;
            int h = r.H < wa.H ? r.H : wa.H;
            int x = r.X;
            int y = r.Y;
            if (x < wa.X) x = wa.X;
            if (y < wa.Y) y = wa.Y;
            // Since w never exceeds wa.W, shifting left from the right edge cannot pass wa.X, so
            // the right edge wins only when it must; e.g. wa 0..1920 and x=1800, w=400 gives
            // x=1520.
            if (x + w > wa.Right) x = wa.Right - w;
            if (y + h > wa.Bottom) y = wa.Bottom - h;
            return new PixelRect(x, y, w, h);
        }
    }
}
