using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Velrato.Shared.WindowState;

namespace Velrato.Shared.UI
{
    /// <summary>
    /// IQ's adapter owning form lifecycle around the pure placement policy. It
    /// never restores in the Load handler; Shown restores, FormClosing saves.
    /// </summary>
    public static class WindowStateManager
    {
        /// <summary>
        /// Weak keys mean an entry never keeps its form alive. Add throws on a duplicate key, so
        /// every check-then-add runs under RegistryGate.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, Tracker> Tracked = new ConditionalWeakTable<Form, Tracker>();
        private static readonly object RegistryGate = new object();

        /// <summary>
        /// Holds the exact delegate instances that were subscribed. Detach must remove those same
        /// instances, because a fresh lambda would unsubscribe nothing.
        /// </summary>
        private sealed class Tracker
        {
            public string Key;
            public EventHandler Shown;
            public FormClosingEventHandler Closing;
            public EventHandler Disposed;
        }

        /// <summary>Wires restore, save and untrack once per form; a duplicate
        /// registration cannot double-wire the handlers.</summary>
        public static void Track(Form form, string key)
        {
            if (form == null || string.IsNullOrWhiteSpace(key)) return;
            lock (RegistryGate)
            {
                if (Tracked.TryGetValue(form, out Tracker existing))
                {
                    // The same key again is a no-op, which keeps repeated Track calls from wiring
                    // twice.
                    if (existing.Key == key) return;
                    // A reused form rebinds to the new key: detach the stale
                    // handlers first so the old key is no longer restored or saved.
                    Detach(form, existing);
                    Tracked.Remove(form);
                }
                Tracker t = new Tracker { Key = key };
                // The handlers capture this call's key, not t.Key, so each tracker restores and
                // saves under the key it was made with.
                t.Shown = (s, e) => Restore(form, key);
                t.Closing = (s, e) => Save(form, key);
                t.Disposed = (s, e) => Untrack(form);
                form.Shown += t.Shown;
                form.FormClosing += t.Closing;
                form.Disposed += t.Disposed;
                Tracked.Add(form, t);
            }
        }

        /// <summary>Called on Disposed: drops the registry slot and its delegate
        /// roots so the form can be collected.</summary>
        public static void Untrack(Form form)
        {
            if (form == null) return;
            lock (RegistryGate)
            {
                if (Tracked.TryGetValue(form, out Tracker t))
                {
                    Detach(form, t);
                    Tracked.Remove(form);
                }
            }
        }

        /// <summary>Apply the stored rect. Returns false when there is nothing
        /// valid to apply; the caller keeps its shell size rather than copying
        /// a meaningless normal-state rect.</summary>
        public static bool Restore(Form form, string key)
        {
            if (form == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                // StoreFor makes a new store on every call, so each restore reads the file fresh.
                WindowStateRecord r = StoreFor(key).Get(key);
                if (r == null) return false;
                // A MinimumSize of 0 means no minimum, so it is passed as 1 to keep the floor
                // positive. For example, 0 x 300 becomes 1 x 300.
                Size min = form.MinimumSize;
                PlacementResult pr = WindowPlacement.Resolve(
                    new PixelRect(r.X, r.Y, r.W, r.H), r.Maximized,
                    WorkingAreas(), min.Width > 0 ? min.Width : 1, min.Height > 0 ? min.Height : 1);
                if (pr.Action == PlacementAction.Ignore) return false;
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = new Rectangle(pr.Rect.X, pr.Rect.Y, pr.Rect.W, pr.Rect.H);
                // Bounds are set first, while the form is still normal, so they become the rect it
                // returns to when un-maximized.
                if (pr.Action == PlacementAction.ApplyMaximized)
                    form.WindowState = FormWindowState.Maximized;
                return true;
            }
            catch
            {
                return false; // best-effort: geometry loss never breaks launch
            }
        }

        /// <summary>Save the current geometry. A form that is not in the normal
        /// state records its restore (normal) rect plus whether it is maximized.</summary>
        public static void Save(Form form, string key)
        {
            if (form == null || string.IsNullOrWhiteSpace(key)) return;
            try
            {
                // Any non-normal state saves RestoreBounds, including minimized, so a minimized
                // window records its normal rect.
                Rectangle r = form.WindowState == FormWindowState.Normal
                    ? form.Bounds : form.RestoreBounds;
                StoreFor(key).Put(new WindowStateRecord
                {
                    Key = key, X = r.X, Y = r.Y, W = r.Width, H = r.Height,
                    Maximized = form.WindowState == FormWindowState.Maximized,
                    // Mono has no Control.DeviceDpi
                    Dpi = (int?)typeof(Control).GetProperty("DeviceDpi")?.GetValue(form) ?? 96, SavedUtc = DateTime.UtcNow.ToString("o"),
                });
            }
            catch
            {
                // best-effort
            }
        }

        internal static string TrackedKey(Form form)
        {
            if (form == null) return null;
            lock (RegistryGate)
                return Tracked.TryGetValue(form, out Tracker t) ? t.Key : null;
        }

        private static void Detach(Form form, Tracker t)
        {
            try
            {
                if (t.Shown != null) form.Shown -= t.Shown;
                if (t.Closing != null) form.FormClosing -= t.Closing;
                if (t.Disposed != null) form.Disposed -= t.Disposed;
            }
            catch
            {
                // The form may already be disposing.
            }
        }

        /// <summary>One store per scope: the part of the key before the first dot,
        /// or "Shared" when there is none.</summary>
        internal static WindowStateStore StoreFor(string key)
        {
            // Key must be non-null, because IndexOf throws on null and callers check first.
            // "Router.Main" gives store "Router"; "Main" and ".Main" (dot at 0) both give
            // "Shared".
            int dot = key.IndexOf('.');
            return new WindowStateStore(dot > 0 ? key.Substring(0, dot) : "Shared");
        }

        /// <summary>
        /// Working areas exclude taskbars and are in virtual-screen pixels. Monitors left of or
        /// above the primary one give negative X or Y.
        /// </summary>
        private static IReadOnlyList<PixelRect> WorkingAreas()
        {
            List<PixelRect> areas = new List<PixelRect>();
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle w = s.WorkingArea;
                areas.Add(new PixelRect(w.X, w.Y, w.Width, w.Height));
            }
            return areas;
        }
    }
}
