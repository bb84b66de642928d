using System;
using System.Runtime.Serialization;

namespace ConduitRouteIQ.Core.Licensing
{
    /// <summary>
    /// The persisted (JSON, fingerprinted) license/trial record stored under
    /// <c>%AppData%\ConduitRouteIQ\license.json</c>.
    ///
    /// The trial runs for 30 calendar days from first run. The record carries an HMAC
    /// fingerprint; an edited file fails its integrity check and is reported as tampered.
    /// </summary>
    [DataContract]
    internal sealed class LicenseState
    {
        /// <summary>Schema version for forward-compatible reads.</summary>
        [DataMember] public int SchemaVersion { get; set; }

        /// <summary>Trial clock start, in UTC.</summary>
        [DataMember] public DateTime TrialStartUtc { get; set; }

        /// <summary>
        /// Running maximum of wall-clock time observed across runs. Used so that rewinding the
        /// system clock can neither extend the trial nor revive an expired one (we always use
        /// <c>max(now, LastSeenUtc)</c> as "now").
        /// </summary>
        [DataMember] public DateTime LastSeenUtc { get; set; }

        /// <summary>Stored license key (signed payload), if any; null/empty while on trial.</summary>
        [DataMember(EmitDefaultValue = false)] public string LicenseKey { get; set; }

        /// <summary>
        /// HMAC-SHA256 over the canonical fields, keyed with a product salt. A mismatch (or a
        /// corrupted/unreadable file) sets a tampered flag.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string Fingerprint { get; set; }
    }
}
