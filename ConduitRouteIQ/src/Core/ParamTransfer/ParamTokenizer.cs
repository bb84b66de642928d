/*
 * Splits a parameter name into lowercase tokens at every character that is not a letter or digit,
 * at case changes and at letter–digit changes. Example: "CKT_No2B" becomes ckt, no, 2, b. The
 * underscore splits off CKT, the o-to-2 change splits off No, and the 2-to-B change splits off 2.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    public static class ParamTokenizer
    {
        public static List<string> Tokenize(string name)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrEmpty(name)) return tokens;

            StringBuilder cur = new StringBuilder();
            char prev = '\0';

            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];

                if (IsSeparator(c))
                {
                    Flush(tokens, cur);
                    // Resetting prev stops a separator from acting as the previous character; cur
                    // is already empty after the flush.
                    prev = '\0';
                    continue;
                }

                if (cur.Length > 0)
                {
                    // Looking one character ahead lets an acronym end before a capitalized word:
                    // "HTMLParser" gives html and parser.
                    char next = (i + 1) < name.Length ? name[i + 1] : '\0';
                    if (IsBoundary(prev, c, next)) Flush(tokens, cur);
                }

                cur.Append(c);
                prev = c;
            }

            Flush(tokens, cur);
            return tokens;
        }

        private static bool IsSeparator(char c)
        {
            if (char.IsLetterOrDigit(c)) return false;
            return true;
        }

        private static bool IsBoundary(char prev, char c, char next)
        {
            bool prevLower = char.IsLower(prev);
            bool prevUpper = char.IsUpper(prev);
            bool prevDigit = char.IsDigit(prev);
            bool curUpper = char.IsUpper(c);
            bool curDigit = char.IsDigit(c);

            // A lowercase letter or digit followed by an uppercase letter starts a token:
            // "fromPanel" gives from and panel.
            if ((prevLower || prevDigit) && curUpper) return true;
            if (prevUpper && curUpper && char.IsLower(next)) return true;
            // A change between letter and digit splits in either direction: "Panel2" gives panel
            // and 2, and "2nd" gives 2 and nd.
            if (prevDigit != curDigit)
                if (char.IsLetter(prev) || char.IsLetter(c)) return true;

            return false;
        }

        private static void Flush(List<string> tokens, StringBuilder cur)
        {
            if (cur.Length == 0) return;
            // Invariant lowercasing keeps tokens independent of the current culture, so "ID"
            // always becomes "id".
            tokens.Add(cur.ToString().ToLower(CultureInfo.InvariantCulture));
            cur.Length = 0;
        }
    }
}
