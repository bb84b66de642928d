using System;
using System.Collections.Generic;
using Velrato.Shared.WindowState;

namespace WindowStateExample
{
    // Runs the public calls of Velrato.Shared.WindowState: WindowPlacement.Resolve
    // on a saved rect against two work areas, and WindowStateStore Put/Get.
    public static class Program
    {
        public static int Main()
        {
            var workAreas = new List<PixelRect> { new PixelRect(0, 0, 1920, 1040), new PixelRect(1920, 0, 1280, 1000) };

            // A rect saved on a monitor that is no longer there: ignored.
            PlacementResult gone = WindowPlacement.Resolve(new PixelRect(5000, 5000, 800, 600), false, workAreas, 400, 300);
            Console.WriteLine("off-screen (5000,5000 800x600)  -> " + Describe(gone));

            // A rect hanging over the right and top edges of the second monitor: clamped into it.
            PlacementResult clamped = WindowPlacement.Resolve(new PixelRect(2900, -50, 800, 600), true, workAreas, 400, 300);
            Console.WriteLine("overhang   (2900,-50 800x600)   -> " + Describe(clamped));

            // Store a record in %AppData%/IQ/Example/windowstate.json and read it back.
            var store = new WindowStateStore("Example");
            store.Put(new WindowStateRecord
            {
                Key = "Example.MainForm", X = clamped.Rect.X, Y = clamped.Rect.Y, W = clamped.Rect.W, H = clamped.Rect.H,
                Maximized = clamped.Action == PlacementAction.ApplyMaximized, Dpi = 96, SavedUtc = DateTime.UtcNow.ToString("o"),
            });
            WindowStateRecord back = store.Get("Example.MainForm");
            Console.WriteLine("store file: " + store.FilePath);
            Console.WriteLine(back == null
                ? "Get(Example.MainForm) -> null"
                : "Get(Example.MainForm) -> " + back.X + "," + back.Y + " " + back.W + "x" + back.H
                  + " maximized=" + back.Maximized + " dpi=" + back.Dpi);
            Console.WriteLine("Get(Example.Missing) -> " + (store.Get("Example.Missing") == null ? "null" : "found"));
            return back != null && gone.Action == PlacementAction.Ignore ? 0 : 1;
        }

        private static string Describe(PlacementResult r)
        {
            return r.Action + " " + r.Rect.X + "," + r.Rect.Y + " " + r.Rect.W + "x" + r.Rect.H;
        }
    }
}
