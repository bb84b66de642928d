/*
 * Records in a small JSON file that the user accepted a given version of the license agreement and
 * which text they saw. An acceptance counts only when the stored version and the stored SHA-256
 * both equal the current values, so changing either the version string or the embedded text makes
 * IsAccepted return false. RecordAcceptance writes the current version, time, user name and hash
 * through AtomicFile. IsAccepted and RecordAcceptance log a warning and return false on error
 * instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Core.Licensing
{
    public sealed class EulaAcceptanceStore
    {
        /// <summary>
        /// The default version, used when the caller passes none; it is written to the file and
        /// compared as an exact string.
        /// </summary>
        public const string CurrentEulaVersion = "1.0-draft";

        private readonly ILicenseLog _log;
        private readonly string _filePath;
        private readonly string _currentVersion;
        private readonly string _currentHash;

        public EulaAcceptanceStore(ILicenseLog log)
            : this(log, null, null, null) { }

        public EulaAcceptanceStore(ILicenseLog log, string storeDirectory, string currentVersion)
            : this(log, storeDirectory, currentVersion, null) { }

        public EulaAcceptanceStore(ILicenseLog log, string storeDirectory, string currentVersion, string currentHash)
        {
            // A null log becomes the no-op logger, so later Warn and Info calls need no null
            // checks.
            _log = log ?? (ILicenseLog)NullLicenseLog.Instance;
            _currentVersion = string.IsNullOrEmpty(currentVersion) ? CurrentEulaVersion : currentVersion;

            // An explicit hash takes precedence over the hash of the embedded text.
            if (!string.IsNullOrEmpty(currentHash))
            {
                _currentHash = currentHash;
            }
            else
            {
                // If the embedded resource cannot be loaded, the hash stays null and IsAccepted
                // then always returns false.
                try { _currentHash = CanonicalEula.Sha256Hex; }
                catch (Exception ex)
                {
                    _currentHash = null;
                    _log.Warn("Canonical EULA hash unavailable (acceptance will re-prompt): " + ex.Message);
                }
            }

            string dir = storeDirectory;
            // The default location is eula.json in a ConduitRouteIQ folder under the user's
            // roaming application data.
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "ConduitRouteIQ");
            _filePath = Path.Combine(dir, "eula.json");
        }

        public string CurrentHash { get { return _currentHash; } }

        public bool IsAccepted()
        {
            try
            {
                // Without a current hash, no stored acceptance can be matched.
                if (string.IsNullOrEmpty(_currentHash)) return false;
                if (!File.Exists(_filePath)) return false;

                string json = File.ReadAllText(_filePath);
                EulaState st = LicenseJson.Deserialize<EulaState>(json);
                if (st == null) return false;
                if (st.EulaVersion != _currentVersion) return false;
                // A record without an acceptance time, such as a file missing that member, counts
                // as not accepted.
                if (st.AcceptedUtc == DateTime.MinValue) return false;

                if (string.IsNullOrEmpty(st.TextSha256)) return false;
                // The comparison is case-sensitive, so a digest stored in upper case does not
                // match the same digest in lower case.
                if (!string.Equals(st.TextSha256, _currentHash, StringComparison.Ordinal)) return false;

                return true;
            }
            catch (Exception ex)
            {
                // Corrupt JSON or an I/O error leads to a new prompt rather than an exception.
                _log.Warn("EULA state unreadable (will re-prompt): " + ex.Message);
                return false;
            }
        }

        public bool RecordAcceptance()
        {
            try
            {
                // TextSha256 can be null here; the record is then written without it, and
                // IsAccepted rejects that record.
                EulaState st = new EulaState
                {
                    EulaVersion = _currentVersion,
                    AcceptedUtc = DateTime.UtcNow,
                    AcceptedBy = Environment.UserName,
                    TextSha256 = _currentHash
                };
                AtomicFile.WriteAllText(_filePath, LicenseJson.Serialize(st));
                _log.Info("EULA " + _currentVersion + " accepted by " + st.AcceptedBy + " (text " + Short(_currentHash) + ").");
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("Could not persist EULA acceptance: " + ex.Message);
                return false;
            }
        }

        private static string Short(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return "(none)";
            // Only the first 12 characters of the digest go into the log line.
            return hash.Length > 12 ? hash.Substring(0, 12) : hash;
        }

        [DataContract]
        private sealed class EulaState
        {
            [DataMember] public string EulaVersion { get; set; }
            [DataMember] public DateTime AcceptedUtc { get; set; }
            /// <summary>
            /// AcceptedUtc is always written; AcceptedBy and TextSha256 are left out of the JSON
            /// when null.
            /// </summary>
            [DataMember(EmitDefaultValue = false)] public string AcceptedBy { get; set; }
            [DataMember(EmitDefaultValue = false)] public string TextSha256 { get; set; }
        }
    }
}
