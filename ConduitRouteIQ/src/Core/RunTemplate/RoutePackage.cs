using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>
/// Thrown when a file is not a valid route package (empty, not JSON, or missing the expected format id).
/// </summary>
public sealed class RoutePackageFormatException : Exception
{
    public RoutePackageFormatException(string message) : base(message) { }
    public RoutePackageFormatException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Thrown when a package was written by a NEWER ConduitRouteIQ than this build understands. Carries the
/// versions so the caller can show a clear "update the tool" message instead of a misleading format error.
/// </summary>
public sealed class UnsupportedPackageVersionException : Exception
{
    public int PackageVersion { get; }
    public int SupportedVersion { get; }
    public UnsupportedPackageVersionException(int packageVersion, int supportedVersion)
        : base("This route package was created by a newer version of ConduitRouteIQ (package format v" +
               packageVersion + "; this build supports up to v" + supportedVersion +
               "). Update ConduitRouteIQ to import it.")
    {
        PackageVersion = packageVersion;
        SupportedVersion = supportedVersion;
    }
}

/// <summary>What an import actually did, for the confirmation message.</summary>
public sealed class ImportOutcome
{
    public int RoutesImported;
    public int GroupsImported;
    public int RoutesSkipped;
    public int GroupsSkipped;
    public List<string> ImportedNames = new List<string>();
    public List<string> SkippedNames = new List<string>();
    public int TotalImported { get { return RoutesImported + GroupsImported; } }
    public int TotalSkipped { get { return RoutesSkipped + GroupsSkipped; } }
}

/// <summary>
/// A shareable package of conduit route templates and/or route groups, serialized to JSON as a
/// <c>.criqroute</c> text file. The format is self-describing (<see cref="Format"/> +
/// <see cref="PackageVersion"/>) so the import path can reject files that aren't route packages and refuse
/// packages written by a newer build.
/// </summary>
[System.Runtime.Serialization.DataContract]
public sealed class CriqRoutePackage
{
    /// <summary>The format id every package carries (guards against arbitrary JSON files).</summary>
    public const string FormatId = "ConduitRouteIQ.RoutePackage";

    /// <summary>The package-format version this build writes and the highest it will import.</summary>
    public const int CurrentPackageVersion = 1;

    /// <summary>The package file extension.</summary>
    public const string FileExtension = ".criqroute";

    /// <summary>
    /// JSON keys come from the property names, so renaming one makes existing .criqroute files read
    /// back with that field unset. Order fixes the key order in written files.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Order = 0)] public string Format { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 1)] public int PackageVersion { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 2)] public string CreatedUtc { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 3)] public string ProducedByProductVersion { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 4)] public List<ConduitRunTemplate> Routes { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 5)] public List<ConduitRouteGroup> Groups { get; set; }

    /// <summary>
    /// DataContractJsonSerializer does not run this constructor when reading, so these defaults
    /// never apply to a parsed file. A missing "Format" key or list stays null, which ParseJson
    /// handles.
    /// </summary>
    public CriqRoutePackage()
    {
        Format = FormatId;
        PackageVersion = CurrentPackageVersion;
        Routes = new List<ConduitRunTemplate>();
        Groups = new List<ConduitRouteGroup>();
    }

    /// <summary>How many top-level routes (not counting group members) the package carries.</summary>
    public int RouteCount { get { return Routes == null ? 0 : Routes.Count; } }
    /// <summary>How many route groups the package carries.</summary>
    public int GroupCount { get { return Groups == null ? 0 : Groups.Count; } }

    /// <summary>Serializes to the exact JSON text written to a <c>.criqroute</c> file.</summary>
    public string ToJson()
    {
        var ser = new DataContractJsonSerializer(typeof(CriqRoutePackage));
        using (var ms = new MemoryStream())
        {
            ser.WriteObject(ms, this);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}

/// <summary>
/// Build, parse, validate, and import route packages. Pure (no Revit / no UI) apart from the
/// <see cref="RunTemplateLibrary"/> calls, so the round trip is unit-testable.
/// </summary>
public static class RoutePackageService
{
    /// <summary>
    /// Builds a package from the given templates and groups, stamped with format, version, timestamp and
    /// product version. Each item is deep-copied and stripped of its per-model element identity.
    /// </summary>
    public static CriqRoutePackage Build(
        IEnumerable<ConduitRunTemplate> routes,
        IEnumerable<ConduitRouteGroup> groups,
        string nowUtc,
        string productVersion)
    {
        var pkg = new CriqRoutePackage
        {
            Format = CriqRoutePackage.FormatId,
            PackageVersion = CriqRoutePackage.CurrentPackageVersion,
            CreatedUtc = nowUtc,
            ProducedByProductVersion = productVersion
        };
        if (routes != null)
            foreach (var t in routes)
                if (t != null) pkg.Routes.Add(SanitizeRoute(CloneRoute(t)));
        if (groups != null)
            foreach (var g in groups)
                if (g != null) pkg.Groups.Add(SanitizeGroup(CloneGroup(g)));
        return pkg;
    }

    /// <summary>
    /// Deep copy via the template's own JSON round trip.
    /// </summary>
    private static ConduitRunTemplate CloneRoute(ConduitRunTemplate t)
    {
        // The copy holds only what the template's own JSON carries.
        return ConduitRunTemplate.FromJson(t.ToJson());
    }

    private static ConduitRouteGroup CloneGroup(ConduitRouteGroup g)
    {
        return ConduitRouteGroup.FromJson(g.ToJson());
    }

    /// <summary>
    /// Strips the per-model identity out of an exported template: the original element ids of the run,
    /// its segments and fittings, and the link source's instance, document and linked element references.
    /// These are only meaningful in the model the template came from.
    /// </summary>
    private static ConduitRunTemplate SanitizeRoute(ConduitRunTemplate t)
    {
        if (t == null) return null;
        // Lists are cleared in place rather than replaced, so they stay non-null in the written
        // JSON. 0L marks an element id as absent.
        var ids = t.OriginalElementIds;
        if (ids != null) ids.Clear();
        if (t.Segments != null)
            foreach (var s in t.Segments)
                if (s != null) s.OriginalElementId = 0L;
        if (t.Fittings != null)
            foreach (var f in t.Fittings)
                if (f != null) f.OriginalElementId = 0L;
        var lp = t.LinkSource;
        if (lp != null)
        {
            lp.LinkInstanceName = null;
            lp.LinkedDocumentTitle = null;
            lp.LinkedDocumentPath = null;
            lp.LinkInstanceId = 0L;
            var les = lp.LinkedElementIds;
            if (les != null) les.Clear();
        }
        return t;
    }

    /// <summary>
    /// Strips the per-model identity out of an exported group's member templates.
    /// </summary>
    private static ConduitRouteGroup SanitizeGroup(ConduitRouteGroup g)
    {
        if (g == null) return null;
        if (g.Members != null)
            for (int i = 0; i < g.Members.Count; i++)
                g.Members[i] = SanitizeRoute(g.Members[i]);
        return g;
    }

    /// <summary>
    /// Parses a <c>.criqroute</c> file's JSON text. Throws <see cref="RoutePackageFormatException"/> when the
    /// text is not a valid route package, or <see cref="UnsupportedPackageVersionException"/> when it came
    /// from a newer build than this one supports.
    /// </summary>
    public static CriqRoutePackage ParseJson(string json)
    {
        // Whitespace-only text is rejected before it reaches the serializer.
        if (string.IsNullOrWhiteSpace(json))
            throw new RoutePackageFormatException("The route package file is empty.");

        CriqRoutePackage pkg;
        // Any serializer failure, including wrong value types, becomes a format error with the
        // original kept as the inner exception.
        try
        {
            var ser = new DataContractJsonSerializer(typeof(CriqRoutePackage));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                pkg = ser.ReadObject(ms) as CriqRoutePackage;
        }
        catch (Exception ex)
        {
            throw new RoutePackageFormatException(
                "The route package is not valid JSON: " + ex.Message, ex);
        }

        if (pkg == null)
            throw new RoutePackageFormatException("The route package could not be parsed.");
        // Ordinal, so the id must match exactly, including case.
        if (!string.Equals(pkg.Format, CriqRoutePackage.FormatId, StringComparison.Ordinal))
            throw new RoutePackageFormatException("This file is not a ConduitRouteIQ route package.");
        // A package with no "PackageVersion" key reads back as 0, so it is rejected here rather
        // than treated as version 1.
        if (pkg.PackageVersion <= 0)
            throw new RoutePackageFormatException("The route package has no valid version.");
        // Checked after the format id so an arbitrary JSON file never produces the "update
        // ConduitRouteIQ" message.
        if (pkg.PackageVersion > CriqRoutePackage.CurrentPackageVersion)
            throw new UnsupportedPackageVersionException(pkg.PackageVersion,
                CriqRoutePackage.CurrentPackageVersion);

        // Normalized so callers can enumerate both lists without null checks.
        if (pkg.Routes == null) pkg.Routes = new List<ConduitRunTemplate>();
        if (pkg.Groups == null) pkg.Groups = new List<ConduitRouteGroup>();
        return pkg;
    }

    /// <summary>Throws <see cref="RoutePackageFormatException"/> when a parsed package holds nothing usable.</summary>
    public static void Validate(CriqRoutePackage pkg)
    {
        if (pkg == null)
            throw new RoutePackageFormatException("The route package is null.");
        // Unlike Build, null entries are not skipped here. One null or empty item rejects the
        // whole package.
        if (pkg.RouteCount == 0 && pkg.GroupCount == 0)
            throw new RoutePackageFormatException("The route package contains no routes or groups.");

        if (pkg.Routes != null)
            foreach (var t in pkg.Routes) ValidateRoute(t, "route");
        if (pkg.Groups != null)
            foreach (var g in pkg.Groups)
            {
                if (g == null)
                    throw new RoutePackageFormatException("The package contains a null group.");
                if (g.Members == null || g.Members.Count == 0)
                    throw new RoutePackageFormatException("Group '" + (g.Name ?? "(unnamed)") + "' has no member routes.");
                foreach (var m in g.Members) ValidateRoute(m, "group member");
            }
    }

    private static void ValidateRoute(ConduitRunTemplate t, string what)
    {
        if (t == null)
            throw new RoutePackageFormatException("The package contains a null " + what + ".");
        if (t.Segments == null || t.Segments.Count == 0)
            throw new RoutePackageFormatException("The " + what + " '" + (t.Name ?? "(unnamed)") +
                "' has no conduit segments.");
        if (t.PathPoints == null || t.PathPoints.Count == 0)
            throw new RoutePackageFormatException("The " + what + " '" + (t.Name ?? "(unnamed)") +
                "' has no path geometry.");
    }

    /// <summary>
    /// The names in <paramref name="pkg"/> that collide (case-insensitively) with an existing template or
    /// group in <paramref name="library"/> — what the import dialog surfaces before the user picks a mode.
    /// </summary>
    public static List<string> FindNameConflicts(RunTemplateLibrary library, CriqRoutePackage pkg)
    {
        var conflicts = new List<string>();
        // A null library or package yields no conflicts rather than an exception.
        if (library == null || pkg == null) return conflicts;

        var all = library.ListAll();
        var existingTemplates = NameSet(Names(all.Routes, r => r.Name));
        var existingGroups = NameSet(Names(all.Groups, g => g.Name));

        // Routes are matched only against templates and groups only against groups, so a route and
        // a group may share a name. Duplicates within the package are not listed here, though
        // ImportInto renames or skips the later ones.
        if (pkg.Routes != null)
            foreach (var r in pkg.Routes)
                if (r != null && existingTemplates.Contains(r.Name ?? "")) conflicts.Add(r.Name ?? "(unnamed)");
        if (pkg.Groups != null)
            foreach (var g in pkg.Groups)
                if (g != null && existingGroups.Contains(g.Name ?? "")) conflicts.Add(g.Name ?? "(unnamed)");
        return conflicts;
    }

    /// <summary>
    /// Imports a parsed package into <paramref name="library"/> under the chosen conflict
    /// <paramref name="mode"/>, returning counts plus the names actually imported and skipped.
    ///
    /// <para>Under <see cref="ImportConflictMode.Skip"/> a name-conflicting item is left out and counted as
    /// skipped; under any other mode it is imported under a collision-free " (imported)" name. Every
    /// non-conflicting item imports. Imported items always receive a fresh id and keep their original
    /// creation timestamp (set to <paramref name="nowUtc"/> only when absent).</para>
    /// </summary>
    public static ImportOutcome ImportInto(
        RunTemplateLibrary library, CriqRoutePackage pkg, ImportConflictMode mode, string nowUtc)
    {
        if (library == null) throw new ArgumentNullException("library");
        // Validation runs before any Save, so a malformed package imports nothing.
        Validate(pkg);

        var all = library.ListAll();
        var takenTemplates = NameSet(Names(all.Routes, r => r.Name));
        var takenGroups = NameSet(Names(all.Groups, g => g.Name));

        var outcome = new ImportOutcome();

        if (pkg.Routes != null)
        {
            foreach (var src in pkg.Routes)
            {
                string baseName = src.Name ?? "";
                bool conflict = takenTemplates.Contains(baseName);
                if (conflict && mode == ImportConflictMode.Skip)
                {
                    outcome.RoutesSkipped++;
                    outcome.SkippedNames.Add(NameOrUnnamed(baseName));
                    continue;
                }

                // Works on a clone so the parsed package stays unchanged and can be imported
                // again.
                ConduitRunTemplate t = CloneRoute(src);
                // Every imported item gets a fresh id, conflicting or not, so importing the same
                // package twice yields distinct ids.
                t.TemplateId = Guid.NewGuid().ToString("D");
                // Only conflicting items are renamed; the rest keep their names.
                if (conflict) t.Name = UniqueName(baseName, takenTemplates);
                if (string.IsNullOrWhiteSpace(t.CreatedUtc)) t.CreatedUtc = nowUtc;
                library.Save(t, overwrite: false);
                // Adding each imported name makes later items of the same package collide with it.
                // Two routes named "Feeder A" imported into a library without one land as "Feeder
                // A" and "Feeder A (imported)"; under Skip, the second is skipped instead.
                takenTemplates.Add(t.Name ?? "");
                outcome.RoutesImported++;
                outcome.ImportedNames.Add(NameOrUnnamed(t.Name));
            }
        }

        if (pkg.Groups != null)
        {
            foreach (var src in pkg.Groups)
            {
                string baseName = src.Name ?? "";
                bool conflict = takenGroups.Contains(baseName);
                if (conflict && mode == ImportConflictMode.Skip)
                {
                    outcome.GroupsSkipped++;
                    outcome.SkippedNames.Add(NameOrUnnamed(baseName));
                    continue;
                }

                ConduitRouteGroup g = CloneGroup(src);
                g.GroupId = Guid.NewGuid().ToString("D");
                if (conflict) g.Name = UniqueName(baseName, takenGroups);
                if (string.IsNullOrWhiteSpace(g.CreatedUtc)) g.CreatedUtc = nowUtc;
                library.SaveGroup(g, overwrite: false);
                takenGroups.Add(g.Name ?? "");
                outcome.GroupsImported++;
                outcome.ImportedNames.Add(NameOrUnnamed(g.Name));
            }
        }

        return outcome;
    }

    private static IEnumerable<string> Names<T>(IEnumerable<T> items, Func<T, string> nameOf)
    {
        if (items == null) yield break;
        // Null names become "" so the sets never hold null and unnamed items match each other.
        foreach (var it in items) yield return nameOf(it) ?? "";
    }

    private static HashSet<string> NameSet(IEnumerable<string> names)
    {
        // Matching follows the thread's current culture, so which names count as equal can vary
        // with the machine's locale.
        return new HashSet<string>(names, StringComparer.CurrentCultureIgnoreCase);
    }

    private static string NameOrUnnamed(string s)
    {
        return string.IsNullOrWhiteSpace(s) ? "(unnamed)" : s;
    }

    /// <summary>
    /// A name not yet taken — "Name (imported)" first, then numbered suffixes — so an import under a
    /// conflicting name never collides.
    /// </summary>
    private static string UniqueName(string baseName, HashSet<string> taken)
    {
        // Example: with "Feeder A" and "Feeder A (imported)" taken, the result is "Feeder A
        // (imported 2)", since numbering starts at 2. A blank name becomes "(unnamed) (imported)".
        string root = string.IsNullOrWhiteSpace(baseName) ? "(unnamed)" : baseName;
        string candidate = root + " (imported)";
        int n = 2;
        while (taken.Contains(candidate))
            candidate = root + " (imported " + (n++).ToString(CultureInfo.InvariantCulture) + ")";
        return candidate;
    }
}
