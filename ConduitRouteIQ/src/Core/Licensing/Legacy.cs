/*
 * Holds the license result that license services return, plus a logger that discards every
 * message.
 */
using System;

namespace ConduitRouteIQ.Core.Licensing
{
    public sealed class LicenseInfo
    {
        public LicenseStatus Status { get; set; }
        public string Edition { get; set; }
        public string LicensedTo { get; set; }
        public DateTime? ExpiryUtc { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Only Valid and Trial count as usable; any other status, such as Expired, Invalid or
        /// Unknown, does not.
        /// </summary>
        public bool IsUsable
        {
            get { return Status == LicenseStatus.Valid || Status == LicenseStatus.Trial; }
        }
    }

    public sealed class NullLicenseLog : ILicenseLog
    {
        /// <summary>
        /// One shared instance; the private constructor prevents creating others.
        /// </summary>
        public static readonly NullLicenseLog Instance = new NullLicenseLog();
        private NullLicenseLog() { }
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception exception) { }
    }
}
