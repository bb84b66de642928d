/*
 * Turns preset names such as "2x3" into positive row and column counts; "Custom" and any text
 * without a valid number on each side of an 'x' fail.
 */
using System;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Named bank grid presets ("rows x cols") and their parser.
    /// </summary>
    public static class BankPresets
    {
        public static readonly string[] Names = new[] { "1x2", "1x3", "1x4", "2x2", "2x3", "2x4", "Custom" };

        public static bool TryParse(string name, out int rows, out int cols)
        {
            // The outputs fall back to 1x2, the BankLayout defaults, even when parsing fails.
            rows = 1; cols = 2;
            if (string.IsNullOrWhiteSpace(name)) return false;
            int x = name.IndexOf('x');
            if (x <= 0 || x >= name.Length - 1) return false;
            int r, c;
            // Both parts are trimmed, so "2 x 3" parses too; zero or negative counts are rejected.
            if (int.TryParse(name.Substring(0, x).Trim(), out r) && int.TryParse(name.Substring(x + 1).Trim(), out c) && r > 0 && c > 0)
            {
                rows = r; cols = c;
                return true;
            }
            return false;
        }
    }
}
