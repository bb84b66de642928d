using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Core.Licensing
{
    /// <summary>
    /// The commercial licensing service with a built-in 30-day trial.
    ///
    /// First run on a machine:
    ///   - If no license file is present, a trial clock is recorded in
    ///     <c>%AppData%\ConduitRouteIQ\license.json</c> and the product runs fully for
    ///     <see cref="TrialDays"/> calendar days from that moment.
    ///   - <see cref="GetLicense"/> reports <see cref="LicenseStatus.Trial"/> while inside the
    ///     window, <see cref="LicenseStatus.Expired"/> after it.
    ///
    /// Licensed installs store a signed key through <see cref="TrialLicenseService.Activate"/>;
    /// a perpetual (or future-dated) key makes the product usable regardless of trial state.
    /// The file is HMAC-fingerprinted: an edited file fails its integrity check and is reported
    /// as Invalid until a license key is activated.
    ///
    /// On any error while evaluating the license the service reports Unknown.
    /// </summary>
    public sealed class TrialLicenseService : ILicenseService, ILicenseDiagnostics
    {
        /// <summary>
        /// Sets both the trial end (start + 30 days) and the cap on the days-remaining figure. The
        /// expired-trial message spells out "30-day" on its own, so keep the two in step.
        /// </summary>
        public const int TrialDays = 30;

        // RSA-2048 public key for offline license-key verification. PKCS#1 SHA-256 signatures.
        private const string DefaultPublicKeyXml =
            "<RSAKeyValue><Modulus>sqnECfqhtA7C92qxQaCKANjYMGexjt5E5j1IFb3brLtK2/s4TTgTa9pJIejG+2ew" +
            "6G7Bstm83zeLmmM/iQTz+xyIYFS1xuet70f9xkicUEuEeY2cLx/je+ylRuKMy968ptlrJw2WSxSv7FV5TZxW4Voi" +
            "ax1cfkgJ691g37qety09KgOL7nLzF30Vi6gATO8Yw1olqkEG8EQdb1DkIFkYXwQRkkbHFaHZOq2/HM6BZc6kwEi5" +
            "bPEIR/Di2oOI5Q5jFFoFiOGlN9mlIin1Y78abC4zeBLXffrw/2tDMbTJe/c+lfZ2/agGgjKpwGvGjV146rNu1RRG" +
            "JmWTjQzTXArgCQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Must equal the first dot-separated segment exactly. Changing it makes every key already
        /// issued fail the format check.
        /// </summary>
        private const string KeyPrefix = "CRIQ1";
        /// <summary>
        /// Keys the fingerprint HMAC. Changing it makes every existing license.json fail its
        /// integrity check and report Invalid.
        /// </summary>
        private const string FingerprintSalt = "ConduitRouteIQ.License.v1|9c2e";

        /// <summary>
        /// Guards _state, _tampered and _activePayload. Monitor locks are re-entrant, so
        /// GetDiagnostics can call GetLicense while holding it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly ILicenseLog _log;
        private readonly string _filePath;
        private readonly Func<DateTime> _utcNow;
        private readonly string _publicKeyXml;
        /// <summary>
        /// Never null after construction. LoadOrStart assigns it on every path, including its catch
        /// block.
        /// </summary>
        private LicenseState _state;
        private bool _tampered;

        /// <summary>
        /// The payload of the stored key, when its signature verifies; null otherwise.
        /// </summary>
        private LicensePayload _activePayload;

        /// <summary>
        /// Uses the real UTC clock, %AppData%\ConduitRouteIQ and the embedded public key.
        /// </summary>
        public TrialLicenseService(ILicenseLog log) : this(log, null, null, null) { }

        /// <summary>Test seam: clock / alternate store directory / alternate public key.</summary>
        public TrialLicenseService(ILicenseLog log, string storeDirectory, Func<DateTime> utcNow, string publicKeyXml)
        {
            _log = log ?? NullLicenseLog.Instance;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _publicKeyXml = string.IsNullOrEmpty(publicKeyXml) ? DefaultPublicKeyXml : publicKeyXml;

            var dir = storeDirectory;
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ConduitRouteIQ");
            }
            _filePath = Path.Combine(dir, "license.json");
            // Construction does file I/O. On a machine with no license.json, this is the moment
            // the trial clock starts.
            LoadOrStart();
        }

        /// <inheritdoc />
        public LicenseInfo GetLicense()
        {
            try
            {
                lock (_gate)
                {
                    // Use the running max of (wall clock, last recorded UTC): a clock rewind never
                    // un-expires the trial or un-expires a key.
                    var now = EffectiveNowUtc();

                    // 1) A valid key that isn't expired makes us fully licensed.
                    if (_activePayload != null)
                    {
                        // Strict '>' means a key still reports Valid at the exact instant it
                        // expires. The effective clock keeps a rewound wall clock from making an
                        // expired key valid again.
                        if (_activePayload.ExpiresUtc.HasValue && now > _activePayload.ExpiresUtc.Value)
                        {
                            return new LicenseInfo
                            {
                                Status = LicenseStatus.Expired,
                                Edition = _activePayload.Edition,
                                LicensedTo = _activePayload.Licensee,
                                ExpiryUtc = _activePayload.ExpiresUtc,
                                Message = "The license expired on "
                                          + _activePayload.ExpiresUtc.Value.ToString("yyyy-MM-dd")
                                          + " (UTC). Contact ConduitRouteIQ for a renewal key.",
                            };
                        }
                        var who = string.IsNullOrEmpty(_activePayload.Licensee)
                            ? "this installation" : _activePayload.Licensee;
                        var ed = string.IsNullOrEmpty(_activePayload.Edition)
                            ? "Commercial" : _activePayload.Edition;
                        var until = _activePayload.ExpiresUtc.HasValue
                            ? ("until " + _activePayload.ExpiresUtc.Value.ToString("yyyy-MM-dd") + " UTC")
                            : "Permanent";
                        // Only a payload that passed TryVerifyKey reaches here, so Licensee is
                        // non-empty and Edition has already been defaulted.
                        return new LicenseInfo
                        {
                            Status = LicenseStatus.Valid,
                            Edition = _activePayload.Edition,
                            LicensedTo = _activePayload.Licensee,
                            ExpiryUtc = _activePayload.ExpiresUtc,
                            Message = "Licensed to " + who + " (" + ed + " — " + until + ").",
                        };
                    }

                    // A tampered local state file is reported as Invalid so the user knows the
                    // record was disturbed.
                    if (_tampered)
                    {
                        // This is checked after the key branch. A verifying key still reports
                        // Valid even when the file failed its integrity check; only the trial path
                        // is blocked.
                        return new LicenseInfo
                        {
                            Status = LicenseStatus.Invalid,
                            Edition = "Trial",
                            LicensedTo = "Unlicensed",
                            ExpiryUtc = null,
                            Message = "The license data file failed its integrity check. Enter a "
                                      + "license key to activate, or contact ConduitRouteIQ support.",
                        };
                    }

                    // 2) Otherwise: trial logic.
                    var trialEnd = _state.TrialStartUtc.AddDays(TrialDays);
                    // The trial end is exclusive. With a start at T, T + 29d 23h is still Trial,
                    // and T + 30d is Expired.
                    if (now < trialEnd)
                    {
                        // Partial days round up. With 29 d 1 h left this shows 30 days; with 0.5 d
                        // left it shows "1 day".
                        var remaining = (int)Math.Ceiling((trialEnd - now).TotalDays);
                        // Keeps the figure at 30 or less even if the stored start lies after the
                        // effective now.
                        if (remaining > TrialDays) remaining = TrialDays;
                        return new LicenseInfo
                        {
                            Status = LicenseStatus.Trial,
                            Edition = "Trial",
                            LicensedTo = "Trial user",
                            ExpiryUtc = trialEnd,
                            Message = "Trial — " + remaining + " day" + (remaining == 1 ? "" : "s")
                                      + " remaining (ends " + trialEnd.ToString("yyyy-MM-dd") + " UTC).",
                        };
                    }

                    // Reached when effective now >= trialEnd and no verifying key is held.
                    return new LicenseInfo
                    {
                        Status = LicenseStatus.Expired,
                        Edition = "Trial",
                        LicensedTo = "Trial user",
                        ExpiryUtc = trialEnd,
                        Message = "The 30-day trial ended on " + trialEnd.ToString("yyyy-MM-dd")
                                  + " (UTC). Enter a license key to continue using ConduitRouteIQ.",
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including one from missing state, becomes Unknown rather
                // than propagating to the caller.
                _log.Error("License evaluation failed.", ex);
                return new LicenseInfo
                {
                    Status = LicenseStatus.Unknown,
                    Edition = "Trial",
                    LicensedTo = "Unlicensed",
                    Message = "License state could not be evaluated: " + ex.Message,
                };
            }
        }

        /// <inheritdoc />
        public bool IsFeatureEnabled(string featureKey)
        {
            // Product-level licensing: every feature follows the license's usability.
            return GetLicense().IsUsable;
        }

        /// <summary>
        /// Verifies and activates a signed license key. The key must carry a signed payload
        /// (licensee/edition/expiry); a key that verifies but is already expired is rejected.
        /// </summary>
        public bool Activate(string licenseKey, out string message)
        {
            try
            {
                LicensePayload payload;
                string error;
                // Verification happens before the lock. A rejected key leaves the stored key,
                // payload and tampered flag untouched.
                if (!TryVerifyKey(licenseKey, _publicKeyXml, out payload, out error))
                {
                    message = error;
                    return false;
                }

                // Uses the same clock-rewind-proof now as GetLicense, so winding the clock back
                // cannot activate an already expired key.
                if (payload.ExpiresUtc.HasValue && EffectiveNowUtc() > payload.ExpiresUtc.Value)
                {
                    message = "That key is valid but expired on "
                              + payload.ExpiresUtc.Value.ToString("yyyy-MM-dd") + " (UTC).";
                    return false;
                }

                lock (_gate)
                {
                    // Stored without whitespace, so the next load verifies the same string that
                    // passed here. It replaces any earlier key.
                    _state.LicenseKey = StripWhitespace(licenseKey);
                    _activePayload = payload;
                    // Persist writes a fresh fingerprint. Activating a key is therefore the one
                    // path that clears an Invalid (tampered) file.
                    _tampered = false;
                    Persist();
                }

                message = "Activated for " + payload.Licensee
                          + (payload.ExpiresUtc.HasValue
                              ? " (until " + payload.ExpiresUtc.Value.ToString("yyyy-MM-dd") + " UTC)."
                              : " (perpetual).");
                _log.Info("License activated: " + payload.Licensee + ", edition=" + payload.Edition + ".");
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("License activation failed.", ex);
                message = "Activation failed: " + ex.Message;
                return false;
            }
        }

        /// <inheritdoc />
        public string GetDiagnostics()
        {
            try
            {
                lock (_gate)
                {
                    // Same lock re-entered inside GetLicense; the nested acquisition does not
                    // deadlock.
                    var lic = GetLicense();
                    var sb = new StringBuilder();
                    sb.AppendLine("=== ConduitRouteIQ License Diagnostics ===");
                    // Raw clock, while EffectiveNowUtc below shows the protected value. A gap
                    // between the two reveals a rewound clock.
                    sb.AppendLine("GeneratedUtc:       " + _utcNow().ToString("o"));
                    sb.AppendLine("ProductVersion:     "
                        + typeof(TrialLicenseService).Assembly.GetName().Version?.ToString());
                    sb.AppendLine("Status:             " + lic.Status.ToString());
                    sb.AppendLine("Edition:            " + (lic.Edition ?? "-"));
                    sb.AppendLine("LicensedTo:         " + (lic.LicensedTo ?? "-"));
                    sb.AppendLine("ExpiryUtc:          " + (lic.ExpiryUtc.HasValue
                        ? lic.ExpiryUtc.Value.ToString("o") : "none (perpetual/none)"));
                    sb.AppendLine("Message:            " + (lic.Message ?? "-"));
                    sb.AppendLine("TrialStartUtc:      " + _state.TrialStartUtc.ToString("o"));
                    sb.AppendLine("TrialEndUtc:        " + _state.TrialStartUtc.AddDays(TrialDays).ToString("o"));
                    sb.AppendLine("LastSeenUtc:        " + _state.LastSeenUtc.ToString("o"));
                    sb.AppendLine("EffectiveNowUtc:    " + EffectiveNowUtc().ToString("o"));
                    // False both for an edited file and for an unreadable one.
                    sb.AppendLine("FingerprintValid:   " + (!_tampered).ToString());
                    sb.AppendLine("ActivationKeyStored:" + (string.IsNullOrEmpty(_state.LicenseKey) ? " no" : " yes"));
                    // A stored key that no longer verifies shows "yes" above and False here.
                    sb.AppendLine("ActivationVerifies: " + (_activePayload != null));
                    sb.AppendLine("LicenseFile:        " + _filePath);
                    sb.AppendLine("LicenseFileExists:  " + File.Exists(_filePath));
                    sb.AppendLine("Machine:            " + Environment.MachineName);
                    sb.AppendLine("User:               " + Environment.UserName);
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                // Diagnostics never throw; failures come back as text.
                return "License diagnostics unavailable: " + ex.Message;
            }
        }

        private void LoadOrStart()
        {
            try
            {
                lock (_gate)
                {
                    if (File.Exists(_filePath))
                    {
                        LicenseState loaded = null;
                        try
                        {
                            loaded = LicenseJson.Deserialize<LicenseState>(File.ReadAllText(_filePath));
                        }
                        catch (Exception ex)
                        {
                            _log.Warn("License file unreadable: " + ex.Message);
                            loaded = null;
                        }

                        // A missing or null Fingerprint never matches, so a file without one
                        // counts as tampered.
                        if (loaded != null && ComputeFingerprint(loaded) == loaded.Fingerprint)
                        {
                            _state = loaded;
                            _tampered = false;
                        }
                        else
                        {
                            // Edited/truncated file: flag Invalid so the UI states the status.
                            _log.Warn("License file failed its integrity check; marking invalid.");
                            // Values from a mismatched file are kept. Its stored key is still
                            // verified below, and the trial path is bypassed while _tampered is
                            // set.
                            _state = loaded ?? NewState();
                            _tampered = true;
                        }
                    }
                    else
                    {
                        // First run: trial start and last-seen are both set to the current clock.
                        _state = NewState();
                        _tampered = false;
                        _log.Info("Trial started: " + TrialDays + " days from "
                            + _state.TrialStartUtc.ToString("yyyy-MM-dd HH:mm") + " UTC.");
                    }

                    // Verify any stored key's signature up front so GetLicense is cheap.
                    _activePayload = null;
                    // Expiry is not checked at load. GetLicense reports an expired but verifying
                    // key as Expired.
                    if (!string.IsNullOrEmpty(_state.LicenseKey))
                    {
                        LicensePayload payload;
                        string error;
                        if (TryVerifyKey(_state.LicenseKey, _publicKeyXml, out payload, out error))
                        {
                            _activePayload = payload;
                        }
                        else
                        {
                            // Stays a stored-but-unverifiable key.
                            _log.Warn("Stored license key no longer verifies: " + error);
                        }
                    }

                    // Track the furthest point in time we have seen so a clock rewind can't
                    // un-expire the trial.
                    var now = _utcNow();
                    // LastSeenUtc only moves forward, and only here. GetLicense reads it but never
                    // advances it during a run.
                    if (now > _state.LastSeenUtc)
                    {
                        _state.LastSeenUtc = now;
                    }
                    else if (_state.LastSeenUtc - now > TimeSpan.FromHours(24))
                    {
                        // Wall clock is more than a day behind the last run — almost certainly a
                        // manual rewind. Keep the protective (already-elapsed) clock instead of
                        // recording the rewound time.
                        _log.Warn("System clock is earlier than the last recorded run; "
                                  + "trial time keeps counting from the last recorded run.");
                    }

                    // Refresh the fingerprint only when the file isn't known-tampered (so a
                    // tampered file keeps being reported as tampered rather than self-healing).
                    if (!_tampered) Persist();
                }
            }
            catch (Exception ex)
            {
                // If the failure happened before _state was assigned, an in-memory trial starting
                // now is used and nothing is written.
                _log.Error("License state load failed; using in-memory trial state.", ex);
                if (_state == null) _state = NewState();
            }
        }

        private LicenseState NewState()
        {
            var now = _utcNow();
            // Trial start and last-seen are the same instant, so the first GetLicense reports 30
            // days remaining.
            return new LicenseState
            {
                SchemaVersion = 1,
                TrialStartUtc = now,
                LastSeenUtc = now,
                LicenseKey = null,
            };
        }

        /// <summary>
        /// The later of wall clock and last-seen. With now at 10:00 and LastSeenUtc at 12:00, this
        /// returns 12:00.
        /// </summary>
        private DateTime EffectiveNowUtc()
        {
            var now = _utcNow();
            return now >= _state.LastSeenUtc ? now : _state.LastSeenUtc;
        }

        /// <summary>
        /// Must be called under _gate. The fingerprint is computed before serializing so the
        /// written file carries a matching value. A failed write leaves the previous file on disk.
        /// </summary>
        private void Persist()
        {
            try
            {
                _state.Fingerprint = ComputeFingerprint(_state);
                AtomicFile.WriteAllText(_filePath, LicenseJson.Serialize(_state));
            }
            catch (Exception ex)
            {
                // Non-fatal: the in-memory state stays in effect.
                _log.Warn("Could not persist license state: " + ex.Message);
            }
        }

        /// <summary>
        /// Field order and formats are part of the check; any change fails every existing file.
        /// Machine and user names are included, so copying license.json to another machine or
        /// account reports Invalid. The Fingerprint field itself is excluded.
        /// </summary>
        private static string ComputeFingerprint(LicenseState s)
        {
            var canonical = "v" + s.SchemaVersion + "|" + s.TrialStartUtc.ToString("o") + "|"
                            + s.LastSeenUtc.ToString("o") + "|" + s.LicenseKey
                            + "|" + Environment.MachineName + "|" + Environment.UserName;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(FingerprintSalt)))
            {
                // SHA-256 gives 32 bytes, which is 44 Base64 characters.
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }
        }

        // --------------------------------------------------------------------
        // License key verification
        //
        // Format: CRIQ1.<b64url(json)>.<b64url(rsaSig)>, PKCS#1 v1.5 SHA-256 over the payload
        // bytes. The payload is a small signed description of the license
        // (licensee/edition/expiry) so the panel can show "Licensed to X".
        // --------------------------------------------------------------------

        /// <summary>
        /// Verifies a <c>CRIQ1.</c> key against the RSA public key and reads its payload. A key
        /// whose payload is unreadable or names no licensee is rejected.
        /// </summary>
        public static bool TryVerifyKey(string licenseKey, string publicKeyXml, out LicensePayload payload, out string error)
        {
            payload = null;
            error = null;

            if (string.IsNullOrEmpty(licenseKey))
            {
                error = "No license key was entered.";
                return false;
            }

            // Whitespace is removed so keys pasted with line breaks still parse. Exactly three
            // segments are required, so an extra dot is rejected.
            var parts = StripWhitespace(licenseKey).Split('.');
            if (parts.Length != 3 || parts[0] != KeyPrefix)
            {
                error = "That is not a ConduitRouteIQ license key (expected format: "
                        + KeyPrefix + ".xxxx.xxxx).";
                return false;
            }

            byte[] payloadBytes;
            byte[] signature;
            try
            {
                // Either segment may throw a FormatException; both map to the same malformed-key
                // message.
                payloadBytes = FromBase64Url(parts[1]);
                signature = FromBase64Url(parts[2]);
            }
            catch
            {
                error = "The license key is malformed (bad encoding).";
                return false;
            }

            bool ok;
            try
            {
                // A malformed publicKeyXml throws from FromXmlString and is reported as a
                // verification error, not as a bad key.
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKeyXml);
                    // The signature covers the decoded payload bytes, not their base64url text.
                    ok = rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                error = "License verification error: " + ex.Message;
                return false;
            }

            if (!ok)
            {
                error = "The license key signature is not valid for this product.";
                return false;
            }

            // Signature is valid. Try to read the payload; an unreadable payload yields null.
            try
            {
                // JSON is parsed only after the signature checks out, so unsigned content is never
                // deserialized.
                payload = LicenseJson.Deserialize<LicensePayload>(
                    Encoding.UTF8.GetString(payloadBytes));
            }
            catch
            {
                payload = null;
            }

            // A signed payload with no licensee is still rejected.
            if (payload == null || string.IsNullOrEmpty(payload.Licensee))
            {
                error = "The license key payload is unreadable.";
                return false;
            }

            if (string.IsNullOrEmpty(payload.Edition))
            {
                // Mutates the returned payload, so a successful result never has an empty Edition.
                payload.Edition = "Commercial";
            }
            return true;
        }

        /// <summary>Builds a well-formed CRIQ1 key string from raw payload + signature bytes.</summary>
        public static string ComposeKey(byte[] payloadBytes, byte[] signature)
        {
            // The format TryVerifyKey expects. It only assembles the parts and signs nothing.
            return KeyPrefix + "." + ToBase64Url(payloadBytes) + "." + ToBase64Url(signature);
        }

        public static string ToBase64Url(byte[] data)
        {
            // Padding is dropped. For example, two bytes encode to "AAE=", which becomes "AAE".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64Url(string s)
        {
            s = StripWhitespace(s);
            var b64 = s.Replace('-', '+').Replace('_', '/');
            // A remainder of 1 is never a valid length. It is left unpadded, and FromBase64String
            // throws.
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }
            return Convert.FromBase64String(b64);
        }

        internal static string StripWhitespace(string s)
        {
            // Null becomes empty, so callers never get null back.
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
