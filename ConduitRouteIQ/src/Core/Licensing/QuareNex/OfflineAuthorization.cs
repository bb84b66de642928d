/*
 * Builds, checks and fingerprints a signed offline authorization token of the form
 * "AXIQ1.<payload>.<signature>". The payload and signature segments are base64url text. TryVerify
 * first decodes the token with the TrialLicenseService helpers, then checks an RSA SHA-256 PKCS#1
 * signature against an XML public key. Only after that does it parse the JSON payload through
 * LicenseJson into OfflineAuthorizationPayload and apply the optional product and machine gates.
 * HashLicenseKey produces a lowercase hex SHA-256 of a whitespace-stripped license key.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace ConduitRouteIQ.Core.Licensing.QuareNex
{
    /// <summary>The decoded content of an QuareNex offline authorization token.</summary>
    [DataContract]
    public sealed class OfflineAuthorizationPayload
    {
        /// <summary>
        /// The Name strings fix the JSON keys inside signed tokens, so changing them stops existing
        /// tokens from mapping onto these properties, while renaming the C# property alone does
        /// not.
        /// </summary>
        [DataMember(Name = "product")]
        public string Product { get; set; }

        [DataMember(Name = "licensee")]
        public string Licensee { get; set; }

        [DataMember(Name = "edition", EmitDefaultValue = false)]
        public string Edition { get; set; }

        [DataMember(Name = "licenseKeyHash", EmitDefaultValue = false)]
        public string LicenseKeyHash { get; set; }

        [DataMember(Name = "machineId")]
        public string MachineId { get; set; }

        [DataMember(Name = "activationId", EmitDefaultValue = false)]
        public string ActivationId { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a zero seat count is left out when serializing, and a token
        /// without the key reads back as 0.
        /// </summary>
        [DataMember(Name = "seatLimit", EmitDefaultValue = false)]
        public int SeatLimit { get; set; }

        [DataMember(Name = "seatsInUse", EmitDefaultValue = false)]
        public int SeatsInUse { get; set; }

        [DataMember(Name = "issuedUtc")]
        public DateTime IssuedUtc { get; set; }

        /// <summary>
        /// A null date is omitted from the JSON, and an absent key deserializes to null.
        /// </summary>
        [DataMember(Name = "expiresUtc", EmitDefaultValue = false)]
        public DateTime? ExpiresUtc { get; set; }

        [DataMember(Name = "refreshAfterUtc", EmitDefaultValue = false)]
        public DateTime? RefreshAfterUtc { get; set; }

        [DataMember(Name = "hardExpiryUtc", EmitDefaultValue = false)]
        public DateTime? HardExpiryUtc { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// Verification side of the QuareNex offline-authorization token.
    /// </summary>
    public static class OfflineAuthorization
    {
        /// <summary>Version prefix of the token.</summary>
        public const string Prefix = "AXIQ1";

        /// <summary>Compose a token from payload bytes and signature bytes.</summary>
        public static string Compose(byte[] payloadBytes, byte[] signature)
        {
            // The signature must cover exactly these payload bytes, because TryVerify checks the
            // decoded bytes as they are rather than a re-serialized payload.
            return Prefix + "."
                + TrialLicenseService.ToBase64Url(payloadBytes) + "."
                + TrialLicenseService.ToBase64Url(signature);
        }

        /// <summary>
        /// Verify a token's signature and produce the payload. The signature check uses only the
        /// given public key; a null or empty key fails closed. <paramref name="expectedMachineId"/>
        /// binds the token to this computer (a token minted for another computer verifies but is
        /// rejected here); pass null/empty to skip that check.
        /// <paramref name="expectedProduct"/> runs the same gate against the payload's product.
        /// </summary>
        public static bool TryVerify(string token, string publicKeyXml, string expectedMachineId, string expectedProduct, out OfflineAuthorizationPayload payload, out string error)
        {
            payload = null;
            error = null;
            if (string.IsNullOrEmpty(token)) { error = "No authorization was issued."; return false; }
            if (string.IsNullOrEmpty(publicKeyXml)) { error = "No server public key is configured."; return false; }

            // Whitespace is removed before splitting so a wrapped or pasted token still parses.
            // The token needs exactly three segments and a case-sensitive prefix match, so
            // "axiq1.a.b" or "AXIQ1.a" is rejected.
            string[] parts = TrialLicenseService.StripWhitespace(token).Split('.');
            if (parts.Length != 3 || parts[0] != Prefix)
            {
                error = "The authorization token is not an QuareNex token (expected AXIQ1.xxxx.xxxx).";
                return false;
            }

            byte[] payloadBytes;
            byte[] signature;
            try
            {
                payloadBytes = TrialLicenseService.FromBase64Url(parts[1]);
                signature = TrialLicenseService.FromBase64Url(parts[2]);
            }
            catch
            {
                error = "The authorization token is malformed (bad encoding).";
                return false;
            }

            bool verified;
            try
            {
                // Bad key XML or crypto exceptions are caught and turned into an error message
                // instead of propagating.
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKeyXml);
                    // The signature is checked over the raw payload bytes before any JSON parsing,
                    // so deserialization only ever sees content that matched the key.
                    verified = rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                error = "Authorization verification error: " + ex.Message;
                return false;
            }
            if (!verified)
            {
                error = "The authorization signature is not valid.";
                return false;
            }

            OfflineAuthorizationPayload decoded;
            try
            {
                decoded = LicenseJson.Deserialize<OfflineAuthorizationPayload>(Encoding.UTF8.GetString(payloadBytes));
            }
            catch
            {
                decoded = null;
            }
            // A signed payload that parses but has an empty or missing status is treated as
            // unreadable.
            if (decoded == null || string.IsNullOrEmpty(decoded.Status))
            {
                error = "The authorization payload is unreadable.";
                return false;
            }
            // This check only runs when an expected product is given, and the comparison is
            // ordinal and case-sensitive. A payload with a null product fails the check and is
            // reported as "?".
            if (!string.IsNullOrEmpty(expectedProduct) && !string.Equals(decoded.Product, expectedProduct, StringComparison.Ordinal))
            {
                error = "The authorization is for a different product (" + (decoded.Product ?? "?") + ").";
                return false;
            }
            if (!string.IsNullOrEmpty(expectedMachineId) && !string.Equals(decoded.MachineId, expectedMachineId, StringComparison.Ordinal))
            {
                error = "The authorization is bound to a different computer.";
                return false;
            }

            // The payload is assigned only here, so it stays null on every failing path.
            payload = decoded;
            return true;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the license-key text with whitespace stripped.
        /// </summary>
        public static string HashLicenseKey(string licenseKey)
        {
            // A null key hashes like an empty one. Removing whitespace makes "AB CD" and "ABCD"
            // produce the same digest.
            string normal = TrialLicenseService.StripWhitespace(licenseKey ?? string.Empty);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normal));
                var hex = new StringBuilder(hash.Length * 2);
                // The "x2" format writes two lowercase hex digits per byte, so the 32-byte SHA-256
                // digest becomes a 64-character string.
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
