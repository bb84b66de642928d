/*
 * Combines a local license service with an optional online license client and exposes one license
 * view plus online activation, validation, release and diagnostics. When the client is null or
 * reports that it is not configured, calls go straight to the inner service or return a "not
 * configured" or None result. When the client is engaged, GetLicense ranks results in this order:
 * a usable online authorization, then a usable inner license, then an unusable online
 * authorization mapped to Invalid or Expired, then whatever the inner service reported. Most
 * public members catch exceptions and return Unknown, null, None or false with a message.
 */
using System;
using ConduitRouteIQ.Core.Licensing.QuareNex;

namespace ConduitRouteIQ.Core.Licensing
{
    public sealed class CompositeLicenseService : ILicenseService, ILicenseDiagnostics, IOnlineLicenseService
    {
        private readonly ILicenseService _inner;
        private readonly QuareNexLicenseClient _client;

        public CompositeLicenseService(ILicenseService inner, QuareNexLicenseClient client)
        {
            // The inner service is required; the client may be null, which keeps online licensing
            // off for this instance.
            _inner = inner ?? throw new ArgumentNullException("inner");
            _client = client;
        }

        private bool OnlineEngaged
        {
            get { return _client != null && _client.IsConfigured; }
        }

        public LicenseInfo GetLicense()
        {
            try
            {
                // Offline path: the inner result is returned unchanged, without the fallback
                // ladder below.
                if (!OnlineEngaged) return _inner.GetLicense();

                AuthorizationState st = _client.GetState();
                // The inner license is read up front for the fallback steps; SafeInner turns an
                // inner failure into null.
                LicenseInfo innerStatus = SafeInner();

                if (st.HasAuthorization && st.IsUsable)
                {
                    // An empty online edition is reported as "Commercial".
                    return new LicenseInfo
                    {
                        Status = LicenseStatus.Valid,
                        Edition = string.IsNullOrEmpty(st.Edition) ? "Commercial" : st.Edition,
                        LicensedTo = st.Licensee,
                        ExpiryUtc = st.ExpiresUtc,
                        Message = st.Message
                    };
                }

                // A usable trial or local license outranks an online authorization that exists but
                // is not usable, such as an expired one.
                if (innerStatus != null && innerStatus.IsUsable) return innerStatus;

                // Only the statuses "revoked" and "invalid" map to Invalid; any other unusable
                // status, including an unrecognized one, is reported as Expired.
                if (st.HasAuthorization)
                {
                    return new LicenseInfo
                    {
                        Status = (st.Status == "revoked" || st.Status == "invalid")
                            ? LicenseStatus.Invalid : LicenseStatus.Expired,
                        Edition = string.IsNullOrEmpty(st.Edition) ? "Commercial" : st.Edition,
                        LicensedTo = st.Licensee,
                        ExpiryUtc = st.ExpiresUtc,
                        Message = st.Message
                    };
                }

                // With no online authorization and no inner result, this returns an Unknown
                // placeholder marked Trial and Unlicensed.
                return innerStatus ?? new LicenseInfo
                {
                    Status = LicenseStatus.Unknown,
                    Edition = "Trial",
                    LicensedTo = "Unlicensed",
                    Message = "License state could not be evaluated."
                };
            }
            catch
            {
                // Any failure above falls back to the inner license, or to a bare Unknown status
                // if that read also fails.
                LicenseInfo s = SafeInner();
                return s ?? new LicenseInfo { Status = LicenseStatus.Unknown };
            }
        }

        public bool IsFeatureEnabled(string featureKey)
        {
            // featureKey is not consulted: every feature follows the overall usability of the
            // license, and an exception here returns true.
            try { return GetLicense().IsUsable; }
            catch { return true; }
        }

        public bool Activate(string licenseKey, out string message)
        {
            // When online licensing is not engaged, activation is fully delegated to the inner
            // service, outside the try block.
            if (!OnlineEngaged) return _inner.Activate(licenseKey, out message);

            try
            {
                string reason;
                ActivationOutcome outcome = _client.Activate(licenseKey, out reason);
                switch (outcome)
                {
                    case ActivationOutcome.Activated:
                        message = reason;
                        return true;

                    // These outcomes are final, and the inner service is not tried, so a key the
                    // online server rejected is not activated locally.
                    case ActivationOutcome.ComputerLimitReached:
                    case ActivationOutcome.Expired:
                    case ActivationOutcome.Revoked:
                    case ActivationOutcome.ProductMismatch:
                    case ActivationOutcome.ServerError:
                    case ActivationOutcome.BadResponse:
                        message = reason;
                        return false;

                    // Any other outcome falls back to the inner service. If that also fails,
                    // NotAnQuareNexKey reports the inner message, and every other outcome keeps
                    // the client's reason.
                    default:
                        string innerMsg;
                        bool innerOk = _inner.Activate(licenseKey, out innerMsg);
                        if (innerOk) { message = innerMsg; return true; }
                        message = (outcome == ActivationOutcome.NotAnQuareNexKey) ? innerMsg : reason;
                        return false;
                }
            }
            catch (Exception ex)
            {
                message = "Activation failed: " + ex.Message;
                return false;
            }
        }

        public bool IsOnlineEngaged { get { return OnlineEngaged; } }

        /// <summary>
        /// Both this and MachineId return null when there is no client or when the client's getter
        /// throws.
        /// </summary>
        public string PurchaseUrl
        {
            get { try { return _client != null ? _client.PurchaseUrl : null; } catch { return null; } }
        }

        public string MachineId
        {
            get { try { return _client != null ? _client.MachineId : null; } catch { return null; } }
        }

        public OnlineLicenseStatus GetOnlineStatus()
        {
            try
            {
                // Not engaged returns the None placeholder, whose Status is "none".
                if (!OnlineEngaged) return OnlineLicenseStatus.None();
                AuthorizationState st = _client.GetState();
                return new OnlineLicenseStatus
                {
                    HasAuthorization = st.HasAuthorization,
                    IsUsable = st.IsUsable,
                    Status = st.Status,
                    SeatsInUse = st.SeatsInUse,
                    SeatLimit = st.SeatLimit,
                    Message = st.Message
                };
            }
            catch { return OnlineLicenseStatus.None(); }
        }

        public bool Deactivate(out string message)
        {
            if (!OnlineEngaged)
            { message = "Online licensing is not configured on this installation."; return false; }
            try
            {
                string reason;
                ActivationOutcome o = _client.Deactivate(out reason);
                message = reason;
                // The client reports a successful release with the Activated outcome; any other
                // outcome returns false with the client's reason.
                return o == ActivationOutcome.Activated;
            }
            catch (Exception ex) { message = "Could not release this computer: " + ex.Message; return false; }
        }

        public bool Validate(out string message)
        {
            if (!OnlineEngaged)
            { message = "Online licensing is not configured on this installation."; return false; }
            try
            {
                string reason;
                ActivationOutcome o = _client.Validate(out reason);
                message = reason;
                // As with Deactivate, only the Activated outcome counts as success.
                return o == ActivationOutcome.Activated;
            }
            catch (Exception ex) { message = "Could not re-validate: " + ex.Message; return false; }
        }

        /// <summary>
        /// Inner diagnostics come first, or a placeholder line if the inner service has none,
        /// followed by the client's block on a new line; with no client, only the first part is
        /// returned.
        /// </summary>
        public string GetDiagnostics()
        {
            ILicenseDiagnostics innerDiag = _inner as ILicenseDiagnostics;
            string trial = innerDiag != null ? innerDiag.GetDiagnostics() : "(no trial diagnostics)";
            if (_client == null) return trial;
            return trial + Environment.NewLine + _client.GetDiagnostics();
        }

        /// <summary>
        /// Wraps the inner read so the fallback paths get null instead of an exception.
        /// </summary>
        private LicenseInfo SafeInner()
        {
            try { return _inner.GetLicense(); } catch { return null; }
        }
    }
}
