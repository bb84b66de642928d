/*
 * Checks the route library on disk and the route package round trip. One test saves a template,
 * lists it beside a corrupt file and loads it back. The other exports a template to a package
 * file, parses it, and imports it three times to show how name conflicts are renamed or skipped.
 * Each test works inside a `TempFolder` that is deleted afterwards.
 */
using System.IO;
using System.Linq;
using ConduitRouteIQ.Core.RunTemplate;
using Xunit;

namespace ConduitRouteIQ.Tests.RunTemplate
{
    public class RouteLibraryTests
    {
        [Fact]
        public void SavedRouteIsListedAndLoadsBackWithItsSegments_BadFilesAndDuplicateIdsAreKeptOut()
        {
            using (var dir = new TempFolder())
            {
                var lib = new RunTemplateLibrary(dir.Path);
                var t = RecordedRun.L();
                lib.Save(t, overwrite: false);
                // A file with the library's extension but invalid JSON is reported in `Errors`,
                // and the listing still holds only the saved template.
                File.WriteAllText(Path.Combine(dir.Path, "broken" + RunTemplateLibrary.FileExtension), "{ not json");

                var listing = lib.List();
                Assert.Equal(new[] { t.TemplateId }, listing.Templates.Select(x => x.TemplateId));
                Assert.Single(listing.Errors);

                var back = lib.Load(t.TemplateId);
                Assert.True(back.IsRebuildable);
                // The reload must keep each segment's end offset and length exactly equal, not
                // just close.
                Assert.Equal(t.Segments.Select(s => s.EndDelta), back.Segments.Select(s => s.EndDelta));
                Assert.Equal(t.Segments.Select(s => s.LengthFeet), back.Segments.Select(s => s.LengthFeet));
                Assert.Equal(90.0, back.Fittings.Single().BendAngleDeg);

                // Saving a template whose id is already stored, without overwrite, throws instead
                // of replacing it.
                Assert.Throws<RouteExistsException>(() => lib.Save(back, overwrite: false));
            }
        }

        [Fact]
        public void RoutePackageExportsAndImportsIntoALibrary_StrippedOfElementIds_ConflictsRenamed()
        {
            using (var dir = new TempFolder())
            {
                var lib = new RunTemplateLibrary(Path.Combine(dir.Path, "routes"));
                var t = RecordedRun.L(name: "Feeder A");

                // `TempFolder` only names a path, so the folder is created before the package file
                // is written into it.
                Directory.CreateDirectory(dir.Path);
                string file = Path.Combine(dir.Path, "share" + CriqRoutePackage.FileExtension);
                File.WriteAllText(file, RoutePackageService.Build(new[] { t }, null, "2025-02-01T00:00:00Z", "1.0").ToJson());
                var pkg = RoutePackageService.ParseJson(File.ReadAllText(file));

                // The first import keeps the name, the second, with the same name present, gets
                // the " (imported)" suffix, and `Skip` imports nothing.
                var first = RoutePackageService.ImportInto(lib, pkg, ImportConflictMode.RenameToCopy, "2025-02-02T00:00:00Z");
                var second = RoutePackageService.ImportInto(lib, pkg, ImportConflictMode.RenameToCopy, "2025-02-02T00:00:00Z");
                var skipped = RoutePackageService.ImportInto(lib, pkg, ImportConflictMode.Skip, "2025-02-02T00:00:00Z");

                Assert.Equal(new[] { "Feeder A" }, first.ImportedNames);
                Assert.Equal(new[] { "Feeder A (imported)" }, second.ImportedNames);
                Assert.Equal(1, skipped.RoutesSkipped);
                Assert.Equal(0, skipped.TotalImported);

                // The entry named "Feeder A" is the first import: it has a new id and no element
                // ids, but keeps the recorded geometry.
                var imported = lib.List().Templates.Single(r => r.Name == "Feeder A");
                Assert.NotEqual(t.TemplateId, imported.TemplateId);
                Assert.Empty(imported.OriginalElementIds);
                Assert.All(imported.Segments, s => Assert.Equal(0L, s.OriginalElementId));
                Assert.Equal(t.Segments.Select(s => s.EndDelta), imported.Segments.Select(s => s.EndDelta));

                // A bare template file is not a package.
                Assert.Throws<RoutePackageFormatException>(() => RoutePackageService.ParseJson(t.ToJson()));
            }
        }
    }
}
