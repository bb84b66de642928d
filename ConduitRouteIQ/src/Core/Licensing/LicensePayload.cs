using System;
using System.Runtime.Serialization;

namespace ConduitRouteIQ.Core.Licensing
{
    /// <summary>
    /// The payload carried inside a signed <c>CRIQ1.</c> license key: a small, signed
    /// description of the license so the panel can say who it's licensed to and when it
    /// expires, verifiable offline against the embedded RSA public key.
    /// </summary>
    [DataContract]
    public sealed class LicensePayload
    {
        /// <summary>Display name of the licensee (user or company).</summary>
        [DataMember] public string Licensee { get; set; }

        /// <summary>Edition label shown in the panel ("Pro", "Unlimited", "Site", ...). Optional.</summary>
        [DataMember(EmitDefaultValue = false)] public string Edition { get; set; }

        /// <summary>UTC instant the key was issued (informational).</summary>
        [DataMember] public DateTime IssuedUtc { get; set; }

        /// <summary>
        /// UTC instant the license expires. Null = perpetual (no expiry). A stored key whose
        /// expiry has passed is reported as Expired.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public DateTime? ExpiresUtc { get; set; }

        /// <summary>
        /// Optional feature/module gates, e.g. ["overrate","audit"]. The current single-product
        /// gate ignores it (any product feature query returns the license's usability).
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string[] Features { get; set; }
    }
}
