/*
 * Keeps route templates and route groups as JSON files in one folder, one file per id, named from
 * the sanitized id plus a route or group extension. The listing methods parse every matching file,
 * turn a per-file failure into an error row instead of throwing, and sort results by name; ListAll
 * runs both listings and merges their errors. Save and SaveGroup create the folder when needed,
 * refuse an existing id unless overwrite is set, stamp ModifiedUtc and write through AtomicFile.
 * Rename, Duplicate and Import are built on Load and Save, so they share its id check and
 * timestamping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>One unreadable / invalid file encountered while listing the library.</summary>
    public sealed class LibraryFileError
    {
        public string FilePath;
        public string Message;
    }

    /// <summary>
    /// Result of <see cref="RunTemplateLibrary.List"/>.  Never throws for a single
    /// bad file: bad files go into <see cref="Errors"/> instead.
    /// </summary>
    public sealed class LibraryListing
    {
        public List<ConduitRunTemplate> Templates = new List<ConduitRunTemplate>();
        public List<LibraryFileError> Errors = new List<LibraryFileError>();
    }

    /// <summary>
    /// Health snapshot of the whole library: every saved Route plus the Route Groups,
    /// with unreadable files surfaced as <see cref="LibraryFileError"/> rows.
    /// </summary>
    public sealed class LibraryContents
    {
        public List<ConduitRunTemplate> Routes = new List<ConduitRunTemplate>();
        public List<ConduitRouteGroup> Groups = new List<ConduitRouteGroup>();
        public List<LibraryFileError> Errors = new List<LibraryFileError>();
    }

    /// <summary>Thrown by <see cref="RunTemplateLibrary.Save"/> when the id already exists
    /// and overwrite is disabled.</summary>
    public sealed class RouteExistsException : Exception
    {
        public RouteExistsException(string message) : base(message) { }
    }

    /// <summary>
    /// Filesystem-backed library of <see cref="ConduitRunTemplate"/> instances.
    /// Default root: %APPDATA%\ConduitRouteIQ\routes.
    /// Files are named {templateId}.criqroute.json.
    /// </summary>
    public sealed class RunTemplateLibrary
    {
        public const string FileExtension = ".criqroute.json";
        public const string GroupFileExtension = ".criqgroup.json";
        /// <summary>
        /// The folder is neither checked nor created here. Readers test Directory.Exists or
        /// File.Exists and return empty, null or false when it is missing; only Save and SaveGroup
        /// create it.
        /// </summary>
        private readonly string _root;

        public RunTemplateLibrary(string rootDirectory)
        {
            _root = rootDirectory;
        }

        /// <summary>
        /// Resolves under the current user's roaming application-data folder; it is used only when
        /// a caller passes it to the constructor.
        /// </summary>
        public static string DefaultRoot() =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ConduitRouteIQ",
                "routes");

        public string RootDirectory => _root;

        private void EnsureRoot()
        {
            if (!Directory.Exists(_root))
                Directory.CreateDirectory(_root);
        }

        /// <summary>
        /// File names come from the sanitized id, so ids differing only in characters that are
        /// invalid in file names share one file: 'a/b' and 'a_b' both map to a_b.criqroute.json.
        /// </summary>
        private string PathForId(string templateId) =>
            Path.Combine(_root, SanitizeId(templateId) + FileExtension);

        private string PathForGroupId(string groupId) =>
            Path.Combine(_root, SanitizeId(groupId) + GroupFileExtension);

        // ── Listing ───────────────────────────────────────────────────────────

        /// <summary>
        /// Enumerate all *.criqroute.json files.  Unreadable/invalid files are isolated
        /// into <see cref="LibraryListing.Errors"/> and never stop the list.
        /// </summary>
        public LibraryListing List()
        {
            var listing = new LibraryListing();
            if (!Directory.Exists(_root))
                return listing;

            // The pattern ends in the route extension, so group files in the same folder are never
            // read as routes.
            foreach (var path in Directory.GetFiles(_root, "*" + FileExtension))
            {
                try
                {
                    string json = File.ReadAllText(path);
                    var t = ConduitRunTemplate.FromJson(json);
                    // A parsed template with a blank id becomes an error row, since no file name
                    // could address it through Load or Save.
                    if (string.IsNullOrWhiteSpace(t.TemplateId))
                    {
                        listing.Errors.Add(new LibraryFileError
                        {
                            FilePath = path,
                            Message = "Route file has no TemplateId.",
                        });
                        continue;
                    }
                    listing.Templates.Add(t);
                }
                catch (RunTemplateFormatException ex)
                {
                    // Format errors and any other failure, such as an IO or permission error, are
                    // recorded the same way, keyed by the file path.
                    listing.Errors.Add(new LibraryFileError { FilePath = path, Message = ex.Message });
                }
                catch (Exception ex)
                {
                    listing.Errors.Add(new LibraryFileError { FilePath = path, Message = ex.Message });
                }
            }

            // Sorts by name in the current culture, ignoring case, with null names treated as
            // empty so unnamed routes come first. The sort is unstable, so equal names may come
            // back in any order.
            listing.Templates.Sort(static (a, b) =>
                string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCultureIgnoreCase));
            return listing;
        }

        /// <summary>
        /// Enumerate all *.criqgroup.json files. Unreadable/invalid files are skipped
        /// (optionally recorded into <paramref name="errors"/>) and never stop the list,
        /// mirroring the per-file isolation in <see cref="List"/>.
        /// </summary>
        public List<ConduitRouteGroup> ListGroups(List<LibraryFileError> errors = null)
        {
            var groups = new List<ConduitRouteGroup>();
            if (!Directory.Exists(_root))
                return groups;

            foreach (var path in Directory.GetFiles(_root, "*" + GroupFileExtension))
            {
                try
                {
                    string json = File.ReadAllText(path);
                    var g = ConduitRouteGroup.FromJson(json);
                    if (string.IsNullOrWhiteSpace(g.GroupId))
                    {
                        // Without an errors list, blank-id and unreadable group files are dropped
                        // without trace.
                        if (errors != null)
                            errors.Add(new LibraryFileError { FilePath = path, Message = "Route-group file has no GroupId." });
                        continue;
                    }
                    groups.Add(g);
                }
                catch (Exception ex)
                {
                    if (errors != null)
                        errors.Add(new LibraryFileError { FilePath = path, Message = ex.Message });
                }
            }

            groups.Sort(static (a, b) =>
                string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCultureIgnoreCase));
            return groups;
        }

        /// <summary>
        /// Route library health snapshot: saved Routes, Route Groups, and per-file
        /// failures. Thin convenience over <see cref="List"/> and
        /// <see cref="ListGroups(List{LibraryFileError})"/>.
        /// </summary>
        public LibraryContents ListAll()
        {
            var contents = new LibraryContents();
            var listing = List();
            // Routes is the listing's own list, and group errors are appended after the route
            // errors, so one list holds both in that order.
            contents.Routes = listing.Templates;
            contents.Errors.AddRange(listing.Errors);
            contents.Groups = ListGroups(contents.Errors);
            return contents;
        }

        // ── Route groups ──────────────────────────────────────────────────────

        public bool GroupExists(string groupId) =>
            File.Exists(PathForGroupId(groupId));

        /// <summary>Load a specific route group by id, or null if not found.</summary>
        public ConduitRouteGroup LoadGroup(string groupId)
        {
            string path = PathForGroupId(groupId);
            // A missing file gives null, but read or parse failures are not caught here, unlike in
            // the listing methods.
            if (!File.Exists(path))
                return null;
            return ConduitRouteGroup.FromJson(File.ReadAllText(path));
        }

        public void SaveGroup(ConduitRouteGroup group, bool overwrite)
        {
            if (group == null)
                throw new ArgumentNullException(nameof(group));
            if (string.IsNullOrWhiteSpace(group.GroupId))
                throw new ArgumentException("Group has no GroupId.", nameof(group));

            EnsureRoot();
            string path = PathForGroupId(group.GroupId);
            // The existence check comes before the timestamp, so a refused save leaves the group
            // object unchanged.
            if (!overwrite && File.Exists(path))
                throw new RouteExistsException("A route group with this id already exists.");

            // Stamps the caller's object with the current UTC time in round-trip ISO 8601 form
            // before serializing, so the written file carries it.
            group.ModifiedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            AtomicFile.WriteAllText(path, group.ToJson());
        }

        public bool DeleteGroup(string groupId)
        {
            string path = PathForGroupId(groupId);
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }

        // ── CRUD helpers ──────────────────────────────────────────────────────

        public List<ConduitRunTemplate> Search(string query)
        {
            // Each call rereads and parses the whole folder through List and discards its error
            // rows; a blank query returns every route in name order.
            var all = List().Templates;
            if (string.IsNullOrWhiteSpace(query))
                return all;
            // The trimmed query is a case-insensitive substring match against Name or Description,
            // and null or empty fields never match. Example: 'pull box' matches a route named
            // 'Main Pull Box'.
            string q = query.Trim();
            var hits = new List<ConduitRunTemplate>();
            foreach (var t in all)
            {
                if (Contains(t.Name, q) || Contains(t.Description, q))
                    hits.Add(t);
            }
            return hits;
        }

        public ConduitRunTemplate Load(string templateId)
        {
            string path = PathForId(templateId);
            if (!File.Exists(path))
                return null;
            return ConduitRunTemplate.FromJson(File.ReadAllText(path));
        }

        public bool Exists(string templateId) => File.Exists(PathForId(templateId));

        [SuppressMessage("Roslyn", "RS1035:Do not use APIs banned for analyzers",
            Justification = "Revit-host template storage: the library root is resolved at runtime "
                + "(settings / Environment.SpecialFolder) and AtomicFile.WriteAllText "
                + "(File.Replace/File.Move/File.Exists) is that store's only write path.")]
        public void Save(ConduitRunTemplate template, bool overwrite)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (string.IsNullOrWhiteSpace(template.TemplateId))
                throw new ArgumentException("Template has no TemplateId.", nameof(template));

            EnsureRoot();
            string path = PathForId(template.TemplateId);
            // Same check-then-write order as SaveGroup: a refusal throws RouteExistsException
            // before ModifiedUtc is touched.
            if (!overwrite && File.Exists(path))
                throw new RouteExistsException("A route with this id already exists.");

            // ModifiedUtc is overwritten on every save, including those made by Rename, Duplicate
            // and Import.
            template.ModifiedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            AtomicFile.WriteAllText(path, template.ToJson());
        }

        public bool Delete(string templateId)
        {
            string path = PathForId(templateId);
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }

        public ConduitRunTemplate Rename(string templateId, string newName)
        {
            // Returns null for an unknown id. Otherwise the id is kept and the file is overwritten
            // in place, with ModifiedUtc refreshed by Save.
            var t = Load(templateId);
            if (t == null) return null;
            t.Name = newName;
            Save(t, overwrite: true);
            return t;
        }

        public ConduitRunTemplate Duplicate(string templateId, string newName, string newId = null)
        {
            var t = Load(templateId);
            if (t == null) return null;
            // Serializing and parsing again yields a separate object, so changing the copy leaves
            // the loaded template alone.
            var copy = ConduitRunTemplate.FromJson(t.ToJson());
            // Without newId a fresh GUID in hyphenated form is used. A newId that already exists
            // makes Save throw RouteExistsException, since overwrite is off.
            copy.TemplateId = string.IsNullOrWhiteSpace(newId) ? Guid.NewGuid().ToString("D") : newId;
            copy.Name = newName;
            // CreatedUtc is reset to now, and Save then sets ModifiedUtc to the same moment or
            // later.
            copy.CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Save(copy, overwrite: false);
            return copy;
        }

        public void Export(string templateId, string destinationPath)
        {
            var t = Load(templateId);
            // Unlike Load, a missing id throws FileNotFoundException rather than returning null.
            if (t == null)
                throw new FileNotFoundException("Route not found: " + templateId);
            AtomicFile.WriteAllText(destinationPath, t.ToJson());
        }

        /// <summary>
        /// Import a JSON file into the library.  On id collision a new id is assigned
        /// (default behaviour).
        /// </summary>
        [SuppressMessage("Roslyn", "RS1035:Do not use APIs banned for analyzers",
            Justification = "Revit-host template storage: reads the external source file; the "
                + "write target is resolved by Save() on the library's runtime path.")]
        public ConduitRunTemplate Import(string sourcePath, bool assignNewIdOnCollision = true)
        {
            // Read and parse failures of the source file propagate to the caller.
            string json = File.ReadAllText(sourcePath);
            var t = ConduitRunTemplate.FromJson(json);

            if (string.IsNullOrWhiteSpace(t.TemplateId))
                t.TemplateId = Guid.NewGuid().ToString("D");

            // With assignNewIdOnCollision false, an existing id is kept, and Save below throws
            // RouteExistsException instead of replacing the stored route.
            if (Exists(t.TemplateId) && assignNewIdOnCollision)
                t.TemplateId = Guid.NewGuid().ToString("D");

            // The imported CreatedUtc is kept; only ModifiedUtc is refreshed.
            Save(t, overwrite: false);
            return t;
        }

        // ── Internals ─────────────────────────────────────────────────────────

        private static bool Contains(string haystack, string needle) =>
            !string.IsNullOrEmpty(haystack) &&
            haystack.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>
        /// Replaces each character that is invalid in a file name on the current platform with '_',
        /// keeping the length; a blank id becomes 'route'. Save and SaveGroup reject blank ids, so
        /// only lookups and deletes can reach that fallback.
        /// </summary>
        private static string SanitizeId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "route";
            var chars = id.ToCharArray();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i] == c) chars[i] = '_';
                }
            }
            return new string(chars);
        }
    }
}
