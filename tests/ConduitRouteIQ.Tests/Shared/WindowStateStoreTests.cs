/*
 * WindowStateStore is tested against a fresh temp file per test, and each call goes through a new
 * ForFile instance, so every read must come from disk. The tests check that records round-trip
 * through the file. They also check that a malformed or schema-2 file reads as an empty document
 * without throwing, and that a later Put overwrites it.
 */
using System;
using System.IO;
using Velrato.Shared.WindowState;
using Xunit;

namespace ConduitRouteIQ.Tests.Shared
{
    public class WindowStateStoreTests
    {
        private static string TempFile()
        {
            // A GUID-named folder keeps runs apart; it is not created here, so the first test
            // relies on Put creating it before File.Exists is checked.
            string dir = Path.Combine(Path.GetTempPath(), "iq-windowstate-" + Guid.NewGuid().ToString("N"));
            return Path.Combine(dir, "windowstate.json");
        }

        [Fact]
        public void PutThenGetRoundTripsARecordThroughTheFile()
        {
            string path = TempFile();
            WindowStateStore.ForFile(path).Put(new WindowStateRecord
            {
                Key = "Example.Main", X = -1600, Y = 40, W = 800, H = 600, Maximized = true, Dpi = 144, SavedUtc = "2024-01-02T03:04:05Z",
            });
            // A second key written later must leave the first readable, so Put merges into the
            // file's existing items rather than replacing them.
            WindowStateStore.ForFile(path).Put(new WindowStateRecord { Key = "Example.Other", X = 1, Y = 2, W = 300, H = 200 });

            Assert.True(File.Exists(path));
            WindowStateRecord back = WindowStateStore.ForFile(path).Get("Example.Main");
            Assert.NotNull(back);
            // A negative X (a monitor left of the primary) and DPI 144 must come back unchanged.
            Assert.Equal(new[] { -1600, 40, 800, 600, 144 }, new[] { back.X, back.Y, back.W, back.H, back.Dpi });
            Assert.True(back.Maximized);
            Assert.Equal("2024-01-02T03:04:05Z", back.SavedUtc);
            Assert.Null(WindowStateStore.ForFile(path).Get("Example.Missing"));
        }

        [Fact]
        public void UnreadableOrNewerSchemaFileGivesAnEmptyDocumentWithoutThrowing()
        {
            string path = TempFile();
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            File.WriteAllText(path, "{ not json");
            Assert.Null(WindowStateStore.ForFile(path).Get("Example.Main"));

            // Well-formed JSON, but schema 2 is not accepted, so the whole document reads as empty
            // and its Example.Main item is invisible.
            File.WriteAllText(path, "{\"schema\":2,\"items\":[{\"key\":\"Example.Main\",\"x\":1,\"y\":2,\"w\":300,\"h\":200}]}");
            WindowStateStore store = WindowStateStore.ForFile(path);
            Assert.Null(store.Get("Example.Main"));

            // Put starts from the empty document, so the newer file's record is gone.
            store.Put(new WindowStateRecord { Key = "Example.Other", X = 5, Y = 6, W = 300, H = 200 });
            Assert.NotNull(store.Get("Example.Other"));
            Assert.Null(store.Get("Example.Main"));
        }
    }
}
