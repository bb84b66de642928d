using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace ConduitRouteIQ.Core.Licensing.QuareNex
{
    /// <summary>
    /// Client of the QuareNex license server, used by <see cref="CompositeLicenseService"/>.
    ///
    /// Activate / Validate / Deactivate POST JSON (<see cref="ActivationRequest"/>,
    /// <see cref="ValidationRequest"/>, <see cref="DeactivationRequest"/>) to
    /// <c>{serverUrl}/activate</c>, <c>/validate</c>, <c>/deactivate</c> and read an
    /// <see cref="ActivationResponse"/>. A signed <c>AXIQ1</c> authorization in the answer is
    /// verified against the server's public key and cached in <c>authorization.json</c>, so the
    /// product keeps working offline until the authorization expires.
    ///
    /// The server's RSA public key is part of the product (<see cref="ServerPublicKeyXml"/>), never a
    /// setting: no file or environment variable supplies it. The server address and the purchase page
    /// are settings, read from <c>licensing.json</c> in the store directory
    /// (<c>%AppData%\ConduitRouteIQ</c>): <c>{"serverUrl": "...", "purchaseUrl": "..."}</c>; a value the
    /// file does not give is taken from the environment variable <c>CRIQ_LICENSE_SERVER_URL</c> or
    /// <c>CRIQ_LICENSE_PURCHASE_URL</c>. Without a server address the client is not configured and
    /// online licensing stays off.
    /// </summary>
    public sealed class QuareNexLicenseClient
    {
        public const string Product = "ConduitRouteIQ";
        public const string SettingsFileName = "licensing.json";

        /// <summary>The QuareNex server's RSA public key (XML). No real key is known to this build, so it is
        /// empty and a cached authorization is never usable (<see cref="OfflineAuthorization.TryVerify"/>
        /// fails closed without a key).</summary>
        private const string ServerPublicKeyXml = "";
        /// <summary>
        /// 15000 ms = 15 s, used by the transport for both the connect and the read/write timeouts.
        /// </summary>
        private const int TimeoutMs = 15000;

        private readonly ILicenseLog _log;
        private readonly IActivationTransport _transport;
        private readonly Func<DateTime> _utcNow;
        private readonly QuareNexAuthorizationStore _store;
        private readonly string _settingsPath;
        private readonly string _serverUrl;
        private readonly string _publicKeyXml;
        private readonly string _purchaseUrl;
        private readonly string _machineId;

        /// <summary>
        /// Uses the AppData store directory, the HTTP transport, the system clock and the product
        /// key.
        /// </summary>
        public QuareNexLicenseClient(ILicenseLog log) : this(log, null, null, null, null) { }

        /// <summary>Test seam: alternate store directory (also where licensing.json is read) / transport / clock /
        /// server public key (null = the product's).</summary>
        public QuareNexLicenseClient(ILicenseLog log, string storeDirectory, IActivationTransport transport, Func<DateTime> utcNow, string publicKeyXml)
        {
            _log = log ?? NullLicenseLog.Instance;
            _transport = transport ?? new HttpActivationTransport();
            _utcNow = utcNow ?? (() => DateTime.UtcNow);

            // An empty directory counts as absent too.
            var dir = storeDirectory;
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ConduitRouteIQ");
            }
            _store = new QuareNexAuthorizationStore(_log, dir);
            _settingsPath = Path.Combine(dir, SettingsFileName);

            LicensingSettings settings = LoadSettings();
            // The file's value wins over the environment variable. A whitespace-only value counts
            // as absent, and surrounding spaces are trimmed.
            _serverUrl = Setting(settings.ServerUrl, "CRIQ_LICENSE_SERVER_URL");
            _publicKeyXml = string.IsNullOrEmpty(publicKeyXml) ? ServerPublicKeyXml : publicKeyXml;
            _purchaseUrl = Setting(settings.PurchaseUrl, "CRIQ_LICENSE_PURCHASE_URL");
            // Computed once here, so a rename of the computer while running does not change it.
            _machineId = ComputeMachineId();
        }

        public bool IsConfigured
        {
            get { return !string.IsNullOrEmpty(_serverUrl); }
        }

        public string PurchaseUrl
        {
            get { return _purchaseUrl; }
        }

        /// <summary>Hex SHA-256 (first 32 characters) of the computer name: the same on every run, no personal data sent.</summary>
        public string MachineId
        {
            get { return _machineId; }
        }

        /// <summary>The cached authorization, verified against the server key and this computer.</summary>
        public AuthorizationState GetState()
        {
            AuthorizationRecord record = _store.Load();
            if (record == null || string.IsNullOrEmpty(record.Token)) return AuthorizationState.None();

            OfflineAuthorizationPayload p;
            string error;
            // A token that fails verification against the key, this machine id and the product
            // still counts as an authorization, but an unusable one with status "invalid".
            // CompositeLicenseService maps that status to Invalid.
            if (!OfflineAuthorization.TryVerify(record.Token, _publicKeyXml, _machineId, Product, out p, out error))
            {
                return new AuthorizationState { HasAuthorization = true, IsUsable = false, Status = "invalid", Message = error };
            }

            var now = _utcNow();
            // Lowered with the invariant culture so the server's letter case and the user's
            // culture do not affect the comparisons below.
            string status = p.Status.ToLowerInvariant();
            // An active payload past either ExpiresUtc or HardExpiryUtc becomes expired locally,
            // without asking the server. The comparison is strict, so the exact expiry instant is
            // still active. Other statuses stay as the server gave them.
            if (status == AuthorizationStatus.Active
                && ((p.ExpiresUtc.HasValue && now > p.ExpiresUtc.Value)
                    || (p.HardExpiryUtc.HasValue && now > p.HardExpiryUtc.Value)))
            {
                status = AuthorizationStatus.Expired;
            }

            string message;
            if (status == AuthorizationStatus.Active)
            {
                message = "Licensed online to " + p.Licensee + " ("
                          + (string.IsNullOrEmpty(p.Edition) ? "Commercial" : p.Edition) + " — "
                          + (p.ExpiresUtc.HasValue ? "until " + p.ExpiresUtc.Value.ToString("yyyy-MM-dd") + " UTC" : "Permanent")
                          + ").";
            }
            else
            {
                message = "The online license is " + status + ". Press Refresh while online, or enter a new license key.";
            }

            // NeedsRefresh is only a hint past RefreshAfterUtc; it does not change IsUsable.
            return new AuthorizationState
            {
                HasAuthorization = true,
                IsUsable = status == AuthorizationStatus.Active,
                Status = status,
                Licensee = p.Licensee,
                Edition = p.Edition,
                ExpiresUtc = p.ExpiresUtc,
                SeatLimit = p.SeatLimit,
                SeatsInUse = p.SeatsInUse,
                NeedsRefresh = p.RefreshAfterUtc.HasValue && now > p.RefreshAfterUtc.Value,
                Message = message,
            };
        }

        public ActivationOutcome Activate(string licenseKey, out string reason)
        {
            string key = TrialLicenseService.StripWhitespace(licenseKey);
            // Checked before the key, so an unconfigured client reports Offline even for an empty
            // key.
            if (!IsConfigured) { reason = "Online licensing is not configured on this installation."; return ActivationOutcome.Offline; }
            if (key.Length == 0) { reason = "No license key was entered."; return ActivationOutcome.InvalidRequest; }
            // CRIQ1. keys are never sent to the server. NotAnQuareNexKey makes
            // CompositeLicenseService try them on the inner service.
            if (key.StartsWith("CRIQ1.", StringComparison.Ordinal))
            {
                reason = "That is an offline license key; it is checked on this computer.";
                return ActivationOutcome.NotAnQuareNexKey;
            }

            var request = new ActivationRequest
            {
                Product = Product,
                ProductVersion = typeof(QuareNexLicenseClient).Assembly.GetName().Version.ToString(),
                LicenseKey = key,
                MachineId = _machineId,
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
            };
            ActivationResponse response;
            ActivationOutcome outcome = Call("activate", LicenseJson.Serialize(request), out response, out reason);
            // Activated from Call only means the server answered without an error code. Accept
            // must still verify the issued token.
            if (outcome != ActivationOutcome.Activated) return outcome;
            return Accept(response, key, out reason);
        }

        public ActivationOutcome Validate(out string reason)
        {
            AuthorizationRecord record = _store.Load();
            if (record == null || string.IsNullOrEmpty(record.LicenseKey))
            {
                reason = "This computer has no online activation to re-validate.";
                return ActivationOutcome.InvalidRequest;
            }

            var request = new ValidationRequest
            {
                Product = Product,
                LicenseKey = record.LicenseKey,
                MachineId = _machineId,
                ActivationId = CachedActivationId(record),
            };
            ActivationResponse response;
            ActivationOutcome outcome = Call("validate", LicenseJson.Serialize(request), out response, out reason);
            if (outcome != ActivationOutcome.Activated) return outcome;
            return Accept(response, record.LicenseKey, out reason);
        }

        public ActivationOutcome Deactivate(out string reason)
        {
            AuthorizationRecord record = _store.Load();
            if (record == null || string.IsNullOrEmpty(record.LicenseKey))
            {
                reason = "This computer has no online activation to release.";
                return ActivationOutcome.InvalidRequest;
            }

            var request = new DeactivationRequest
            {
                Product = Product,
                LicenseKey = record.LicenseKey,
                MachineId = _machineId,
                ActivationId = CachedActivationId(record),
            };
            ActivationResponse response;
            ActivationOutcome outcome = Call("deactivate", LicenseJson.Serialize(request), out response, out reason);
            if (outcome != ActivationOutcome.Activated) return outcome;

            // The cache is cleared only after the server confirms the release. If the server is
            // offline or refuses, the authorization stays in place.
            _store.Clear();
            reason = string.IsNullOrEmpty(reason) ? "This computer was released from the license." : reason;
            _log.Info("Online license released on this computer.");
            return ActivationOutcome.Activated;
        }

        public string GetDiagnostics()
        {
            AuthorizationState st = GetState();
            var sb = new StringBuilder();
            sb.AppendLine("=== QuareNex Online Licensing ===");
            sb.AppendLine("Configured:         " + IsConfigured);
            sb.AppendLine("SettingsFile:       " + _settingsPath + (File.Exists(_settingsPath) ? "" : " (missing)"));
            sb.AppendLine("ServerUrl:          " + (_serverUrl ?? "-"));
            sb.AppendLine("ServerKeyConfigured: " + (string.IsNullOrEmpty(_publicKeyXml) ? "no" : "yes"));
            sb.AppendLine("PurchaseUrl:        " + (_purchaseUrl ?? "-"));
            sb.AppendLine("MachineId:          " + _machineId);
            sb.AppendLine("AuthorizationFile:  " + _store.FilePath + (File.Exists(_store.FilePath) ? "" : " (missing)"));
            sb.AppendLine("AuthorizationStatus: " + st.Status);
            sb.AppendLine("AuthorizationUsable: " + st.IsUsable);
            sb.AppendLine("Message:            " + (st.Message ?? "-"));
            return sb.ToString();
        }

        /// <summary>
        /// One POST to the server. Activated = an answer without an error code; otherwise the
        /// error code's outcome, Offline when the server could not be reached, BadResponse when
        /// the answer is unreadable.
        /// </summary>
        private ActivationOutcome Call(string path, string json, out ActivationResponse response, out string reason)
        {
            response = null;
            string url = _serverUrl.TrimEnd('/') + "/" + path;
            TransportResult result = _transport.Send("POST", url, json, TimeoutMs);
            if (result == null || result.CouldNotReach)
            {
                reason = "Could not reach the license server"
                         + (result != null && !string.IsNullOrEmpty(result.Error) ? " (" + result.Error + ")" : "")
                         + ". Check the internet connection and try again.";
                _log.Warn("License server " + url + " not reached: " + (result != null ? result.Error : "no result"));
                return ActivationOutcome.Offline;
            }

            // A parse exception and a null result both end as BadResponse, whatever the HTTP
            // status.
            try { response = LicenseJson.Deserialize<ActivationResponse>(result.Body); }
            catch { response = null; }
            if (response == null)
            {
                reason = "The license server sent an answer that could not be read (HTTP " + result.StatusCode + ").";
                return ActivationOutcome.BadResponse;
            }

            // An error code in the body takes precedence over the HTTP status, so a 403 with
            // "revoked" maps to Revoked. A non-2xx answer without a code maps to ServerError.
            if (!string.IsNullOrEmpty(response.Error))
            {
                reason = string.IsNullOrEmpty(response.Message)
                    ? "The license server refused the request (" + response.Error + ")."
                    : response.Message;
                _log.Warn("License server refused " + path + ": " + response.Error + ".");
                return FromErrorCode(response.Error);
            }
            if (result.StatusCode < 200 || result.StatusCode > 299)
            {
                reason = "The license server answered HTTP " + result.StatusCode + ".";
                return ActivationOutcome.ServerError;
            }

            reason = response.Message;
            return ActivationOutcome.Activated;
        }

        /// <summary>Verifies and caches the authorization the server issued; the outcome follows its status.</summary>
        private ActivationOutcome Accept(ActivationResponse response, string licenseKey, out string reason)
        {
            OfflineAuthorizationPayload p;
            string error;
            if (!OfflineAuthorization.TryVerify(response.Authorization, _publicKeyXml, _machineId, Product, out p, out error))
            {
                reason = "The license server's authorization was not accepted: " + error;
                return ActivationOutcome.BadResponse;
            }

            var now = _utcNow();
            // Saved only after verification, and before GetState, which reads the record back from
            // the store.
            _store.Save(new AuthorizationRecord { Token = response.Authorization, LicenseKey = licenseKey, CachedUtc = now, LastValidatedUtc = now });

            AuthorizationState st = GetState();
            reason = st.Message;
            if (st.IsUsable)
            {
                _log.Info("Online license authorized: " + st.Licensee + ", edition=" + st.Edition + ".");
                return ActivationOutcome.Activated;
            }
            // A verified but unusable authorization stays cached. A revoked status gives Revoked;
            // any other status gives Expired.
            return st.Status == AuthorizationStatus.Revoked ? ActivationOutcome.Revoked : ActivationOutcome.Expired;
        }

        private string CachedActivationId(AuthorizationRecord record)
        {
            OfflineAuthorizationPayload p;
            string error;
            return OfflineAuthorization.TryVerify(record.Token, _publicKeyXml, _machineId, Product, out p, out error)
                ? p.ActivationId : null;
        }

        private static ActivationOutcome FromErrorCode(string code)
        {
            switch (code)
            {
                case ActivationErrorCodes.UnknownKey: return ActivationOutcome.UnknownKey;
                case ActivationErrorCodes.ComputerLimitReached: return ActivationOutcome.ComputerLimitReached;
                case ActivationErrorCodes.Expired: return ActivationOutcome.Expired;
                case ActivationErrorCodes.Revoked: return ActivationOutcome.Revoked;
                case ActivationErrorCodes.ProductMismatch: return ActivationOutcome.ProductMismatch;
                case ActivationErrorCodes.NotAnQuareNexKey: return ActivationOutcome.NotAnQuareNexKey;
                case ActivationErrorCodes.RateLimited: return ActivationOutcome.RateLimited;
                case ActivationErrorCodes.InvalidRequest: return ActivationOutcome.InvalidRequest;
                // Unknown codes become ServerError, which CompositeLicenseService treats as final.
                default: return ActivationOutcome.ServerError;
            }
        }

        private LicensingSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                    return LicenseJson.Deserialize<LicensingSettings>(File.ReadAllText(_settingsPath)) ?? new LicensingSettings();
            }
            catch (Exception ex)
            {
                _log.Warn("Licensing settings unreadable (" + _settingsPath + "): " + ex.Message);
            }
            return new LicensingSettings();
        }

        private static string Setting(string fromFile, string environmentVariable)
        {
            string value = string.IsNullOrWhiteSpace(fromFile) ? Environment.GetEnvironmentVariable(environmentVariable) : fromFile;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string ComputeMachineId()
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The machine name is upper-cased so letter case does not change the id. The
                // product prefix gives another product a different id for the same computer.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Product + "|" + Environment.MachineName.ToUpperInvariant()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                // The 32-byte hash gives 64 hex characters. The first 32 characters cover 16
                // bytes, or 128 bits.
                return hex.ToString(0, 32);
            }
        }

        /// <summary>The content of <c>licensing.json</c>.</summary>
        [DataContract]
        private sealed class LicensingSettings
        {
            [DataMember(Name = "serverUrl", EmitDefaultValue = false)] public string ServerUrl { get; set; }
            [DataMember(Name = "purchaseUrl", EmitDefaultValue = false)] public string PurchaseUrl { get; set; }
        }
    }
}
