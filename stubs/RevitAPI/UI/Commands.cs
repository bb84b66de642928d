// Stand-in for Autodesk Revit's API (RevitAPIUI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>What a command is given: the session.</summary>
    public partial class ExternalCommandData
    {
        /// <summary>Stand-in only: the host (or a test) makes it.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    /// <summary>
    /// Stand-in only: runs a command the way Revit does. A ReadOnly command may not start transactions;
    /// transactions the command leaves open are rolled back; when the command fails, is cancelled
    /// (also by an uncaught OperationCanceledException) or throws, everything it changed is undone.
    /// </summary>
    public static class ExternalCommandRunner
    {
        public static Result Run(IExternalCommand command, ExternalCommandData data, ElementSet elements,
            out string message, out Exception error)
        {
            message = "";
            error = null;
            var doc = data?.Application?.ActiveUIDocument?.Document;
            var mode = command.GetType().GetCustomAttributes(typeof(TransactionAttribute), true)
                .Cast<TransactionAttribute>().FirstOrDefault()?.Mode ?? TransactionMode.Manual;
            var before = doc != null ? ModelSnapshot.Take(doc) : null;
            Result result;
            if (doc != null) doc.InReadOnlyCommand = mode == TransactionMode.ReadOnly;
            try
            {
                result = command.Execute(data, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                result = Result.Cancelled;
            }
            catch (Exception ex)
            {
                error = ex;
                result = Result.Failed;
            }
            finally
            {
                if (doc != null) doc.InReadOnlyCommand = false;
            }
            if (doc != null)
            {
                doc.RollBackOpenScopes();
                if (result != Result.Succeeded)
                {
                    before.Restore();
                    doc.RaiseChanged();
                }
            }
            return result;
        }
    }
}
