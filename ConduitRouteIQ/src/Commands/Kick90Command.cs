using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using ConduitRouteIQ.Services;

using Vec3 = ConduitRouteIQ.Core.ZoneRouting.Vec3;

namespace ConduitRouteIQ.Commands
{
    /// <summary>
    /// Kick 90: join the free (open) ends of two selected straight conduits with one
    /// connecting conduit and two elbows: the kick angle on one conduit's corner and 90° on
    /// the other. Which conduit kicks is chosen AUTOMATICALLY by the solver. Every candidate
    /// is built & verified inside its own transaction before it is kept; if Revit can't
    /// connect the fittings we roll back and retry the next candidate.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class Kick90Command : IExternalCommand
    {
        private const string Title = "Kick 90";
        /// <summary>
        /// 0.001 ft is about 0.012 in. A connector farther than this from a corner is not treated
        /// as sitting on it.
        /// </summary>
        private const double JoinTolFeet = 0.001;       // joint endpoints / fitting connection
        /// <summary>
        /// 1/64 inch expressed in feet: 1 / 64 / 12 = 0.0013020833 ft. Diameters within this are
        /// treated as the same size.
        /// </summary>
        private const double SizeTolFeet = 0.0013020833333333333; // 1/64 inch diameter compare
        private const double AngleVerifyTolDeg = 1.0;   // placed deflection vs expected

        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elements)
        {
            return BendToolRunner.Run(commandData, ref message, BendOperation.Kick90);
        }

        /// <summary>
        /// A fixed kick angle (or, when <paramref name="allowFallback"/> is true, the
        /// fallback kick angles tried in order), without parameter transfer.
        /// </summary>
        internal static Result RunCore(Document doc, Autodesk.Revit.DB.Electrical.Conduit c1,
            Autodesk.Revit.DB.Electrical.Conduit c2, double angleDeg, bool allowFallback)
        {
            return RunCore(doc, c1, c2, angleDeg, allowFallback, null, null);
        }

        /// <summary>Overload that records to a <see cref="BendToolReport"/>.</summary>
        internal static Result RunCore(Document doc, Autodesk.Revit.DB.Electrical.Conduit c1,
            Autodesk.Revit.DB.Electrical.Conduit c2, double angleDeg, bool allowFallback,
            BendToolReport report)
        {
            return RunCore(doc, c1, c2, angleDeg, allowFallback, report, null);
        }

        /// <summary>
        /// Internal overload with optional parameter transfer. Commits exactly ONE
        /// <c>TransactionGroup</c>: candidate placement (failed candidates are rolled back by
        /// their own <c>Transaction</c>) and parameter transfer — so Ctrl+Z undoes the whole
        /// command call cleanly. An unplaceable pair commits NOTHING.
        /// </summary>
        internal static Result RunCore(Document doc, Autodesk.Revit.DB.Electrical.Conduit c1,
            Autodesk.Revit.DB.Electrical.Conduit c2, double angleDeg, bool allowFallback,
            BendToolReport report, ParamTransferContext transfer)
        {
            // A default report keeps every Show call below valid when the caller passes none.
            if (report == null) report = new BendToolReport();
            // Captured BEFORE the group opens.
            var capture = transfer != null ? transfer.Capture(doc, c1, c2) : null;

            string transferSummary = null;
            try
            {
                double diameter;
                Connector free1, far1, free2, far2;
                if (!CheckPair(doc, c1, c2, Title, report, out diameter, out free1, out far1, out free2, out far2))
                    return Result.Cancelled;

                // The connecting conduit uses the first conduit's reference level, falling back to
                // its LevelId when that is null.
                ElementId levelId = c1.ReferenceLevel != null ? c1.ReferenceLevel.Id : c1.LevelId;
                Vec3 farA = ToVec3(far1.Origin), free1P = ToVec3(free1.Origin);
                Vec3 farB = ToVec3(far2.Origin), free2P = ToVec3(free2.Origin);
                // Far-end origins are read once, before any candidate edits, so every candidate is
                // built from the original fixed ends.
                XYZ anchorFarA = far1.Origin, anchorFarB = far2.Origin;

                var candidateAngles = allowFallback
                    ? Kick90Solver.FallbackOrder(angleDeg, BendOperationSettings.Kick90IncrementDeg)
                    : new List<double> { angleDeg };
                RunLogger.Info(string.Format(
                    "[Kick90] requested {0:0.##}° ({1}); {2} candidate angle(s)",
                    angleDeg,
                    allowFallback ? "5° increments, fallback enabled" : "Any angle, exact",
                    candidateAngles.Count));

                // ONE group = Ctrl+Z-atomic. Inner placement transactions roll their own
                // failed attempts back.
                using (var txg = new TransactionGroup(doc, Title))
                {
                    txg.Start();

                    Kick90Solution chosen = null;
                    double chosenAngle = 0;
                    Conduit placedConnecting = null;
                    FamilyInstance placedElbow1 = null, placedElbow2 = null;
                    // Angles are tried in the listed order, and within an angle the candidates are
                    // tried in the solver's order. The first one that places and verifies ends
                    // both loops.
                    foreach (double a in candidateAngles)
                    {
                        var candidates = Kick90Solver.EnumerateCandidates(new Kick90Input(
                            farA, free1P, farB, free2P, a, KickDirection.Auto));
                        if (candidates.Count == 0)
                        {
                            RunLogger.Info(string.Format(
                                "[Kick90] angle {0:0.##}°: no valid geometry candidate", a));
                            continue;
                        }

                        int cnum = 0;
                        foreach (var cand in candidates)
                        {
                            cnum++;
                            string verr;
                            Conduit conn;
                            FamilyInstance e1, e2;
                            if (TryPlaceAndVerify(doc, c1, c2,
                                anchorFarA, anchorFarB,
                                ToXyz(cand.Elbow1), ToXyz(cand.Elbow2),
                                levelId, diameter,
                                cand.KickConduit == 1 ? a : 90.0, cand.KickConduit == 1 ? 90.0 : a, "Create kick 90",
                                out verr, out conn, out e1, out e2))
                            {
                                chosen = cand; chosenAngle = a;
                                placedConnecting = conn; placedElbow1 = e1; placedElbow2 = e2;
                                RunLogger.Info(string.Format(
                                    "[Kick90] angle {0:0.##}° candidate {1}/{2}: PLACED "
                                    + "(kick on conduit {3}, dir={4}, connecting={5:0.###}ft, "
                                    + "move={6:0.###}ft)",
                                    a, cnum, candidates.Count, cand.KickConduit,
                                    cand.ChosenDirection, cand.ConnectingLengthFeet,
                                    cand.TotalMovementFeet));
                                break;
                            }
                            RunLogger.Info(string.Format(
                                "[Kick90] angle {0:0.##}° candidate {1}/{2} (kick {3}, "
                                + "dir={4}, connecting={5:0.###}ft): not placeable — {6} "
                                + "(rolled back)",
                                a, cnum, candidates.Count, cand.KickConduit,
                                cand.ChosenDirection, cand.ConnectingLengthFeet, verr));
                        }
                        // The outer loop also stops once a candidate is placed, so later angles
                        // are never tried.
                        if (chosen != null) break;
                    }

                    if (chosen == null)
                    {
                        // No candidate committed, so rolling back the group leaves the model as it
                        // was. A failure in the rollback itself is ignored so the report still
                        // shows.
                        try { if (txg.GetStatus() == TransactionStatus.Started) txg.RollBack(); } catch { }
                        RunLogger.Info("[Kick90] FAILED: no candidate angle could be placed; originals restored.");
                        report.Show(Title, allowFallback
                            ? string.Format("The kick 90 could not be placed at {0:0.##}° or any 5° angle from 5° to 85°, so nothing was changed. The conduits are likely too close for the fittings to fit, or an end is occupied.", angleDeg)
                            : string.Format("The kick 90 could not be placed at {0:0.##}°, so nothing was changed. The conduits are likely too close for the fittings to fit at that angle. Try the 5° increments mode to auto-pick a placeable angle.", angleDeg));
                        return Result.Failed;
                    }

                    if (transfer != null)
                    {
                        var elbows = new List<FamilyInstance> { placedElbow1, placedElbow2 };
                        // Elbows are passed in corner order: the e1 elbow, then the e2 elbow.
                        var tr = transfer.Apply(doc, c1, c2, capture, placedConnecting, elbows);
                        if (tr.CancelPair)
                        {
                            // Cancelling in transfer also discards the candidate that was already
                            // placed and committed inside this group.
                            try { if (txg.GetStatus() == TransactionStatus.Started) txg.RollBack(); } catch { }
                            report.Show(Title, "The pair was cancelled during parameter transfer, so nothing was changed for this pair.");
                            return Result.Cancelled;
                        }
                        transferSummary = ParamTransferContext.PairSummary(tr);
                    }

                    // Assimilate merges the committed placement transaction and the transfer into
                    // one undo step. Failed candidates were already rolled back, so they leave
                    // nothing to merge.
                    txg.Assimilate();
                    // The tolerance absorbs floating-point noise: a candidate angle equal to the
                    // request is not reported as a deviation.
                    bool deviated = Math.Abs(chosenAngle - angleDeg) > 1e-9;
                    RunLogger.Info(string.Format(
                        "[Kick90] OK: requested {0:0.##}°, created {1:0.##}° on conduit {2}, 90° on the other, connecting={3:0.###}ft, dir={4}",
                        angleDeg, chosenAngle, chosen.KickConduit, chosen.ConnectingLengthFeet, chosen.ChosenDirection));
                    string detail = deviated
                        ? string.Format("Requested {0:0.##}°; created {1:0.##}° because closer angles could not be placed.", angleDeg, chosenAngle)
                        : string.Format("Kick angle: {0:0.##}°", chosenAngle);
                    string msg = string.Format(
                        "Kick 90 created.\n\n{0}\n"
                        + "Other elbow: 90°\n"
                        + "Kick on the {1} selected conduit\nConnecting conduit: {2}\n"
                        + "1 connecting conduit, 1 kick elbow, 1 ninety elbow.",
                        detail,
                        chosen.KickConduit == 1 ? "first" : "second",
                        FeetText(chosen.ConnectingLengthFeet));
                    if (!string.IsNullOrEmpty(transferSummary)) msg += "\n\n" + transferSummary;
                    report.Show(Title, msg);
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                // An exception inside the group skips Assimilate, and disposing a started group
                // rolls back everything placed in it.
                RunLogger.Error("Kick 90 failed", ex);
                report.Show(Title, "The command failed and nothing was changed.\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Checks shared with Rolling Offset: both conduits straight and the same size, a free end on
        /// each, and a Bend fitting on the first conduit's type. Reports why under
        /// <paramref name="title"/> and returns false when the pair cannot be joined.
        /// </summary>
        internal static bool CheckPair(Document doc, Conduit c1, Conduit c2, string title, BendToolReport report,
            out double diameter, out Connector free1, out Connector far1, out Connector free2, out Connector far2)
        {
            diameter = 0;
            free1 = far1 = free2 = far2 = null;
            string why;
            // Evaluation short-circuits, so why describes whichever conduit failed first.
            if (!IsStraight(c1, out why) || !IsStraight(c2, out why))
            {
                report.Show(title, title + " needs two straight conduits.\n\n" + why);
                return false;
            }

            // Both conduits must be the same size — otherwise the shifted endpoints and
            // fittings can't line up.
            double d1 = GetDiameterFeet(c1), d2 = GetDiameterFeet(c2);
            // When the first conduit's diameter can't be read, the second's is used. When neither
            // can, diameter stays 0 and SetDiameter leaves the connecting conduit at its type
            // default. The size check runs only when both diameters are readable.
            diameter = d1 > 0 ? d1 : d2;
            if (d1 > 0 && d2 > 0 && Math.Abs(d1 - d2) > SizeTolFeet)
            {
                report.Show(title, "The two conduits are different sizes (" + InchText(d1)
                    + " and " + InchText(d2) + "). " + title + " joins two conduits of the "
                    + "same size — select matching conduits.");
                return false;
            }

            if (!ResolveFreeEndPair(c1, c2, out free1, out far1, out free2, out far2, out why))
            {
                report.Show(title, why);
                return false;
            }

            // The elbows come from the first conduit's type Bend fitting.
            var typeEl1 = doc.GetElement(c1.GetTypeId()) as ConduitType;
            if (typeEl1 == null) { report.Show(title, "Could not resolve the conduit type of the first conduit."); return false; }
            var type1 = ConduitTypeFittingReader.Read(typeEl1);
            if (type1 == null || !type1.BendAssigned)
            {
                report.Show(title,
                    "The conduit type \"" + SafeName(typeEl1)
                    + "\" has no Bend fitting assigned, so the " + title.ToLowerInvariant() + " elbows cannot be created.\n\n"
                    + "Assign a conduit elbow family to the type's Bend setting, then run " + title + " again.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Move the two free ends into place, draw the connecting conduit, then create and
        /// verify the two elbow fittings. Everything here is wrapped in ONE Transaction that
        /// is committed only when Revit actually connected both elbows; anything that fails
        /// rolls back completely. Also verifies each placed fitting is connected to both
        /// conduits at its corner and that its deflection matches the expected angle.
        /// </summary>
        /// <param name="c1">The original first conduit (its end moves first).</param>
        /// <param name="c2">The original second conduit (its end moves second).</param>
        /// <param name="farA">The first conduit's other end, which stays put.</param>
        /// <param name="farB">The second conduit's other end, which stays put.</param>
        /// <param name="e1">First elbow corner.</param>
        /// <param name="e2">Second elbow corner.</param>
        /// <param name="levelId">Level the connecting conduit is drawn on.</param>
        /// <param name="diameterFeet">Diameter to match on the connecting conduit.</param>
        /// <param name="firstAngle">Expected deflection at the first corner (<paramref name="e1"/>).</param>
        /// <param name="secondAngle">Expected deflection at the second corner (<paramref name="e2"/>).</param>
        /// <param name="transactionName">Name of the placement transaction.</param>
        /// <returns>True when Revit accepted all geometry, fittings and connections.</returns>
        internal static bool TryPlaceAndVerify(Document doc,
            Autodesk.Revit.DB.Electrical.Conduit c1, Autodesk.Revit.DB.Electrical.Conduit c2,
            XYZ farA, XYZ farB, XYZ e1, XYZ e2,
            ElementId levelId, double diameterFeet, double firstAngle, double secondAngle, string transactionName,
            out string why, out Conduit placedConnecting,
            out FamilyInstance placedElbow1, out FamilyInstance placedElbow2)
        {
            why = null;
            placedConnecting = null;
            placedElbow1 = null;
            placedElbow2 = null;
            using (var tr = new Transaction(doc, transactionName))
            {
                tr.Start();

                // The ends are moved and the model regenerated first, so the conduit connectors
                // sit at e1 and e2 before FindConnectorAt searches for them within JoinTolFeet.
                if (!MoveFreeEnd(c1, farA, e1) || !MoveFreeEnd(c2, farB, e2))
                {
                    why = "could not adjust the conduit ends";
                    try { tr.RollBack(); } catch { }
                    return false;
                }
                doc.Regenerate();

                // Drawn from e1 to e2, so its ends coincide with the two corners where the elbows
                // are created.
                Conduit connecting = Conduit.Create(doc, c1.GetTypeId(), e1, e2, levelId);
                if (connecting == null)
                {
                    why = "connecting conduit could not be created";
                    try { tr.RollBack(); } catch { }
                    return false;
                }
                // The diameter is set before the fittings exist, so NewElbowFitting sees matching
                // sizes on both conduits at each corner.
                SetDiameter(connecting, diameterFeet);
                doc.Regenerate();

                FamilyInstance f1, f2;
                // The first elbow joins c1 to the connecting conduit at e1, and the second joins
                // the connecting conduit to c2 at e2. This matches the firstAngle and secondAngle
                // order.
                if (!TryCreateElbow(doc, c1, connecting, e1, out f1))
                {
                    why = "first elbow could not be placed (insufficient fitting space or unsupported angle)";
                    try { tr.RollBack(); } catch { }
                    return false;
                }
                // Regenerate so the model reflects the first fitting before the second corner's
                // connectors are looked up.
                doc.Regenerate();
                if (!TryCreateElbow(doc, connecting, c2, e2, out f2))
                {
                    why = "second elbow could not be placed (insufficient fitting space or unsupported angle)";
                    try { tr.RollBack(); } catch { }
                    return false;
                }
                doc.Regenerate();

                // A fitting can be created without being joined to both conduits. Each fitting's
                // connector references are checked against both expected conduits.
                if (!ConnectsBoth(f1, c1, connecting) || !ConnectsBoth(f2, connecting, c2))
                {
                    why = "not physically connected";
                    try { tr.RollBack(); } catch { }
                    return false;
                }

                // Each corner must read its expected deflection (Kick 90: the kicked conduit's corner the kick angle, the other 90°).
                double d1 = ElbowDeflectionDeg(f1), d2 = ElbowDeflectionDeg(f2);
                // The IsNaN checks are required: any comparison with NaN is false, so without them
                // an unmeasurable fitting would slip past the tolerance test and be committed.
                if (double.IsNaN(d1) || double.IsNaN(d2)
                    || Math.Abs(d1 - firstAngle) > AngleVerifyTolDeg
                    || Math.Abs(d2 - secondAngle) > AngleVerifyTolDeg)
                {
                    why = string.Format(
                        "placed angles {0:0.##}°/{1:0.##}° != expected {2:0.##}°/{3:0.##}°",
                        d1, d2, firstAngle, secondAngle);
                    try { tr.RollBack(); } catch { }
                    return false;
                }

                // Commit can still fail when Revit's failure handling rejects the result. The
                // status check avoids rolling back a transaction that is no longer started.
                if (tr.Commit() != TransactionStatus.Committed)
                {
                    why = "commit failed (Revit rolled back)";
                    try { if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack(); } catch { }
                    return false;
                }
                placedConnecting = connecting;
                placedElbow1 = f1;
                placedElbow2 = f2;
                return true;
            }
        }

        /// <summary>
        /// Resolve each chosen conduit into its AVAILABLE end and its own fixed end. Considers
        /// every available end on each conduit and picks the pair whose outward directions
        /// face each other most (lowest dot product), tie-broken by the distance between them.
        /// </summary>
        /// <param name="c1">First conduit.</param>
        /// <param name="c2">Second conduit.</param>
        /// <param name="free1">The chosen free end of <paramref name="c1"/>.</param>
        /// <param name="far1">The opposite (fixed) end of <paramref name="c1"/>.</param>
        /// <param name="free2">The chosen free end of <paramref name="c2"/>.</param>
        /// <param name="far2">The opposite (fixed) end of <paramref name="c2"/>.</param>
        /// <param name="why">Why there were no usable free ends, when none exist.</param>
        /// <returns>True when both conduits have at least one available end to build the elbows at.</returns>
        private static bool ResolveFreeEndPair(
            Conduit c1, Conduit c2,
            out Connector free1, out Connector far1,
            out Connector free2, out Connector far2,
            out string why)
        {
            free1 = far1 = free2 = far2 = null;
            why = null;

            var ends1 = EndConnectors(c1);
            var ends2 = EndConnectors(c2);
            // A conduit with fewer than two end connectors has no free/far pair to split, so it is
            // rejected before ends are scored.
            if (ends1.Count < 2 || ends2.Count < 2)
            {
                why = "A selected conduit does not have two end connectors.";
                return false;
            }

            var availableAEnds = ends1.Where(IsAvailable).ToList();
            var availableBEnds = ends2.Where(IsAvailable).ToList();

            if (availableAEnds.Count == 0)
            {
                why = "The first conduit has no available (unconnected) end. Both of its ends are already connected.";
                return false;
            }
            if (availableBEnds.Count == 0)
            {
                why = "The second conduit has no available (unconnected) end. Both of its ends are already connected.";
                return false;
            }

            // Starting at MaxValue means the first scored pair is always accepted, so free1 and
            // free2 are set whenever both lists are non-empty.
            double bestScore = double.MaxValue;
            foreach (var ea in availableAEnds)
            {
                foreach (var eb in availableBEnds)
                {
                    XYZ outA = OutDir(ea);
                    XYZ outB = OutDir(eb);
                    // A connector with no readable direction scores 0, the same as a perpendicular
                    // pair, so it is neither favoured nor excluded.
                    double dot = outA != null && outB != null ? outA.DotProduct(outB) : 0;
                    double dist = ea.Origin.DistanceTo(eb.Origin);
                    // The dot product ranges from -1 (ends facing each other) to 1, so the
                    // distance term only breaks near-ties. For example, 50 ft adds 0.005, which
                    // outweighs a dot difference only when that difference is smaller than 0.005.
                    double score = dot + 0.0001 * dist;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        free1 = ea;
                        free2 = eb;
                    }
                }
            }

            // The opposite (non-free) end stays put.
            far1 = Opposite(ends1, free1);
            far2 = Opposite(ends2, free2);
            if (far1 == null || far2 == null)
            {
                why = "Could not resolve the opposite end of a selected conduit.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The pair check requires at least two end connectors. This returns the first one that is
        /// a different object from the free end, found by reference, which works because free ends
        /// are taken from this same list.
        /// </summary>
        private static Connector Opposite(List<Connector> ends, Connector end)
        {
            foreach (var c in ends)
                if (!ReferenceEquals(c, end)) return c;
            return null;
        }

        /// <summary>True when the connector has no other connection (a valid free end).</summary>
        private static bool IsAvailable(Connector c)
        {
            // A connector whose state cannot be read counts as occupied, so it is never chosen as
            // a free end.
            try { return !c.IsConnected; }
            catch { return false; }
        }

        /// <summary>
        /// Move a conduit's free end to <paramref name="newFreePoint"/>, keeping
        /// <paramref name="farPoint"/> as the other end, by redefining its line.
        /// </summary>
        private static bool MoveFreeEnd(Autodesk.Revit.DB.Electrical.Conduit conduit, XYZ farPoint, XYZ newFreePoint)
        {
            try
            {
                var lc = conduit.Location as LocationCurve;
                if (lc == null) return false;
                // Line.CreateBound throws when the two points are closer than Revit's short-curve
                // tolerance. That is caught below and reported as false.
                lc.Curve = Line.CreateBound(farPoint, newFreePoint);
                return true;
            }
            catch (Exception ex)
            {
                ConduitRouteIQ.Services.RunLogger.Warn("MoveFreeEnd failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Create an elbow joining two conduits at their shared corner.</summary>
        private static bool TryCreateElbow(Document doc, Autodesk.Revit.DB.Electrical.Conduit a,
            Autodesk.Revit.DB.Electrical.Conduit b, XYZ corner, out FamilyInstance fitting)
        {
            fitting = null;
            var c1 = FindConnectorAt(a, corner);
            var c2 = FindConnectorAt(b, corner);
            if (c1 == null || c2 == null)
            {
                ConduitRouteIQ.Services.RunLogger.Warn("TryCreateElbow: connector not found at " + corner?.ToString());
                return false;
            }
            try
            {
                fitting = doc.Create.NewElbowFitting(c1, c2);
                return fitting != null;
            }
            catch (Exception ex)
            {
                ConduitRouteIQ.Services.RunLogger.Warn("NewElbowFitting threw: " + ex.Message);
                return false;
            }
        }

        /// <summary>End connector of a conduit closest to the given point, within tolerance.</summary>
        private static Connector FindConnectorAt(Autodesk.Revit.DB.Electrical.Conduit conduit, XYZ point)
        {
            Connector best = null;
            double tol = JoinTolFeet;
            foreach (var c in EndConnectors(conduit))
            {
                double d = c.Origin.DistanceTo(point);
                // The tolerance shrinks to each accepted distance, so the closest end within 0.001
                // ft wins. On an exact tie the first connector found is kept.
                if (d <= tol) { tol = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// True when the fitting is PHYSICALLY CONNECTED to BOTH conduits. A fitting placed
        /// at the right corner but not joined (failed connection) returns false. Inspects the
        /// fitting's own connector references.
        /// </summary>
        private static bool ConnectsBoth(FamilyInstance fitting,
            Autodesk.Revit.DB.Electrical.Conduit a, Autodesk.Revit.DB.Electrical.Conduit b)
        {
            if (fitting == null) return false;
            var owners = new HashSet<long>();
            try
            {
                var cm = fitting.MEPModel != null ? fitting.MEPModel.ConnectorManager : null;
                if (cm == null) return false;
                foreach (Connector fc in cm.Connectors)
                {
                    if (fc == null) continue;
                    foreach (Connector r in fc.AllRefs)
                    {
                        // Only other elements count as connections. References back to the fitting
                        // itself are skipped.
                        if (r != null && r.Owner != null && r.Owner.Id != fitting.Id)
                            owners.Add(r.Owner.Id.Value);
                    }
                }
            }
            catch { return false; }
            return owners.Contains(a.Id.Value) && owners.Contains(b.Id.Value);
        }

        /// <summary>
        /// The fitting's deflection at the corner: 180° minus the angle between the
        /// directions of its two end connectors. NaN when it can't be measured.
        /// </summary>
        private static double ElbowDeflectionDeg(FamilyInstance fitting)
        {
            if (fitting == null) return double.NaN;
            try
            {
                var cm = fitting.MEPModel != null ? fitting.MEPModel.ConnectorManager : null;
                if (cm == null) return double.NaN;
                // Collect the two end connectors' directions.
                var dirs = new List<XYZ>();
                foreach (Connector fc in cm.Connectors)
                {
                    if (fc == null || fc.ConnectorType != ConnectorType.End) continue;
                    XYZ d = fc.CoordinateSystem != null ? fc.CoordinateSystem.BasisZ : null;
                    if (d != null && d.GetLength() > 1e-9) dirs.Add(d.Normalize());
                }
                // Anything other than exactly two End connectors cannot be measured. The NaN
                // result makes verification fail, so the candidate is rolled back.
                if (dirs.Count != 2) return double.NaN;
                // AngleTo returns 0..π radians. Connectors pointing straight apart measure 180°,
                // which gives 0° deflection. Perpendicular connectors give 90°, and a 30° kick
                // measures 150° between them.
                double between = dirs[0].AngleTo(dirs[1]) * 180.0 / Math.PI; // 0..180
                return 180.0 - between; // deflection at the corner
            }
            catch { return double.NaN; }
        }

        // -------------------------------------------------------------- helpers

        private sealed class ConduitSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) { return elem is Autodesk.Revit.DB.Electrical.Conduit; }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }

        private static bool IsStraight(Autodesk.Revit.DB.Electrical.Conduit c, out string why)
        {
            why = null;
            var lc = c.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line))
            {
                why = "One of the selected conduits is not a straight segment.";
                return false;
            }
            return true;
        }

        private static List<Connector> EndConnectors(Autodesk.Revit.DB.Electrical.Conduit c)
        {
            var result = new List<Connector>();
            try
            {
                var cm = c.ConnectorManager;
                if (cm == null) return result;
                foreach (Connector cn in cm.Connectors)
                    if (cn != null && cn.ConnectorType == ConnectorType.End) result.Add(cn);
            }
            catch (Exception ex)
            {
                ConduitRouteIQ.Services.RunLogger.Warn("EndConnectors failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>A conduit end's outward (pointing away from the run) direction, or null.</summary>
        private static XYZ OutDir(Connector c)
        {
            try
            {
                var cs = c.CoordinateSystem;
                var dir = cs != null ? cs.BasisZ : null;
                if (dir == null || dir.GetLength() < 1e-9) return null;
                return dir.Normalize();
            }
            catch { return null; }
        }

        /// <summary>Read the conduit's diameter parameter, or 0 when unavailable.</summary>
        private static double GetDiameterFeet(Autodesk.Revit.DB.Electrical.Conduit c)
        {
            try
            {
                Parameter p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (p != null) return p.AsDouble();
            }
            catch { }
            return 0;
        }

        private static void SetDiameter(Autodesk.Revit.DB.Electrical.Conduit conduit, double diameterFeet)
        {
            try
            {
                // A zero or negative diameter means the size was unreadable. The new conduit then
                // keeps its type's default size.
                if (diameterFeet <= 0) return;
                Parameter p = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (p != null && !p.IsReadOnly)
                    p.Set(diameterFeet);
            }
            catch (Exception ex)
            {
                ConduitRouteIQ.Services.RunLogger.Warn("SetDiameter failed: " + ex.Message);
            }
        }

        private static string SafeName(Element e)
        {
            try { return e != null ? e.Name : "(unknown)"; }
            catch { return "(unknown)"; }
        }

        internal static string FeetText(double feet)
        {
            double inches = feet * 12.0;
            // For example, 2.5 ft gives "2.5 ft (30 in)".
            return feet.ToString("0.###") + " ft (" + inches.ToString("0.#") + " in)";
        }

        private static string InchText(double feet)
        {
            // For example, 0.0625 ft gives "0.75 in".
            return (feet * 12.0).ToString("0.###") + " in";
        }

        /// <summary>XYZ to the shared zone math struct.</summary>
        internal static Vec3 ToVec3(XYZ p) { return new Vec3(p.X, p.Y, p.Z); }

        /// <summary>Zone math struct back to a Revit XYZ.</summary>
        internal static XYZ ToXyz(Vec3 v) { return new XYZ(v.X, v.Y, v.Z); }
    }
}
