/*
 * Converts user text to feet by trying forms in a fixed order. Empty text becomes zero. A trailing
 * mm, cm or m is stripped and the number converted. Text with no apostrophe, double quote or slash
 * is read as decimal feet. Anything else must match the FeetInch pattern. All number parsing uses
 * the invariant culture, so only a period works as the decimal separator.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Parses an offset typed by the user into feet: plain decimal feet, metric with a
    /// mm / cm / m suffix, or feet-inch text such as 1' 6 1/2".
    /// </summary>
    public static class OffsetParser
    {
        private const double MillimetresPerFoot = 304.8;

        /// <summary>
        /// Every part is optional: a leading minus, feet ending in an apostrophe, a dash or space
        /// separator, whole inches, a fraction, and a closing double quote. Text such as 6" or 1'-3
        /// 1/2" therefore matches, but decimal inches do not.
        /// </summary>
        private static readonly Regex FeetInch = new Regex(
            "^\\s*(?<sign>-)?\\s*(?:(?<ft>\\d+(?:\\.\\d+)?)\\s*')?\\s*[-\\s]?\\s*(?:(?<inWhole>\\d+)?\\s*(?:(?<num>\\d+)\\s*/\\s*(?<den>\\d+))?\\s*\"?)?\\s*$",
            RegexOptions.Compiled);

        public static bool TryParseFeet(string text, out double feet)
        {
            feet = 0.0;
            if (text == null) return false;

            string trimmed = text.Trim();
            // Blank input is accepted as a zero offset. Only null input fails.
            if (trimmed.Length == 0)
            {
                feet = 0.0;
                return true;
            }

            string lower = trimmed.ToLowerInvariant();
            double value;
            // mm is tried before cm and m because "mm" also ends in m. For example, 152.4mm gives
            // 0.5 ft and 30.48cm gives 1 ft. If a suffix matches but the number before it does not
            // parse, the next check is tried instead.
            if (TryStripSuffix(ref lower, "mm", out value))
            {
                feet = value / MillimetresPerFoot;
                return true;
            }
            if (TryStripSuffix(ref lower, "cm", out value))
            {
                feet = value * 10.0 / MillimetresPerFoot;
                return true;
            }
            if (TryStripSuffix(ref lower, "m", out value))
            {
                feet = value * 1000.0 / MillimetresPerFoot;
                return true;
            }

            // Plain text such as 2.5 is read as decimal feet. NumberStyles.Float also lets
            // exponent forms like 1e1 through.
            if (trimmed.IndexOf('\'') < 0 && trimmed.IndexOf('"') < 0 && trimmed.IndexOf('/') < 0)
            {
                double plain;
                if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out plain))
                {
                    feet = plain;
                    return true;
                }
                return false;
            }

            Match match = FeetInch.Match(trimmed);
            if (!match.Success) return false;

            double wholeFeet = 0.0;
            double inches = 0.0;
            if (match.Groups["ft"].Success)
                wholeFeet = double.Parse(match.Groups["ft"].Value, CultureInfo.InvariantCulture);
            if (match.Groups["inWhole"].Success && match.Groups["inWhole"].Value.Length > 0)
                inches += double.Parse(match.Groups["inWhole"].Value, CultureInfo.InvariantCulture);
            if (match.Groups["num"].Success && match.Groups["den"].Success)
            {
                double den = double.Parse(match.Groups["den"].Value, CultureInfo.InvariantCulture);
                // A zero denominator fails the whole parse instead of dividing.
                if (den == 0.0) return false;
                inches += double.Parse(match.Groups["num"].Value, CultureInfo.InvariantCulture) / den;
            }

            // For example, 1' 6 1/2" gives 1 + 6.5/12 ≈ 1.5417 ft. The minus sign applies to the
            // total, so -1' 6" is -1.5 ft, not -0.5 ft.
            double total = wholeFeet + inches / 12.0;
            if (match.Groups["sign"].Success) total = -total;
            feet = total;
            return true;
        }

        /// <summary>
        /// Callers pass lower-cased text. The number part is trimmed, so "25 mm" parses the same as
        /// "25mm".
        /// </summary>
        private static bool TryStripSuffix(ref string lower, string suffix, out double value)
        {
            value = 0.0;
            if (!lower.EndsWith(suffix, StringComparison.Ordinal)) return false;
            string number = lower.Substring(0, lower.Length - suffix.Length).Trim();
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
