using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Services;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// Rolling Offset: join the free (open) ends of two PARALLEL straight conduits that face each
    /// other with one connecting conduit and two elbows at the same bend angle. The geometry comes
    /// from <see cref="RollingOffsetSolver"/>; placement and verification reuse Kick 90's helpers.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class RollingOffsetCommand : IExternalCommand
    {
        private const string Title = "Rolling Offset";

        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elements)
        {
            return BendToolRunner.Run(commandData, ref message, BendOperation.RollingOffset);
        }

        /// <summary>
        /// Builds one rolling offset at <paramref name="angleDeg"/> (no angle fallback), with optional
        /// parameter transfer. Commits exactly ONE <c>TransactionGroup</c>; a pair that cannot be
        /// built commits NOTHING and reports why.
        /// </summary>
        internal static Result RunCore(Document doc, Conduit c1, Conduit c2, double angleDeg,
            BendToolReport report, ParamTransferContext transfer)
        {
            if (report == null) report = new BendToolReport();
            // Captured BEFORE the group opens.
            var capture = transfer != null ? transfer.Capture(doc, c1, c2) : null;

            string transferSummary = null;
            try
            {
                double diameter;
                Connector free1, far1, free2, far2;
                if (!Kick90Command.CheckPair(doc, c1, c2, Title, report, out diameter, out free1, out far1, out free2, out far2))
                    return Result.Cancelled;

                var sol = RollingOffsetSolver.Solve(new RollingOffsetInput(
                    Kick90Command.ToVec3(far1.Origin), Kick90Command.ToVec3(free1.Origin),
                    Kick90Command.ToVec3(far2.Origin), Kick90Command.ToVec3(free2.Origin), angleDeg));
                if (!sol.Ok)
                {
                    RunLogger.Info("[RollingOffset] refused: " + sol.Status + " — " + sol.Message);
                    report.Show(Title, sol.Message);
                    return Result.Cancelled;
                }

                ElementId levelId = c1.ReferenceLevel != null ? c1.ReferenceLevel.Id : c1.LevelId;

                using (var txg = new TransactionGroup(doc, Title))
                {
                    txg.Start();

                    string verr;
                    Conduit connecting;
                    FamilyInstance e1, e2;
                    if (!Kick90Command.TryPlaceAndVerify(doc, c1, c2, far1.Origin, far2.Origin,
                        Kick90Command.ToXyz(sol.Elbow1), Kick90Command.ToXyz(sol.Elbow2),
                        levelId, diameter, angleDeg, angleDeg, "Create rolling offset",
                        out verr, out connecting, out e1, out e2))
                    {
                        try { if (txg.GetStatus() == TransactionStatus.Started) txg.RollBack(); } catch { }
                        RunLogger.Info("[RollingOffset] FAILED: " + verr + "; originals restored.");
                        report.Show(Title, string.Format(
                            "The rolling offset could not be placed at {0:0.##}° ({1}), so nothing was changed.",
                            angleDeg, verr));
                        return Result.Failed;
                    }

                    if (transfer != null)
                    {
                        var tr = transfer.Apply(doc, c1, c2, capture, connecting, new List<FamilyInstance> { e1, e2 });
                        if (tr.CancelPair)
                        {
                            try { if (txg.GetStatus() == TransactionStatus.Started) txg.RollBack(); } catch { }
                            report.Show(Title, "The pair was cancelled during parameter transfer, so nothing was changed for this pair.");
                            return Result.Cancelled;
                        }
                        transferSummary = ParamTransferContext.PairSummary(tr);
                    }

                    txg.Assimilate();
                    RunLogger.Info(string.Format(
                        "[RollingOffset] OK: {0:0.##}° elbows, offset={1:0.###}ft, connecting={2:0.###}ft",
                        angleDeg, sol.OffsetFeet, sol.ConnectingLengthFeet));
                    string msg = string.Format(
                        "Rolling offset created.\n\nBend angle: {0:0.##}° at both elbows\n"
                        + "Offset: {1}\nConnecting conduit: {2}\n"
                        + "1 connecting conduit, 2 elbows.",
                        angleDeg, Kick90Command.FeetText(sol.OffsetFeet), Kick90Command.FeetText(sol.ConnectingLengthFeet));
                    if (!string.IsNullOrEmpty(transferSummary)) msg += "\n\n" + transferSummary;
                    report.Show(Title, msg);
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                RunLogger.Error("Rolling Offset failed", ex);
                report.Show(Title, "The command failed and nothing was changed.\n\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
