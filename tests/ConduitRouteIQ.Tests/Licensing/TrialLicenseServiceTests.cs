/*
 * Checks the trial service over a fresh temporary folder: a 30-day trial counted from first use,
 * expiry after it, and features switched off with it. It then activates with keys signed by a test
 * RSA key pair whose public half the service holds. Malformed and expired keys are refused with
 * specific messages, and a valid key turns the status to Valid.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ConduitRouteIQ.Core.Licensing;
using Xunit;

namespace ConduitRouteIQ.Tests.Licensing
{
    public class TrialLicenseServiceTests : IDisposable
    {
        private static readonly DateTime Day0 = new DateTime(2026, 6, 1, 9, 0, 0, DateTimeKind.Utc);
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "criq-trial-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The service reads time through a lambda over this field, so a test moves the clock by
        /// assigning it.
        /// </summary>
        private DateTime _now = Day0;

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void NewStoreRunsA30DayTrialThenExpires()
        {
            var service = new TrialLicenseService(null, _dir, () => _now, null);

            LicenseInfo first = service.GetLicense();
            Assert.Equal(LicenseStatus.Trial, first.Status);
            // First use is at Day0, so the trial ends 30 days later.
            Assert.Equal(Day0.AddDays(30), first.ExpiryUtc);
            Assert.Contains("30 days remaining", first.Message);
            Assert.True(service.IsFeatureEnabled(FeatureKeys.Routing));

            // One day past the trial, the status turns Expired and the Routing feature is refused.
            _now = Day0.AddDays(31);
            Assert.Equal(LicenseStatus.Expired, service.GetLicense().Status);
            Assert.False(service.IsFeatureEnabled(FeatureKeys.Routing));
        }

        [Fact]
        public void SignedKeyActivatesAndExpiredOrMalformedKeysAreRefused()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Only the public half of the key pair goes to the service; the test signs keys
                // with the private half.
                var service = new TrialLicenseService(null, _dir, () => _now, rsa.ToXmlString(false));
                string message;

                Assert.False(service.Activate("CRIQ1-not-a-key", out message));
                Assert.Equal("That is not a ConduitRouteIQ license key (expected format: CRIQ1.xxxx.xxxx).", message);

                // The key is correctly signed, but its expiry is before the clock, so it is
                // refused with that date in the message.
                Assert.False(service.Activate(Key(rsa, "{\"Licensee\":\"ACME\",\"ExpiresUtc\":\"2026-01-01T00:00:00.0000000Z\"}"), out message));
                Assert.Equal("That key is valid but expired on 2026-01-01 (UTC).", message);

                // The refusal message is passed as the assertion's failure text.
                Assert.True(service.Activate(Key(rsa, "{\"Licensee\":\"ACME\",\"Edition\":\"Pro\",\"ExpiresUtc\":\"2027-01-01T00:00:00.0000000Z\"}"), out message), message);
                LicenseInfo license = service.GetLicense();
                Assert.Equal(LicenseStatus.Valid, license.Status);
                Assert.Equal("ACME", license.LicensedTo);
                Assert.Equal("Licensed to ACME (Pro — until 2027-01-01 UTC).", license.Message);
            }
        }

        // Dates in the payload must be written as 2027-01-01T00:00:00.0000000Z: LicenseJson reads only yyyy-MM-dd'T'HH:mm:ss.fffffffK, and a key whose date it cannot read is refused as unreadable.
        private static string Key(RSA rsa, string payloadJson)
        {
            byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
            // Signs the UTF-8 payload bytes with SHA-256 and PKCS#1 padding, and lets ComposeKey
            // join payload and signature into the key text.
            return TrialLicenseService.ComposeKey(payload, rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
