using System;
using System.IO;
using ConduitRouteIQ.App;
using ConduitRouteIQ.Core.Licensing;

namespace ConduitRouteIQ.Tests.App
{
    /// <summary>For one test: a fresh 30-day trial with the EULA accepted, held by the licence gate, and the
    /// per-user files (%AppData% = XDG_CONFIG_HOME under Mono) in the same temporary folder.</summary>
    internal sealed class TrialLicence : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this reads the caller's value
        /// before the constructor replaces it. Dispose puts it back, even when it was unset.
        /// </summary>
        private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public TrialLicence()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            // Taken once, so the trial clock stays fixed at the moment the test began.
            var now = DateTime.UtcNow;
            LicenseGate.Service = new CompositeLicenseService(new TrialLicenseService(null, Folder, () => now, null), null);
            LicenseGate.Eula = new EulaAcceptanceStore(null, Folder, EulaAcceptanceStore.CurrentEulaVersion);
            // Accepted up front, so commands gated on the EULA run without asking.
            LicenseGate.Eula.RecordAcceptance();
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "criq-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            LicenseGate.Service = null;
            LicenseGate.Eula = null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            // The recursive delete also removes the settings and logs that commands wrote to the
            // folder.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
