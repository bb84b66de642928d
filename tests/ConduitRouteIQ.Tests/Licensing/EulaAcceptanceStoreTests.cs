/*
 * Checks that a store over an empty temporary folder reports the hash of the embedded EULA text
 * and starts unaccepted. After RecordAcceptance, a second store over the same folder reads the
 * acceptance back, so it is kept on disk.
 */
using System;
using System.IO;
using ConduitRouteIQ.Core.Licensing;
using Xunit;

namespace ConduitRouteIQ.Tests.Licensing
{
    public class EulaAcceptanceStoreTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "criq-eula-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void AcceptanceOfTheEmbeddedEulaIsRecorded()
        {
            var store = new EulaAcceptanceStore(null, _dir, null);
            Assert.Equal(CanonicalEula.ComputeHash(CanonicalEula.Text), store.CurrentHash);
            Assert.False(store.IsAccepted());

            Assert.True(store.RecordAcceptance());
            Assert.True(new EulaAcceptanceStore(null, _dir, null).IsAccepted());
        }
    }
}
