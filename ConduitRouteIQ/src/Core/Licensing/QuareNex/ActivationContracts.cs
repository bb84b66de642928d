/*
 * Holds the activation wire contracts: string error codes, an outcome enum, authorization status
 * strings, and a transport interface that sends one HTTP request.
 */
namespace ConduitRouteIQ.Core.Licensing.QuareNex;

/// <summary>
/// Lowercase snake_case strings for comparing against codes in a response. Each one has an
/// ActivationOutcome member with the matching name.
/// </summary>
public static class ActivationErrorCodes
{
    public const string UnknownKey = "unknown_key";
    public const string ComputerLimitReached = "computer_limit_reached";
    public const string Expired = "expired";
    public const string Revoked = "revoked";
    public const string ProductMismatch = "product_mismatch";
    public const string NotAnQuareNexKey = "not_an_quarenex_key";
    public const string ServerError = "server_error";
    public const string RateLimited = "rate_limited";
    public const string InvalidRequest = "invalid_request";
}

/// <summary>
/// Offline and BadResponse have no matching string in ActivationErrorCodes, and Activated is the
/// only success member.
/// </summary>
public enum ActivationOutcome
{
    Activated,
    UnknownKey,
    ComputerLimitReached,
    Expired,
    Revoked,
    ProductMismatch,
    NotAnQuareNexKey,
    ServerError,
    Offline,
    BadResponse,
    RateLimited,
    InvalidRequest,
}

public static class AuthorizationStatus
{
    public const string Active = "active";
    public const string Expired = "expired";
    public const string Revoked = "revoked";
}

public interface IActivationTransport
{
    /// <summary>
    /// Takes the HTTP method, the URL, a JSON body and a timeout in milliseconds, and returns one
    /// TransportResult.
    /// </summary>
    TransportResult Send(string httpMethod, string url, string jsonBody, int timeoutMs);
}
