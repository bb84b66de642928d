/*
 * Drives LicenseGate.Ensure, the gate a command passes before it runs, through a trial clock, a
 * stored EULA acceptance and an offline authorization, and reads what the user was told from the
 * captured task dialogs. The constructor installs a trial kept in a temporary folder of its own,
 * and the trial's clock reads the mutable _now field, so a test moves time by reassigning _now.
 * Dispose clears both static gate properties and deletes the folder. Because those properties are
 * static, the class sits in the "Host" collection, and xUnit runs the classes of one collection
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ConduitRouteIQ.App;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Core.Licensing;
using ConduitRouteIQ.Core.Licensing.QuareNex;
using ConduitRouteIQ.UI;
using Xunit;

namespace ConduitRouteIQ.Tests.App
{
    [Collection("Host")]
    public class LicenseGateTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance gives every test its own folder, since xUnit builds a fresh
        /// instance for each test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "criq-gate-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly: the trial's clock lambda captures this field, so adding 31 days to it
        /// makes the 30-day trial read as expired.
        /// </summary>
        private DateTime _now = new DateTime(2026, 6, 1, 9, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Collects each task dialog shown during a test; Yes is the reply given when the gate asks
        /// about the EULA, and a test can change it through Answer.
        /// </summary>
        private readonly TaskDialogs _dialogs = new TaskDialogs(TaskDialogResult.Yes);

        public LicenseGateTests()
        {
            // The null second argument leaves the composite with only a trial; the authorization
            // test swaps in one that also holds a client.
            LicenseGate.Service = new CompositeLicenseService(new TrialLicenseService(null, _dir, () => _now, null), null);
            LicenseGate.Eula = new EulaAcceptanceStore(null, _dir, EulaAcceptanceStore.CurrentEulaVersion);
        }

        public void Dispose()
        {
            _dialogs.Dispose();
            // Reset so a later class in the collection never sees this test's services.
            LicenseGate.Service = null;
            LicenseGate.Eula = null;
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void GateLetsCommandsThroughDuringTheTrialAndRefusesOnceItHasExpired()
        {
            // Accepting first keeps the EULA question out of the dialog count, so only the trial
            // decides.
            LicenseGate.Eula.RecordAcceptance();

            Assert.True(LicenseGate.Ensure(FeatureKeys.Routing, "Route Conduit"));
            Assert.Empty(_dialogs);

            // Day 31 is past the 30-day trial, so the refusal shows exactly one dialog, titled
            // with the command name passed to Ensure.
            _now = _now.AddDays(31);
            Assert.False(LicenseGate.Ensure(FeatureKeys.Routing, "Route Conduit"));
            TaskDialog told = Assert.Single(_dialogs);
            Assert.Equal("Route Conduit", told.Title);
            Assert.Contains("30-day trial ended", told.MainInstruction);
        }

        [Fact]
        public void AuthorizationSignedWithAKeyFromTheSettingsDoesNotPassTheGate()
        {
            LicenseGate.Eula.RecordAcceptance();
            // The key pair is made here to sign the token, so whether the token passes depends
            // only on which public key the checking client holds.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string publicKey = rsa.ToXmlString(false);
                Directory.CreateDirectory(_dir);
                File.WriteAllText(Path.Combine(_dir, QuareNexLicenseClient.SettingsFileName),
                    "{\"serverUrl\":\"http://localhost:1\",\"serverPublicKeyXml\":\"" + publicKey + "\"}");
                // The variable holds the key only while `client` is constructed and is cleared at
                // once; the final assertion expects the gate to report that no server key is
                // configured, so neither the settings file nor the variable is expected to give
                // `client` a key.
                Environment.SetEnvironmentVariable("CRIQ_LICENSE_SERVER_PUBLIC_KEY", publicKey);
                var client = new QuareNexLicenseClient(null, _dir, null, () => _now, null);
                Environment.SetEnvironmentVariable("CRIQ_LICENSE_SERVER_PUBLIC_KEY", null);
                byte[] payload = Encoding.UTF8.GetBytes(LicenseJson.Serialize(new OfflineAuthorizationPayload
                {
                    Product = QuareNexLicenseClient.Product, Licensee = "Self", MachineId = client.MachineId,
                    IssuedUtc = _now, Status = AuthorizationStatus.Active,
                }));
                string token = OfflineAuthorization.Compose(payload, rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                // Saved in the same folder the clients read, as an activation would have stored
                // it.
                new QuareNexAuthorizationStore(null, _dir).Save(new AuthorizationRecord { Token = token, LicenseKey = "AX-SELF" });
                // The token is well formed: a client handed that key would accept it.
                Assert.True(new QuareNexLicenseClient(null, _dir, null, () => _now, publicKey).GetState().IsUsable);

                _now = _now.AddDays(31);
                // With the trial expired, the client is the composite's only way through, and it
                // is the instance built without a key.
                LicenseGate.Service = new CompositeLicenseService(new TrialLicenseService(null, _dir, () => _now, null), client);
                Assert.False(LicenseGate.Ensure(FeatureKeys.Routing, "Kick 90"));
            }
            // Checked after the using block, from the single dialog the refusal showed.
            Assert.Contains("No server public key is configured.", Assert.Single(_dialogs).MainInstruction);
        }

        [Fact]
        public void EulaIsAskedUntilAcceptedAndDecliningRefusesTheCommand()
        {
            // The first reply declines, so the gate must refuse and record no acceptance.
            _dialogs.Answer = TaskDialogResult.No;
            Assert.False(LicenseGate.Ensure(FeatureKeys.Routing, "Kick 90"));
            Assert.Contains("license agreement", Assert.Single(_dialogs).MainInstruction);
            Assert.False(LicenseGate.Eula.IsAccepted());

            _dialogs.Answer = TaskDialogResult.Yes;
            Assert.True(LicenseGate.Ensure(FeatureKeys.Routing, "Kick 90"));
            Assert.True(LicenseGate.Eula.IsAccepted());
            Assert.True(LicenseGate.Ensure(FeatureKeys.Routing, "Kick 90"));
            // One dialog for the declined call and one for the accepted call; the third Ensure
            // asks nothing once acceptance is stored.
            Assert.Equal(2, _dialogs.Count);
        }

        [Fact]
        public void LicenseAndAboutCommandsShowTheHeldServicesTrial()
        {
            // Uses the wall clock and a subfolder of its own, so the trial it starts still has all
            // 30 days left.
            LicenseGate.Service = new CompositeLicenseService(
                new TrialLicenseService(null, Path.Combine(_dir, "now"), () => DateTime.UtcNow, null), null);
            var seen = new Dictionary<Type, string>();
            // Both commands show their window modally and return only after it closes; this
            // Windows Forms timer ticks on the same thread while that window pumps messages,
            // records the window's control texts once per form type, and closes it.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in System.Windows.Forms.Application.OpenForms)
                        if ((f is LicenseForm || f is AboutForm) && !seen.ContainsKey(f.GetType()))
                        {
                            seen[f.GetType()] = string.Join("\n", f.All<Control>().Select(c => c.Text));
                            f.Close();
                            // Stops enumerating OpenForms right after Close has changed the
                            // collection.
                            return;
                        }
                };
                timer.Start();
                var data = new ExternalCommandData(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()));
                string message = null;
                Assert.Equal(Result.Succeeded, new ShowLicenseCommand().Execute(data, ref message, new ElementSet()));
                Assert.Equal(Result.Succeeded, new AboutCommand().Execute(data, ref message, new ElementSet()));
            }

            // The same trial shows in both windows, worded differently in each.
            Assert.Contains("Trial — 30 days remaining", seen[typeof(LicenseForm)]);
            Assert.Contains("Version ", seen[typeof(AboutForm)]);
            Assert.Contains("License: Trial (30 days remaining)", seen[typeof(AboutForm)]);
        }
    }
}
