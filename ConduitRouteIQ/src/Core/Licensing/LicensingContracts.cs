/*
 * Holds the licensing contracts: a feature key constant, logging and diagnostics interfaces, a
 * license service with activation, an online service interface, and the license status enum.
 */
using System;

namespace ConduitRouteIQ.Core.Licensing;

public static class FeatureKeys
{
    public const string Routing = "routing.execute";
}

public interface ILicenseDiagnostics
{
    string GetDiagnostics();
}

public interface ILicenseLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception exception);
}

public interface ILicenseService
{
    LicenseInfo GetLicense();
    bool IsFeatureEnabled(string featureKey);
    /// <summary>
    /// Returns success as a bool and puts a readable result in message, so callers can show text on
    /// both success and failure.
    /// </summary>
    bool Activate(string licenseKey, out string message);
}

public interface IOnlineLicenseService
{
    bool IsOnlineEngaged { get; }
    OnlineLicenseStatus GetOnlineStatus();
    bool Deactivate(out string message);
    bool Validate(out string message);
    string PurchaseUrl { get; }
    string MachineId { get; }
}

public enum LicenseStatus { Unknown, Valid, Expired, Invalid, Trial }
