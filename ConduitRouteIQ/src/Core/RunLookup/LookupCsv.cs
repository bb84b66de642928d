using System;
using System.Collections.Generic;
using System.Text;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// A single CSV cell value. Every cell carries its own semantic type, so a numeric
    /// value is represented as a real number rather than text that happens to look numeric.
    /// </summary>
    public struct CsvCell
    {
        /// <summary>Display/raw text. Used for text cells, and as the number's written form.</summary>
        public string Text;

        /// <summary>True when this cell holds a genuine number (any amount, decimal, negative).</summary>
        public bool Numeric;

        public static CsvCell Of(string text)
        {
            // A null text is stored as "", so cells made here never carry null Text.
            return new CsvCell { Text = text ?? "", Numeric = false };
        }

        public static CsvCell Num(string text)
        {
            return new CsvCell { Text = text ?? "", Numeric = true };
        }
    }

    /// <summary>
    /// Pure CSV document builder for a Lookup. Has NO Revit dependency.
    ///
    /// A whole lookup -- headers and every row -- is emitted as ONE document whose fields
    /// are typed, not tab-joined text. Text cells are formula-sanitized; numeric cells
    /// are written bare.
    /// </summary>
    public static class LookupCsv
    {
        /// <summary>
        /// Build one CSV document. <paramref name="headers"/> is optional (pass null or
        /// empty for no header line) -- callers already build the combined header.
        /// Rows are emitted in the order given; a row whose array is null is emitted
        /// as an empty line (used to open a new source-group block).
        /// </summary>
        public static string Build(IList<string> headers, IList<CsvCell[]> rows)
        {
            var sb = new StringBuilder();

            if (headers != null && headers.Count > 0)
            {
                for (int i = 0; i < headers.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    // Headers are always text.
                    sb.Append(EscapeField(headers[i], false));
                }
                // Header and rows both end in CRLF.
                sb.Append("\r\n");
            }

            if (rows != null)
            {
                foreach (CsvCell[] row in rows)
                {
                    // A null row becomes a blank line with no commas, which opens a new
                    // source-group block.
                    if (row == null)
                    {
                        sb.Append("\r\n");
                        continue;
                    }
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (i > 0) sb.Append(',');
                        // The Numeric flag skips the apostrophe prefix. A numeric "-12.5" stays a
                        // number, while the same text in a text cell becomes "'-12.5".
                        sb.Append(EscapeField(row[i].Text, row[i].Numeric));
                    }
                    sb.Append("\r\n");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prefix a leading apostrophe on any text value that begins with a character Excel
        /// would interpret as a formula or otherwise treat specially (=, +, -, @, tab, CR).
        /// Applies to text only; genuine numbers are never modified.
        /// </summary>
        public static string SanitizeForFormula(string value)
        {
            // A null value returns null, but EscapeField has already turned null into "".
            if (string.IsNullOrEmpty(value)) return value;
            char c = value[0];
            // Only the first character is checked, so "a=b" is left unchanged.
            if (c == '=' || c == '+' || c == '-' || c == '@' || c == '\t' || c == '\r')
                return "'" + value;
            return value;
        }

        /// <summary>
        /// Quote a field only when it must be. A genuine number is not formula-sanitized;
        /// text is.
        /// </summary>
        private static string EscapeField(string value, bool numeric)
        {
            string v = value ?? "";

            if (!numeric)
                v = SanitizeForFormula(v);

            // Quoting is decided after sanitizing, so any apostrophe ends up inside the quotes.
            // For example, the text "=a,b" is written as "'=a,b" with surrounding quotes.
            bool needsQuotes = v.IndexOf(',') >= 0 || v.IndexOf('"') >= 0
                               || v.IndexOf('\n') >= 0 || v.IndexOf('\r') >= 0;
            if (!needsQuotes) return v;

            var sb = new StringBuilder(v.Length + 2);
            sb.Append('"');
            foreach (char ch in v)
            {
                // Embedded quotes are doubled, so a"b is written as "a""b".
                if (ch == '"') sb.Append('"');
                sb.Append(ch);
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
