using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ConduitRouteIQ.Tests
{
    /// <summary>Works an open window as a user would: finds its controls and presses its buttons.</summary>
    internal static class FormDriver
    {
        /// <summary>Every control of type T inside <paramref name="root"/>, each before its own children.</summary>
        public static IEnumerable<T> All<T>(this Control root) where T : Control
        {
            // This walks depth-first in pre-order, so controls inside panels and group boxes are
            // found too.
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (var d in All<T>(c)) yield return d;
            }
        }

        /// <summary>Presses the one button with this text.</summary>
        public static void Press(this Control root, string text) => root.All<Button>().Single(b => b.Text == text).PerformClick();
    }
}
