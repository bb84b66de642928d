using System;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.Licensing;
using ConduitRouteIQ.Core.Licensing.QuareNex;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.App;

/// <summary>
/// The one licence check in front of every model-changing command: the EULA is accepted once,
/// then the command runs only while the licence (trial, offline key or online activation)
/// enables the feature; otherwise the user is told why.
/// </summary>
internal static class LicenseGate
{
    private static readonly object Sync = new object();
    private static ILicenseService _service;

    /// <summary>The add-in's licence service, created on first use.</summary>
    internal static ILicenseService Service
    {
        get
        {
            lock (Sync)
            {
                if (_service == null)
                {
                    var log = new RunLoggerLicenseLog();
                    _service = new CompositeLicenseService(new TrialLicenseService(log), new QuareNexLicenseClient(log));
                }
                return _service;
            }
        }
        set { lock (Sync) _service = value; }
    }

    /// <summary>Where the EULA acceptance is kept; null = the user's default store.</summary>
    internal static EulaAcceptanceStore Eula { get; set; }

    public static bool Ensure(string featureKey, string title)
    {
        try
        {
            if (!EnsureEulaAccepted(title)) return false;

            ILicenseService service = Service;
            if (service.IsFeatureEnabled(featureKey)) return true;

            LicenseInfo info = service.GetLicense();
            RunLogger.Warn("[License] " + title + " refused: " + info?.Message);
            TaskDialog.Show(title, (info?.Message ?? "ConduitRouteIQ is not licensed.")
                + "\n\nOpen License on the ConduitRouteIQ tab to enter a license key.");
            return false;
        }
        catch (Exception ex)
        {
            RunLogger.Error("[License] check failed", ex);
            TaskDialog.Show(title, "The license could not be checked.\n\n" + ex.Message);
            return false;
        }
    }

    private static bool EnsureEulaAccepted(string title)
    {
        EulaAcceptanceStore store = Eula ?? new EulaAcceptanceStore(new RunLoggerLicenseLog());
        if (store.IsAccepted()) return true;

        var dialog = new TaskDialog(title)
        {
            MainInstruction = "Accept the ConduitRouteIQ license agreement?",
            MainContent = CanonicalEula.DisplayText,
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.No,
        };
        if (dialog.Show() != TaskDialogResult.Yes) return false;
        return store.RecordAcceptance();
    }

    /// <summary>Licence messages go to the session log.</summary>
    private sealed class RunLoggerLicenseLog : ILicenseLog
    {
        public void Info(string message) => RunLogger.Info(message);
        public void Warn(string message) => RunLogger.Warn(message);
        public void Error(string message, Exception exception) => RunLogger.Error(message, exception);
    }
}
