using System;

namespace ConduitRouteIQ.Core.Licensing.QuareNex
{
    /// <summary>
    /// Described view of the current online authorization, so the license panel can show
    /// licensee/edition/expiry/seats along with a friendly message for the holder.
    /// </summary>
    public sealed class AuthorizationState
    {
        /// <summary>True if an authorization is cached.</summary>
        public bool HasAuthorization { get; set; }

        /// <summary>True if the effective state gates the product open.</summary>
        public bool IsUsable { get; set; }

        /// <summary>Lower-cased status label, e.g. "none".</summary>
        public string Status { get; set; }

        /// <summary>Licensee name, when an authorization is cached.</summary>
        public string Licensee { get; set; }

        /// <summary>Edition (e.g. "professional"), when known.</summary>
        public string Edition { get; set; }

        /// <summary>UTC expiry; null = perpetual.</summary>
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>
        /// Stays 0 when no authorization is cached.
        /// </summary>
        public int SeatLimit { get; set; }

        /// <summary>
        /// Stays 0 when no authorization is cached.
        /// </summary>
        public int SeatsInUse { get; set; }

        /// <summary>True when the cached authorization should be refreshed from the server.</summary>
        public bool NeedsRefresh { get; set; }

        /// <summary>A short, user-facing status sentence.</summary>
        public string Message { get; set; }

        /// <summary>
        /// Every other field keeps its default: no licensee or message, ExpiresUtc null, seat
        /// counts 0, NeedsRefresh false.
        /// </summary>
        public static AuthorizationState None()
        {
            return new AuthorizationState
            {
                HasAuthorization = false,
                IsUsable = false,
                Status = "none",
            };
        }
    }
}
