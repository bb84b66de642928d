/*
 * Starts a local license server, points the online client at it through a settings file, and
 * combines that client with the trial service over one folder and a fixed clock. It then checks
 * that the server's refusal of a key comes back as the activation message, while the license stays
 * a trial with no online authorization.
 */
using System;
using System.IO;
using ConduitRouteIQ.Core.Licensing;
using ConduitRouteIQ.Core.Licensing.QuareNex;
using ConduitRouteIQ.Stubs;
using Xunit;

namespace ConduitRouteIQ.Tests.Licensing
{
    public class OnlineActivationTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "criq-online-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void RefusalFromTheServerIsReportedAndTheTrialStays()
        {
            using (var server = new LicenseServer(0))
            {
                server.Start();
                Directory.CreateDirectory(_dir);
                // The settings file names the running server's URL and is written before either
                // service is built.
                File.WriteAllText(Path.Combine(_dir, QuareNexLicenseClient.SettingsFileName), "{\"serverUrl\":\"" + server.Url + "\"}");
                // One fixed instant shared by both services, so the trial and online checks see
                // the same time.
                Func<DateTime> clock = () => new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
                var service = new CompositeLicenseService(
                    new TrialLicenseService(null, _dir, clock, null),
                    new QuareNexLicenseClient(null, _dir, new HttpActivationTransport(), clock, null));
                Assert.True(service.IsOnlineEngaged);

                string message;
                Assert.False(service.Activate("AX-1234-5678-9ABC", out message));
                Assert.Equal(LicenseServer.RefusalMessage, message);

                Assert.Equal(LicenseStatus.Trial, service.GetLicense().Status);
                Assert.False(service.GetOnlineStatus().HasAuthorization);
            }
        }
    }
}
