using Autodesk.Revit.UI;
using ConduitRouteIQ.UI;
using Velrato.Shared.UI;

namespace ConduitRouteIQ.App;

/// <summary>The add-in's start (named in ConduitRouteIQ.addin): builds the ribbon and gives the
/// shared dialogs their owner window.</summary>
public class ConduitRouteIQApplication : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        IqUiContext.Current = new IqHostContext(new RevitWindow(application.MainWindowHandle), "ConduitRouteIQ");
        RibbonBuilder.Build(application);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        IqUiContext.Current = null;
        return Result.Succeeded;
    }
}
