using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ConduitRouteIQ.Utilities
{
    /// <summary>
    /// Atomic text-file write: serialize to a sibling temp file, then replace
    /// or move into place so readers never observe a half-written JSON.
    /// </summary>
    public static class AtomicFile
    {
        public static void WriteAllText(string path, string contents)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The temp file sits beside the target so the final Replace or Move stays on one
            // volume. A leftover .tmp from an earlier run is simply overwritten.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, contents, new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing destination, so a first write falls back to Move.
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
    }
}
