/*
 * Loads the license agreement text embedded in the assembly once, normalizes it, and caches both
 * the text and its SHA-256 hex digest for the rest of the process. Reading Text or Sha256Hex
 * triggers the lazy load. ComputeHash lets callers hash any other text under the same
 * normalization, so the two digests can be compared. Normalization strips a leading byte-order
 * mark, turns every CRLF or lone CR into LF, and trims trailing whitespace, so line-ending or
 * trailing-blank differences never change the digest.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ConduitRouteIQ.Core.Licensing
{
    public static class CanonicalEula
    {
        public const string ResourceName = "ConduitRouteIQ.Legal.EULA.md";

        private static readonly object _lock = new object();
        private static string _text;
        private static string _hash;

        public static string Text
        {
            get
            {
                EnsureLoaded();
                return _text;
            }
        }

        public static string DisplayText
        {
            // The cached text holds LF line breaks only; this expands each LF to CRLF for display
            // and does not affect the hash.
            get { return Text.Replace("\n", "\r\n"); }
        }

        public static string Sha256Hex
        {
            get
            {
                EnsureLoaded();
                return _hash;
            }
        }

        public static string ComputeHash(string text)
        {
            // Because the text is normalized first, "a\r\nb \n" and "a\nb" give the same digest;
            // the result is 64 lowercase hex characters, two per hash byte.
            string normalized = Normalize(text);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                StringBuilder sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static void EnsureLoaded()
        {
            // Double-checked locking: the outer check skips the lock once the text is loaded, and
            // the inner check stops a thread that waited on the lock from loading again. _text
            // doubles as the loaded flag, so _hash is assigned before it.
            if (_text != null) return;
            lock (_lock)
            {
                if (_text != null) return;
                string normalized = Normalize(ReadResource());
                _hash = ComputeHash(normalized);
                _text = normalized;
            }
        }

        private static string ReadResource()
        {
            Assembly asm = typeof(CanonicalEula).Assembly;
            using (Stream s = asm.GetManifestResourceStream(ResourceName))
            {
                // A missing resource throws and nothing is cached, so every later access tries to
                // load again and throws again.
                if (s == null)
                    throw new InvalidOperationException(
                        "Canonical EULA resource '" + ResourceName + "' is missing from assembly "
                        + asm.GetName().Name + ". legal/EULA.md must be embedded with that LogicalName.");
                // Decodes as UTF-8 but honours a byte-order mark for another encoding; Normalize
                // still removes a BOM character if one is left at the start.
                using (StreamReader r = new StreamReader(s, Encoding.UTF8, true))
                    return r.ReadToEnd();
            }
        }

        private static string Normalize(string text)
        {
            // Null or empty input becomes the empty string, so ComputeHash(null) hashes zero bytes
            // instead of throwing.
            if (string.IsNullOrEmpty(text)) return "";
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            return text.TrimEnd();
        }
    }
}
