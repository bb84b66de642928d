/*
 * Rebuilds one conduit run in a Revit document from a precomputed rebuild plan, and either leaves
 * the complete run in place or rolls everything back. Rebuild is the only public entry. It runs
 * preflight checks and computes build points through RunBuildGeometry before anything is written.
 * It then works through one transaction group in this order: create the segments, optionally
 * retarget the conduit type's Union fitting, place fittings one transaction per joint, restore the
 * Union fitting, then stamp and end-connect. The remaining verification passes follow, and any
 * failure rolls the group back. _runLabel is overwritten at the start of each Rebuild call and
 * read by the logging helpers. The two caller-owned dictionaries persist coupling resolutions
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Create-new-only rebuilder for conduit runs.
    ///
    /// Creates a fresh run inside one transaction group, connects it with
    /// explicit fittings at every planned segment boundary, verifies the
    /// result geometrically, and only then stamps identifier metadata. Any
    /// failure rolls the whole group back so Revit is never left with a
    /// half-built run.
    /// </summary>
    public sealed class ConduitRunRebuilder
    {
        private const double JoinTol = 0.001;               // ft (~0.012")
        /// <summary>
        /// Verification tolerances. The point tolerance applies per endpoint in VerifyBuildGeometry
        /// and to the takeoff invariant. The length tolerance applies to whole-segment length, and
        /// the angle tolerance (in degrees) to the takeoff invariant. The diameter tolerance (0.002
        /// ft, about 0.024 in) is used only in VerifyPostFittingGeometry.
        /// </summary>
        private const double VerifyPointTolFeet = 0.001;    // ft
        private const double VerifyLengthTolFeet = 0.001;   // ft
        private const double VerifyAngleTolDeg = 1.0;
        private const double VerifyDiameterTolFeet = 0.002; // ft

        // Human-readable run name for diagnostics only — carries zero decision
        // weight. Falls back to the run instance id (see Rebuild()).
        private string _runLabel;

        /// <summary>
        /// Target document. Every collector, transaction, regeneration and element creation in this
        /// class runs against it.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Passed through unchanged into every RunInstanceStamp by MakeStamp; nothing here
        /// interprets it.
        /// </summary>
        private readonly string _creationVersion;
        /// <summary>
        /// Keyed by recorded family/type. Both ResolveRunCouplingSymbol and the per-fitting loop
        /// read and write it, so a symbol resolved in one rebuild is reused by later ones. A stored
        /// null is treated as a miss.
        /// </summary>
        private readonly IDictionary<FittingTypeKey, FamilySymbol> _couplingCache;
        /// <summary>
        /// Only ever read here. A present key turns a missing coupling from MISSING_FITTING_TYPE
        /// into ACQUISITION_FAILED and attaches the stored reason to the message.
        /// </summary>
        private readonly IDictionary<FittingTypeKey, string> _couplingFailures;

        public ConduitRunRebuilder(Document doc, string creationVersion,
            IDictionary<FittingTypeKey, FamilySymbol> couplingCache = null,
            IDictionary<FittingTypeKey, string> couplingFailures = null)
        {
            // Only references are stored; nothing is read from the document until Rebuild runs.
            _doc = doc;
            _creationVersion = creationVersion;

            // Shared resolved physical-coupling symbol cache, owned by the
            // caller. May be null.
            _couplingCache = couplingCache;

            // Shared acquisition-failure reasons, owned by the caller alongside
            // couplingCache. Lets the rebuild distinguish "acquisition failed
            // with reason X" from "type is not loaded". May be null.
            _couplingFailures = couplingFailures;
        }

        /// <summary>
        /// True only for a coupling recorded as a source union that still
        /// carries its recorded family/type. Such a joint is realized by a real
        /// Union fitting of that recorded type; every other coupling stays on
        /// the direct-connect / generic fitting path.
        /// </summary>
        private static bool IsPhysicalCoupling(PlannedFitting pf)
        {
            if (pf == null || pf.Kind != FittingKind.Coupling) return false;
            // The null and kind checks above return before Source is touched. The result selects
            // the Union-slot path in Rebuild, decides which couplings feed
            // ResolveRunCouplingSymbol, and gates VerifyCouplingFidelity.
            TemplateFitting src = pf.Source;
            return src != null
                && src.IsSourceUnion
                && FittingFidelity.HasRecordedType(src.FamilyName, src.TypeName);
        }

        /// <summary>
        /// Returns an outcome on every path. Success becomes true only after every verification
        /// passes and the group is assimilated. On failure the group is rolled back before
        /// returning, so CreatedElementIds may still list ids of elements the rollback removed.
        /// connectEnds enables TryConnectEnds inside the finalize transaction.
        /// </summary>
        public RunRebuildOutcome Rebuild(RunRebuildPlan plan, ConduitRunTemplate template,
                                         string runInstanceId, bool connectEnds)
        {
            // Created first so that every early return, including preflight rejections, carries
            // the run instance id.
            var outcome = new RunRebuildOutcome { RunInstanceId = runInstanceId };

            // ----- run label ------------------------------------------------
            // Friendly name for diagnostics only; zero decision weight. Prefer
            // the template's name, falling back to the run instance id.
            _runLabel = (template != null && !string.IsNullOrEmpty(template.Name))
                ? template.Name : runInstanceId;

            // ----- preflight (nothing modified yet) ------------------------
            if (plan == null || !plan.CanBuild)
            {
                // Preflight errors use -1 as the index, unlike the segment- and joint-indexed
                // errors reported later; no transaction has been opened yet.
                outcome.Failures.Add(RunDiagnostic.Error("PLAN",
                    "The rebuild plan is not buildable.", -1));
                return outcome;
            }
            // A read-only document would fail at the first transaction, so it is rejected before
            // any geometry work.
            if (_doc.IsReadOnly)
            {
                outcome.Failures.Add(RunDiagnostic.Error("READONLY", "The document is read-only.", -1));
                return outcome;
            }

            // When the plan names a host type id that no longer exists, this is null and the
            // rebuild stops; ResolveConduitType does not fall back to another type in that case.
            ConduitType conduitType = ResolveConduitType(plan);
            if (conduitType == null)
            {
                outcome.Failures.Add(RunDiagnostic.Error("TYPE",
                    "Could not resolve a conduit type for the rebuild.", -1));
                return outcome;
            }
            // Level resolution falls back by elevation, so this is null only when the document has
            // no levels at all.
            Level level = ResolveLevel(plan);
            if (level == null)
            {
                outcome.Failures.Add(RunDiagnostic.Error("LEVEL",
                    "Could not resolve a level for the rebuild.", -1));
                return outcome;
            }

            // ----- compute true build points from the planned centerlines --
            // A too-short, near-parallel or wrong-side segment is rejected
            // here, before any transaction starts.
            var couplings = new List<BuildJoint>(plan.Fittings.Count);
            // One BuildJoint per planned fitting, in plan order, so bg.Joints[i] lines up with
            // plan.Fittings[i] in the fitting loop and in later diagnostics.
            foreach (PlannedFitting pf in plan.Fittings)
            {
                couplings.Add(new BuildJoint(
                    pf.AfterSegmentIndex,
                    isElbow: pf.Kind == FittingKind.Elbow,
                    hasSourceCoupling: IsPhysicalCoupling(pf)));
            }

            // Planned start/end points are passed to the geometry step. plannedDir keeps each
            // segment's unit start→end direction for connector selection, the reversal check and
            // diagnostics.
            var planBuildStarts = new List<Vec3>(plan.Segments.Count);
            var planBuildEnds = new List<Vec3>(plan.Segments.Count);
            Vec3[] plannedDir = new Vec3[plan.Segments.Count];
            for (int i = 0; i < plan.Segments.Count; i++)
            {
                planBuildStarts.Add(plan.Segments[i].Start);
                planBuildEnds.Add(plan.Segments[i].End);
                plannedDir[i] = (plan.Segments[i].End - plan.Segments[i].Start).Normalized();
            }

            // Compute returns adjusted BuildStart/BuildEnd per segment and a JointBuild per joint,
            // or rejects the plan when a segment would fall under MinSegmentFeet.
            BuildGeometryResult bg = RunBuildGeometry.Compute(
                planBuildStarts, planBuildEnds, couplings, RunTemplateTolerances.MinSegmentFeet);
            if (!bg.Ok)
            {
                // Geometrically rejected: nothing has been written yet. Report
                // which joint/segment failed and why.
                int aff = bg.Index;
                // bg.Index is used as the segment after which the failing joint sits. FindIndex
                // maps it back to a fitting position; with no match joint is -1, failedJoint stays
                // null and the log shows joint 0.
                int joint = plan.Fittings.FindIndex(
                    f => f.AfterSegmentIndex == aff);
                JointBuild failedJoint = (bg.Joints != null && joint >= 0 && joint < bg.Joints.Length)
                    ? bg.Joints[joint] : null;

                WriteJointDiag(
                    BuildDiag("DEGENERATE-REJECT", joint, aff, plan, failedJoint, plannedDir, null, null, null),
                    bg.Message);

                outcome.Failures.Add(RunDiagnostic.Error(
                    bg.Code, bg.Message, bg.Index));
                return outcome;
            }

            // One failure model is shared by every transaction through InstallPreprocessor. Its
            // RollbackRequired flag is checked after each commit in addition to the commit status.
            var failures = new RebuildFailureModel();

            // The group lets the later per-step transactions be undone together on any failure,
            // and merged into a single undo entry on success.
            using (TransactionGroup rebuildGroup = new TransactionGroup(_doc, "Rebuild Conduit Run"))
            {
                try
                {
                    rebuildGroup.Start();

                    // ----- conduit segments ----------------------------------
                    var conduits = new List<Conduit>();
                    // All segments are created in one transaction, so a failure on any segment
                    // discards the earlier ones as well.
                    using (Transaction txSegments = new Transaction(_doc, "Create conduit segments"))
                    {
                        InstallPreprocessor(txSegments, failures);
                        txSegments.Start();

                        for (int i = 0; i < plan.Segments.Count; i++)
                        {
                            PlannedSegment seg = plan.Segments[i];
                            // Conduits are drawn between the build points from bg, not the planned
                            // endpoints. The planned endpoints are compared against the realized
                            // geometry later, in VerifyPostFittingGeometry.
                            XYZ start = ToXyz(bg.Segments[i].BuildStart);
                            XYZ end = ToXyz(bg.Segments[i].BuildEnd);
                            Conduit conduit = Conduit.Create(_doc, conduitType.Id, start, end, level.Id);
                            // Both the open transaction and the group are rolled back, because the
                            // group cannot be rolled back cleanly while a child transaction is
                            // still started.
                            if (conduit == null)
                            {
                                outcome.Failures.Add(RunDiagnostic.Error("SEGMENT",
                                    "Failed to create conduit segment " + (i + 1) + ".", i));
                                txSegments.RollBack();
                                rebuildGroup.RollBack();
                                return outcome;
                            }
                            // SetDiameter skips non-positive diameters. CopyParameters returns how
                            // many recorded parameters could not be applied, and these add up
                            // across segments into SkippedParameters.
                            SetDiameter(conduit, seg.DiameterFeet);
                            outcome.SkippedParameters += CopyParameters(conduit, seg.Source);
                            conduits.Add(conduit);
                        }

                        // A commit can report Committed while the preprocessor has still flagged a
                        // failure that requires rollback, so both are checked.
                        if (txSegments.Commit() != TransactionStatus.Committed || failures.RollbackRequired)
                        {
                            AddFailureDiagnostic(outcome, failures, "SEGMENT", "Segment creation failed.");
                            rebuildGroup.RollBack();
                            return outcome;
                        }
                    }

                    // Checked before any fitting is placed, because fitting creation can move
                    // conduit ends and would hide a wrong initial placement.
                    if (!VerifyBuildGeometry(conduits, bg, outcome))
                    {
                        rebuildGroup.RollBack();
                        return outcome;
                    }

                    // Point the conduit type's Union fitting at the recorded
                    // source coupling so NewUnionFitting creates exactly that
                    // type. The original assignment is restored after the
                    // fittings are placed. A failure to snapshot or set the
                    // slot aborts the run rather than continuing with a
                    // default coupling.
                    UnionRuleBackup typeUnionBackup = null;
                    // The conduit type has a single Union slot, so every physical coupling in this
                    // run is created through this one symbol. It belongs to the first physical
                    // coupling that resolves in plan order. A joint recorded with a different type
                    // then fails VerifyCouplingFidelity's type check.
                    FamilySymbol runCouplingSymbol = ResolveRunCouplingSymbol(plan);
                    if (runCouplingSymbol != null)
                    {
                        using (Transaction txRouting = new Transaction(_doc,
                            "Set conduit type Union fitting"))
                        {
                            InstallPreprocessor(txRouting, failures);
                            txRouting.Start();

                            // Loaded family types may be inactive; activate
                            // before use. A real failure surfaces at the write
                            // below.
                            try { if (!runCouplingSymbol.IsActive) runCouplingSymbol.Activate(); } catch { }
                            // Regenerated after activation so the symbol is usable before the
                            // type's routing is edited.
                            _doc.Regenerate();

                            // The snapshot is taken before SetSingle so the original assignment
                            // can be written back. Without a captured snapshot the run aborts
                            // instead of leaving the type altered.
                            typeUnionBackup = CouplingRoutingPreference.Save(conduitType);
                            RunLogger.Info("[Routing] run='" + _runLabel + "' before: "
                                + CouplingRoutingPreference.Describe(conduitType, _doc));
                            if (!typeUnionBackup.Captured)
                            {
                                AddFailureDiagnostic(outcome, failures, "ROUTING",
                                    "Could not snapshot the conduit type's Union fitting, so the source coupling "
                                    + "'" + SafeSymbolName(runCouplingSymbol) + "' cannot be safely applied. "
                                    + "The rebuild will NOT substitute a different default coupling.");
                                // Rollback is wrapped because this is already a failure path and a
                                // second exception must not replace the diagnostic just recorded.
                                try { txRouting.RollBack(); } catch { }
                                rebuildGroup.RollBack();
                                return outcome;
                            }

                            // Logged before and after the change so the routing state at each step
                            // can be compared in the log.
                            bool setOk = CouplingRoutingPreference.SetSingle(conduitType, runCouplingSymbol.Id);
                            RunLogger.Info("[Routing] run='" + _runLabel + "' during(set=" + setOk + ", target='"
                                + SafeSymbolName(runCouplingSymbol) + "'): "
                                + CouplingRoutingPreference.Describe(conduitType, _doc));
                            if (!setOk)
                            {
                                AddFailureDiagnostic(outcome, failures, "ROUTING",
                                    "Could not point the conduit type's Union fitting at the source coupling "
                                    + "'" + SafeSymbolName(runCouplingSymbol) + "'. The rebuild will NOT substitute a "
                                    + "different default coupling.");
                                try { txRouting.RollBack(); } catch { }
                                rebuildGroup.RollBack();
                                return outcome;
                            }

                            // Committed separately so the routing change is in effect when
                            // NewUnionFitting runs in the later per-fitting transactions.
                            if (txRouting.Commit() != TransactionStatus.Committed || failures.RollbackRequired)
                            {
                                AddFailureDiagnostic(outcome, failures, "ROUTING",
                                    "Could not set the conduit type's Union fitting.");
                                rebuildGroup.RollBack();
                                return outcome;
                            }

                            // The realized fitting type is verified per created
                            // physical coupling by VerifyCouplingFidelity below.
                        }
                    }

                    // fittingElements and jointDirect are filled once per joint and stay parallel
                    // to plan.Fittings. Index i holds the placed fitting (null for a direct
                    // connection) and whether the joint was connected directly.
                    int elbowsCreated = 0;
                    int couplingsCreated = 0;
                    var fittingElements = new List<FamilyInstance>();
                    var jointDirect = new List<bool>();

                    for (int i = 0; i < plan.Fittings.Count; i++)
                    {
                        PlannedFitting pf = plan.Fittings[i];
                        // bg.Joints[i] pairs with plan.Fittings[i]; conduits a and b are the
                        // segments on either side of that joint.
                        JointBuild c = bg.Joints[i];
                        Conduit a = conduits[c.AfterSegment];
                        Conduit b = conduits[c.AfterSegment + 1];

                        // Expected connector directions at the joint, from the
                        // planned centerlines.
                        Vec3 wireA = plannedDir[c.AfterSegment];
                        // B is negated because the joint sits at A's end but at B's start. For
                        // example, with A running +X and B running +Y, A's connector should face
                        // +X and B's should face −Y.
                        Vec3 wireB = plannedDir[c.AfterSegment + 1] * -1.0;

                        FamilyInstance fittingElem = null;
                        bool directlyConnected = false;
                        bool isPhysicalCoupling = IsPhysicalCoupling(pf);
                        using (Transaction tx = new Transaction(_doc, "Create fitting " + (i + 1)))
                        {
                            InstallPreprocessor(tx, failures);
                            tx.Start();

                            // SelectConnector returns null when no connector lies within JoinTol
                            // of the build target or when the pairing is ambiguous; both cases
                            // abort the run.
                            Connector ca = SelectConnector(a, c.TargetA, wireA);
                            Connector cb = SelectConnector(b, c.TargetB, wireB);

                            // The snapshot is taken before the checks so that any of the failure
                            // branches below can log it.
                            var d = BuildDiag("FITTING", i, c.AfterSegment, plan, c, plannedDir, conduits, ca, cb);

                            if (ca == null || cb == null)
                            {
                                WriteJointDiag(d, "connector selection failed/ambiguous");
                                outcome.Failures.Add(RunDiagnostic.Error("FITTING",
                                    "Could not unambiguously resolve connectors for fitting " + (i + 1) + ".", i));
                                tx.RollBack();
                                rebuildGroup.RollBack();
                                return outcome;
                            }

                            // A physical coupling needs its recorded family
                            // type; resolution is cached per family/type key.
                            FamilySymbol lastCouplingSymbol = null;
                            if (isPhysicalCoupling)
                            {
                                TemplateFitting src = pf.Source;
                                var couplingKey = new FittingTypeKey(src.FamilyName, src.TypeName);
                                // Cached symbols are preferred. A missing or null cache entry
                                // falls through to a document lookup, and a successful lookup is
                                // written back into the cache.
                                if (_couplingCache == null
                                    || !_couplingCache.TryGetValue(couplingKey, out lastCouplingSymbol)
                                    || lastCouplingSymbol == null)
                                {
                                    // This per-joint resolution only confirms that the recorded
                                    // type is loaded. The fitting itself is created through the
                                    // Union slot set earlier.
                                    lastCouplingSymbol = ResolveFittingSymbol(src.FamilyName, src.TypeName);
                                    if (lastCouplingSymbol != null && _couplingCache != null)
                                        _couplingCache[couplingKey] = lastCouplingSymbol;
                                }

                                if (lastCouplingSymbol == null)
                                {
                                    string reason = null;
                                    string code = "MISSING_FITTING_TYPE";
                                    // A stored acquisition reason distinguishes a type the caller
                                    // failed to bring in from one that was never loaded.
                                    if (_couplingFailures != null
                                        && _couplingFailures.TryGetValue(couplingKey, out reason))
                                    {
                                        code = "ACQUISITION_FAILED";
                                    }
                                    WriteJointDiag(d, code + ": source coupling '" + src.FamilyName + " / "
                                        + src.TypeName + "'" + (reason != null ? " — " + reason : ""));
                                    outcome.Failures.Add(RunDiagnostic.Error(code,
                                        "Fitting " + (i + 1) + ": the source coupling family/type '"
                                        + src.FamilyName + " / " + src.TypeName + "' "
                                        + (reason != null
                                            ? "could not be acquired from the link (" + reason + ")"
                                            : "is not loaded in the host")
                                        + ". The tool will NOT substitute a different default coupling.", i));
                                    tx.RollBack();
                                    rebuildGroup.RollBack();
                                    return outcome;
                                }
                            }

                            try
                            {
                                // On this path the joint's own symbol is activated, but
                                // NewUnionFitting takes its family from the conduit type's Union
                                // slot.
                                if (isPhysicalCoupling)
                                {
                                    // The conduit type's Union slot already
                                    // points at the recorded coupling type.
                                    try { if (!lastCouplingSymbol.IsActive) lastCouplingSymbol.Activate(); } catch { }
                                    // A null return is not rejected here; it is caught by the
                                    // post-commit check below.
                                    fittingElem = _doc.Create.NewUnionFitting(ca, cb);
                                }
                                else if (c.DirectConnect)
                                {
                                    // The two wires meet with no fitting at
                                    // all: connect the conduits' own connectors.
                                    ca.ConnectTo(cb);
                                    // No fitting element exists for a direct connection, so
                                    // fittingElem stays null and this flag carries the joint
                                    // through the later checks.
                                    directlyConnected = true;
                                }
                                else
                                {
                                    // Non-physical couplings go through the type's current Union
                                    // routing. Every other kind is treated as an elbow.
                                    fittingElem = (pf.Kind == FittingKind.Coupling)
                                        ? _doc.Create.NewUnionFitting(ca, cb)
                                        : _doc.Create.NewElbowFitting(ca, cb);
                                }
                                // Regenerating inside the try means an error raised by
                                // regeneration is reported as a failure of this fitting.
                                _doc.Regenerate();
                            }
                            catch (Exception fex)
                            {
                                WriteJointDiag(d, "NewFitting threw: " + fex.Message);
                                outcome.Failures.Add(RunDiagnostic.Error("FITTING",
                                    "Fitting " + (i + 1) + " (" + pf.Kind + ") failed: " + fex.Message, i));
                                try { tx.RollBack(); } catch { }
                                rebuildGroup.RollBack();
                                return outcome;
                            }

                            // The third condition rejects a joint that needed a fitting but
                            // produced none, even if the commit itself succeeded.
                            if (tx.Commit() != TransactionStatus.Committed || failures.RollbackRequired
                                || (!directlyConnected && fittingElem == null))
                            {
                                WriteJointDiag(d, "rolled back at commit (Revit failure)");
                                AddFailureDiagnostic(outcome, failures, "FITTING",
                                    "Fitting " + (i + 1) + " (" + pf.Kind + ") could not be created (rolled back).", i);
                                rebuildGroup.RollBack();
                                return outcome;
                            }
                        }

                        // Checked after commit, outside the fitting transaction. Rolling back the
                        // group also removes the coupling just created.
                        if (isPhysicalCoupling && !VerifyCouplingFidelity(fittingElem, pf.Source, i, outcome))
                        {
                            rebuildGroup.RollBack();
                            return outcome;
                        }

                        // Counts follow the planned kind, so a joint realized by direct connection
                        // is still counted as a coupling or an elbow.
                        if (pf.Kind == FittingKind.Coupling) couplingsCreated++; else elbowsCreated++;
                        // Only real fitting elements are recorded; direct joints add a null to
                        // fittingElements below.
                        if (fittingElem != null) outcome.CreatedElementIds.Add(fittingElem.Id);

                        fittingElements.Add(fittingElem);
                        jointDirect.Add(directlyConnected);
                    }

                    // Restore the conduit type's original Union fitting
                    // assignment as soon as every fitting has been placed.
                    if (typeUnionBackup != null)
                    {
                        // Restore runs only when the slot was changed. A failed restore rolls back
                        // the whole group, including every fitting placed above.
                        using (Transaction txRestore = new Transaction(_doc, "Restore conduit type Union fitting"))
                        {
                            InstallPreprocessor(txRestore, failures);
                            txRestore.Start();
                            bool restored = CouplingRoutingPreference.Restore(conduitType, typeUnionBackup);
                            RunLogger.Info("[Routing] run='" + _runLabel + "' after restore(ok=" + restored + ", original=" + typeUnionBackup.OriginalDescription + "): "
                                + CouplingRoutingPreference.Describe(conduitType, _doc));
                            if (!restored || txRestore.Commit() != TransactionStatus.Committed || failures.RollbackRequired)
                            {
                                AddFailureDiagnostic(outcome, failures, "ROUTING",
                                    "Could not restore the conduit type's original Union fitting ("
                                    + typeUnionBackup.OriginalDescription + ").");
                                // After a Commit call the status is no longer Started, so only a
                                // still-open transaction is rolled back here.
                                if (txRestore.GetStatus() == TransactionStatus.Started)
                                {
                                    try { txRestore.RollBack(); } catch { }
                                }
                                rebuildGroup.RollBack();
                                return outcome;
                            }
                        }
                    }

                    // Fitting creation can trim conduit ends. This catches a segment whose trimmed
                    // ends now point against its planned direction.
                    if (!VerifyNoReversal(conduits, bg, plannedDir, outcome))
                    {
                        rebuildGroup.RollBack();
                        return outcome;
                    }

                    int connectedThroughTarget = 0;

                    using (Transaction tx = new Transaction(_doc, "Finalize conduit run"))
                    {
                        InstallPreprocessor(tx, failures);
                        tx.Start();

                        // The sequence continues from conduits to fittings. With three conduits
                        // and two fittings, the conduits get 0, 1, 2 and the fittings 3, 4.
                        int seq = 0;

                        foreach (Conduit c in conduits)
                        {
                            // Conduit ids are appended after the fitting ids already in
                            // CreatedElementIds.
                            RunInstanceStore.Stamp(c, MakeStamp(template, runInstanceId, seq++));
                            outcome.CreatedElementIds.Add(c.Id);
                        }
                        // Stamp the fittings after the conduits.
                        foreach (ElementId eid in outcome.CreatedElementIds.Where(id => !(_doc.GetElement(id) is Conduit)).ToList())
                        {
                            // The ids come from CreatedElementIds with Conduit elements filtered
                            // out, which leaves only the fittings recorded in the loop above.
                            Element felem = _doc.GetElement(eid);
                            if (felem != null) RunInstanceStore.Stamp(felem, MakeStamp(template, runInstanceId, seq++));
                        }

                        // End connection happens inside the finalize transaction, so a later
                        // verification failure undoes it with the rest of the group.
                        if (connectEnds)
                        {
                            connectedThroughTarget = TryConnectEnds(conduits, plan, outcome);
                        }

                        if (tx.Commit() != TransactionStatus.Committed || failures.RollbackRequired)
                        {
                            AddFailureDiagnostic(outcome, failures, "FINALIZE",
                                "Finalize transaction did not commit.");
                            rebuildGroup.RollBack();
                            return outcome;
                        }
                    }

                    // ----- verification ------------------------------------------------
                    List<bool> directBuilt = jointDirect
                        .Select(d => !d)
                        .ToList();
                    // directBuilt is true for joints that needed a fitting element. couplingBuilt
                    // marks the planned couplings, and placedFlags marks where a fitting element
                    // actually exists.
                    List<bool> couplingBuilt = plan.Fittings
                        .Select(f => f.Kind == FittingKind.Coupling)
                        .ToList();
                    List<bool> placedFlags = fittingElements.Select(f => f != null).ToList();
                    // Uses the three per-joint flag lists built above.
                    GeomVerifyResult fittingsOk = RunRebuildVerify.VerifyFittingsPresent(
                        directBuilt, couplingBuilt, placedFlags);
                    if (!fittingsOk.Ok)
                    {
                        outcome.Failures.Add(RunDiagnostic.Error(fittingsOk.Code, fittingsOk.Message, fittingsOk.Index));
                        rebuildGroup.RollBack();
                        return outcome;
                    }

                    // Connectivity is checked after finalize, so the check also runs on conduits
                    // after end connection.
                    if (!VerifyConnectivity(conduits, fittingElements, jointDirect, plan, outcome))
                    {
                        rebuildGroup.RollBack();
                        return outcome;
                    }

                    // Last gate before success; compares realized connector positions against the
                    // planned endpoints rather than the build points.
                    if (!VerifyPostFittingGeometry(conduits, plan, bg, plannedDir, outcome))
                    {
                        rebuildGroup.RollBack();
                        return outcome;
                    }

                    // ----- success --------------------------------------------------
                    outcome.ConduitsCreated = conduits.Count;
                    outcome.ElbowsCreated = elbowsCreated;
                    outcome.CouplingsCreated = couplingsCreated;
                    // Taken from the plan, not measured from the built conduits.
                    outcome.TotalLengthFeet = plan.TotalLengthFeet;
                    outcome.ConnectedEndpoints = connectedThroughTarget;
                    // A run has two ends, so one connected end leaves 1 open and none leaves 2.
                    outcome.OpenEndpoints = 2 - connectedThroughTarget;

                    // Audit every fitting this call created (diagnostics only).
                    for (int i = 0; i < fittingElements.Count; i++)
                    {
                        FamilyInstance fe = fittingElements[i];
                        if (fe == null) continue;
                        // fittingElements has one entry per planned fitting on this path; the "?"
                        // only guards the index.
                        string kindName = i < plan.Fittings.Count
                            ? plan.Fittings[i].Kind.ToString()
                            : "?";
                        RunLogger.Info(FittingAudit.Audit(_doc, fe,
                            "REBUILT " + kindName + " run='" + _runLabel + "' joint " + (i + 1)));
                    }

                    // Assimilate merges every committed transaction of the group into a single
                    // undo entry.
                    rebuildGroup.Assimilate();

                    outcome.Success = true;
                    return outcome;
                }
                catch (Exception ex)
                {
                    // Catches anything the Revit API throws inside the group. The group is rolled
                    // back only if it is still started, and that rollback is itself guarded.
                    RunLogger.Error("ConduitRunRebuilder.Rebuild failed — rolling back", ex);
                    try
                    {
                        if (rebuildGroup.GetStatus() == TransactionStatus.Started)
                            rebuildGroup.RollBack();
                    }
                    catch { }
                    outcome.Success = false;
                    outcome.Failures.Add(RunDiagnostic.Error("EXCEPTION",
                        "Rebuild failed and was rolled back: " + ex.Message, -1));
                    return outcome;
                }
            }
        }

        // ---------------- conduit type / level resolution ------------------

        private ConduitType ResolveConduitType(RunRebuildPlan plan)
        {
            // Order of choice: an exact host type id when the plan has one, otherwise the first
            // segment's recorded type name, otherwise the alphabetically first type.
            List<ConduitType> types = new FilteredElementCollector(_doc)
                .OfClass(typeof(ConduitType))
                .Cast<ConduitType>()
                .ToList();
            if (types.Count == 0) return null;

            // No fallback here: an unknown id returns null and stops the rebuild.
            if (plan.HostTypeElementId != 0)
            {
                return types.FirstOrDefault(t => t.Id.Value == plan.HostTypeElementId);
            }
            string wanted = plan.Segments.Count > 0 ? plan.Segments[0].ConduitTypeName : null;
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                // Likewise a recorded name with no match returns null rather than falling through
                // to the alphabetical choice.
                return types.FirstOrDefault(
                    t => string.Equals(t.Name, wanted, StringComparison.CurrentCultureIgnoreCase));
            }
            // Used only when neither an id nor a name is recorded. For example, types "EMT" and
            // "Rigid" give "EMT".
            return types.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).First();
        }

        private Level ResolveLevel(RunRebuildPlan plan)
        {
            // Order of choice: the first segment's level name, then the highest level at or below
            // the run's first point, then the level nearest in elevation.
            List<Level> levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .ToList();
            if (levels.Count == 0) return null;

            string wanted = plan.Segments.Count > 0 ? plan.Segments[0].LevelName : null;
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                var byName = levels.FirstOrDefault(
                    l => string.Equals(l.Name, wanted, StringComparison.CurrentCultureIgnoreCase));
                if (byName != null) return byName;
            }

            // With no world points the search uses elevation 0.
            double z = plan.WorldPoints.Count > 0 ? plan.WorldPoints[0].Z : 0.0;
            // The 1e-6 slack keeps a level sitting exactly at the run's elevation from being
            // excluded by rounding. For levels at 0, 10 and 20 ft and z = 15, this picks 10.
            Level direct = levels
                .Where(l => l.Elevation <= z + 1e-6)
                .OrderByDescending(l => l.Elevation)
                .FirstOrDefault();
            if (direct != null) return direct;

            // Reached only when every level is above the run. For example, with levels at 0 and 10
            // and z = -5, the nearest is 0.
            return levels.OrderBy(l => Math.Abs(l.Elevation - z)).First();
        }

        // ---------------- conduit parameter copy ---------------------------

        private int CopyParameters(Conduit conduit, TemplateSegment source)
        {
            // Returns the number of recorded parameters not applied. Each parameter is attempted
            // on its own, so one failure does not stop the rest.
            int skipped = 0;
            if (source == null || source.Parameters == null) return skipped;

            foreach (TemplateParameter tp in source.Parameters)
            {
                try
                {
                    // Built-in lookup comes first, then lookup by name; a null or read-only result
                    // counts as skipped.
                    Parameter target = ResolveTargetParameter(conduit, tp);
                    if (target == null || target.IsReadOnly)
                    {
                        skipped++;
                        RunLogger.Info("[Rebuild] skip param '" + tp.Name + "': " +
                                       (target == null ? "not found on target" : "read-only on target"));
                        continue;
                    }
                    if (!ApplyValue(target, tp))
                    {
                        skipped++;
                        RunLogger.Info("[Rebuild] skip param '" + tp.Name + "': value not applicable");
                    }
                }
                catch (Exception ex)
                {
                    skipped++;
                    RunLogger.Warn("[Rebuild] param '" + tp.Name + "' failed: " + ex.Message);
                }
            }
            return skipped;
        }

        private Parameter ResolveTargetParameter(Conduit conduit, TemplateParameter tp)
        {
            // An unparsable built-in name is mapped to the -1 sentinel and skipped. The name
            // lookup is also used when the built-in parameter is absent on the conduit.
            if (!string.IsNullOrEmpty(tp.BuiltInName))
            {
                BuiltInParameter bip;
                if (!Enum.TryParse(tp.BuiltInName, out bip)) bip = (BuiltInParameter)(-1);
                if ((int)bip != -1)
                {
                    Parameter byBuiltIn = conduit.get_Parameter(bip);
                    if (byBuiltIn != null) return byBuiltIn;
                }
            }
            return conduit.LookupParameter(tp.Name);
        }

        /// <summary>
        /// Values are stored as invariant-culture text. Storage codes 1–3 map to integer, double
        /// and string, and any other code is not applied and is counted as skipped.
        /// </summary>
        private static bool ApplyValue(Parameter target, TemplateParameter tp)
        {
            switch (tp.StorageType)
            {
                case 1: // Integer
                {
                    int v;
                    // For example, "12" sets 12, while "12.5" fails integer parsing and is
                    // reported as not applicable.
                    return int.TryParse(tp.Value, NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out v) && target.Set(v);
                }
                case 2: // Double — always internal feet
                {
                    double d;
                    return double.TryParse(tp.Value, NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out d) && target.Set(d);
                }
                case 3: // String
                    // A null recorded value is written as an empty string rather than skipped.
                    return target.Set(tp.Value ?? string.Empty);
                default:
                    return false;
            }
        }

        // ---------------- diameter ------------------------------------------

        private static void SetDiameter(Conduit conduit, double diameterFeet)
        {
            // A non-positive diameter means none was recorded, so the type's default stays. A
            // write failure is only logged; VERIFY_DIA later reports any mismatch.
            if (diameterFeet <= 0.0) return;
            try
            {
                // The tool already works in internal feet, so write the
                // internal value directly.
                Parameter p = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (p != null && !p.IsReadOnly) p.Set(diameterFeet);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("SetDiameter failed: " + ex.Message);
            }
        }

        // ---------------- build-geometry verification ----------------------

        /// <summary>
        /// Verifies each created conduit's actual endpoints match the build
        /// segment it is supposed to span (in either orientation) and that its
        /// length matches, to within tolerance.
        /// </summary>
        private bool VerifyBuildGeometry(List<Conduit> conduits, BuildGeometryResult bg,
                                         RunRebuildOutcome outcome)
        {
            // Connector order on a conduit is not assumed. Each segment's two connectors are
            // matched to the build endpoints in whichever orientation gives the smaller total
            // distance.
            for (int i = 0; i < conduits.Count; i++)
            {
                Connector[] connectors = ConnectorsOf(conduits[i]);
                if (connectors.Length < 2)
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_GEOM",
                        "Segment " + (i + 1) + " has no usable connectors.", i));
                    return false;
                }

                XYZ expected1 = ToXyz(bg.Segments[i].BuildStart);
                XYZ expected2 = ToXyz(bg.Segments[i].BuildEnd);
                XYZ p0 = connectors[0].Origin;
                XYZ p1 = connectors[1].Origin;

                // Example: for an expected segment from (0,0,0) to (10,0,0) with connectors
                // reported at (10,0,0) then (0,0,0), direct sums to 20 and crossed to 0, so the
                // crossed pairing is used.
                double direct = p0.DistanceTo(expected1) + p1.DistanceTo(expected2);
                double crossed = p0.DistanceTo(expected2) + p1.DistanceTo(expected1);
                double d0;
                double d1;
                if (direct <= crossed)
                {
                    d0 = p0.DistanceTo(expected1);
                    d1 = p1.DistanceTo(expected2);
                }
                else
                {
                    d0 = p0.DistanceTo(expected2);
                    d1 = p1.DistanceTo(expected1);
                }

                // Each endpoint is tested on its own, so both must lie within 0.001 ft.
                if (d0 > VerifyPointTolFeet || d1 > VerifyPointTolFeet)
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_GEOM",
                        "Segment " + (i + 1) + " build endpoint deviates from the intended geometry by " +
                        FormatIn(Math.Max(d0, d1)) + ".", i));
                    return false;
                }

                // Length is measured between the two connectors and compared to the build length,
                // not the planned length.
                double actualLength = p0.DistanceTo(p1);
                double expectedLength = bg.Segments[i].BuildLengthFeet;
                if (Math.Abs(actualLength - expectedLength) > VerifyLengthTolFeet)
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_GEOM",
                        "Segment " + (i + 1) + " build length " + FormatIn(actualLength) +
                        " != expected " + FormatIn(expectedLength) + ".", i));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Verifies no segment runs opposite to its recorded direction after
        /// fitting creation: an excessive coupling cutback flips (or collapses)
        /// a segment, which this reports as VERIFY_DIR.
        /// </summary>
        private bool VerifyNoReversal(List<Conduit> conduits, BuildGeometryResult bg, Vec3[] plannedDir,
                                      RunRebuildOutcome outcome)
        {
            // The start connector is whichever lies nearer the build start. IsReversed then
            // compares the planned direction with the start→end vector of the realized connectors.
            for (int i = 0; i < conduits.Count; i++)
            {
                Connector[] connectors = ConnectorsOf(conduits[i]);
                if (connectors.Length < 2)
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_DIR",
                        "Segment " + (i + 1) + " has no usable connectors after fitting creation.", i));
                    return false;
                }

                XYZ s = ToXyz(bg.Segments[i].BuildStart);
                ToXyz(bg.Segments[i].BuildEnd);
                // On a tie in distance the first connector is taken as the start.
                Connector cs = connectors[0].Origin.DistanceTo(s) <= connectors[1].Origin.DistanceTo(s)
                    ? connectors[0] : connectors[1];
                Connector ce = (cs == connectors[0]) ? connectors[1] : connectors[0];

                // The 1e-9 tolerance lets a segment collapsed to nearly zero length be reported as
                // well as one that truly flipped.
                if (RunBuildGeometry.IsReversed(plannedDir[i],
                        ToVec3(cs.Origin), ToVec3(ce.Origin), 1e-9))
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_DIR",
                        "Segment " + (i + 1) + " runs opposite to its recorded direction after fitting " +
                        "creation (a cutback flipped or collapsed it).", i));
                    return false;
                }
            }
            return true;
        }

        // ---------------- joint diagnostics --------------------------------

        /// <summary>
        /// Read-only snapshot of everything known about a joint at the moment
        /// of a fitting-creation or verification failure. Diagnostics only.
        /// </summary>
        private sealed class JointDiag
        {
            /// <summary>
            /// Every field defaults to zero or null until BuildDiag fills what it can.
            /// </summary>
            public string Context;             // e.g. "FITTING", "DEGENERATE-REJECT"
            public string Run;                 // human-readable run name for diagnostics only
            public string Kind;                // fitting kind string, if known
            public string FittingKind;         // PlannedFitting.Kind, if known
            public int JointNo;                // 1-based
            public int SegA, SegB;             // neighboring-segment indices
            public long SrcA, SrcB;            // source element ids
            public long NewA, NewB;            // new conduit ids, if created
            public double DiameterFeet;        // source diameter
            public bool Extended;
            public bool DirectConnect;
            public bool HasJoint;
            public double Deflection;          // degrees
            public double Skew;                // feet
            public double CrossMag;
            /// <summary>
            /// BuildDiag fills TakeoffA/B and ExtA/B from the same ExtendDistA/B values.
            /// </summary>
            public double TakeoffA, TakeoffB;  // feet
            public double ExtA, ExtB;          // feet
            public double CenterlineGap, ConnectorGap; // feet
            /// <summary>
            /// The Has* flags tell WriteJointDiag which of the Vec3 groups below were actually
            /// filled.
            /// </summary>
            public bool HasRecordedCorner;
            public bool HasPlannedCorner;
            public bool HasActualCorner;
            public bool HasBuildTargets;
            public bool HasRebuilt;
            public Vec3 RecordedCorner, PlannedCorner, ActualCorner;
            public Vec3 BuildTargetA, BuildTargetB;
            public Vec3 SrcStartA, SrcEndA, SrcStartB, SrcEndB;
            public Vec3 SrcDirA, SrcDirB;
            public Vec3 RebStartA, RebEndA, RebStartB, RebEndB;
            public Vec3 RebDirA, RebDirB;
            public bool HasConnA, HasConnB, ConnAConnected, ConnBConnected;
            public Vec3 ConnAOrigin, ConnADir, ConnBOrigin, ConnBDir;
        }

        /// <summary>
        /// Builds a populated JointDiag from values already in hand at a
        /// fitting-creation/verify failure point. Never throws; on an
        /// unexpected error it returns whatever was already captured.
        /// </summary>
        private JointDiag BuildDiag(string context, int jointNo0, int ai, RunRebuildPlan plan,
            JointBuild jb, Vec3[] plannedDir, List<Conduit> conduits,
            Connector connA, Connector connB)
        {
            // Context, run, joint number and segment indices are set before the try so they
            // survive any later error. A joint index of -1 is logged as joint 0.
            JointDiag d = new JointDiag { Context = context, Run = _runLabel, JointNo = jointNo0 + 1, SegA = ai, SegB = ai + 1 };
            try
            {
                // Each block below checks its own indices, so partial data from an out-of-range
                // joint still produces a log entry.
                if (jointNo0 >= 0 && jointNo0 < plan.Fittings.Count)
                {
                    d.FittingKind = plan.Fittings[jointNo0].Kind.ToString();
                    d.Kind = d.FittingKind;
                }
                if (ai >= 0 && ai + 1 < plan.Segments.Count)
                {
                    PlannedSegment pa = plan.Segments[ai];
                    PlannedSegment pb = plan.Segments[ai + 1];
                    // 0 when the planned segment has no recorded source.
                    d.SrcA = pa.Source != null ? pa.Source.OriginalElementId : 0L;
                    d.SrcB = pb.Source != null ? pb.Source.OriginalElementId : 0L;
                    d.DiameterFeet = pa.DiameterFeet;
                    d.SrcStartA = pa.Start;
                    d.SrcEndA = pa.End;
                    d.SrcStartB = pb.Start;
                    d.SrcEndB = pb.End;
                    // plannedDir is preferred; the direction is recomputed from the planned
                    // endpoints only when that array is missing or too short.
                    Vec3 dirA = (plannedDir != null && ai < plannedDir.Length)
                        ? plannedDir[ai]
                        : (pa.End - pa.Start).Normalized();
                    Vec3 dirB = (plannedDir != null && ai + 1 < plannedDir.Length)
                        ? plannedDir[ai + 1]
                        : (pb.End - pb.Start).Normalized();
                    d.SrcDirA = dirA;
                    d.SrcDirB = dirB;
                    // For unit directions at right angles the deflection is 90 and CrossMag is 1.
                    d.Deflection = RunRebuildVerify.AngleDeg(dirA, dirB);
                    d.CrossMag = CrossMag(dirA, dirB);
                    Vec3 corner;
                    double skew;
                    // The planned corner is the intersection of the two centerlines; skew is
                    // whatever LineIntersect reports alongside it.
                    if (RunGeometry.LineIntersect(
                        pa.Start, dirA, pb.Start, dirB, out corner, out skew))
                    {
                        d.PlannedCorner = corner;
                        d.Skew = skew;
                        d.HasPlannedCorner = true;
                    }
                    // The distance from A's planned end to B's planned start; 0 when the two
                    // segments share a vertex.
                    d.CenterlineGap = pa.End.DistanceTo(pb.Start);
                }
                if (jb != null)
                {
                    d.HasJoint = true;
                    d.Extended = jb.Extended;
                    d.DirectConnect = jb.DirectConnect;
                    d.RecordedCorner = jb.RecordedCorner;
                    d.HasRecordedCorner = true;
                    d.ExtA = jb.ExtendDistA;
                    d.ExtB = jb.ExtendDistB;
                    d.TakeoffA = jb.ExtendDistA;
                    d.TakeoffB = jb.ExtendDistB;
                    d.BuildTargetA = jb.TargetA;
                    d.BuildTargetB = jb.TargetB;
                    d.HasBuildTargets = true;
                }
                // Conduits are passed only after segments exist, so the degenerate-reject path
                // skips the rebuilt-geometry block.
                if (conduits != null && ai >= 0 && ai + 1 < conduits.Count)
                {
                    d.NewA = conduits[ai] == null ? 0L : conduits[ai].Id.Value;
                    d.NewB = conduits[ai + 1] == null ? 0L : conduits[ai + 1].Id.Value;
                    Vec3 rsA, reA, rsB, reB;
                    // Both conduits must give two connectors before any rebuilt endpoint,
                    // direction or corner is recorded.
                    if (RebuiltEnds(conduits[ai], d.SrcDirA, out rsA, out reA)
                        && RebuiltEnds(conduits[ai + 1], d.SrcDirB, out rsB, out reB))
                    {
                        d.RebStartA = rsA;
                        d.RebEndA = reA;
                        d.RebStartB = rsB;
                        d.RebEndB = reB;
                        d.RebDirA = (reA - rsA).Normalized();
                        d.RebDirB = (reB - rsB).Normalized();
                        d.HasRebuilt = true;
                        Vec3 rebCorner;
                        double rebSkew;
                        if (RunGeometry.LineIntersect(
                            rsA, d.RebDirA, rsB, d.RebDirB, out rebCorner, out rebSkew))
                        {
                            d.ActualCorner = rebCorner;
                            d.HasActualCorner = true;
                        }
                    }
                }
                // Connector reads may throw; never let this diagnostic path
                // itself become the cause of a failure.
                try
                {
                    if (connA != null)
                    {
                        d.HasConnA = true;
                        d.ConnAOrigin = ToVec3(connA.Origin);
                        d.ConnADir = SafeDir(connA);
                        d.ConnAConnected = SafeConnected(connA);
                    }
                }
                catch { }
                try
                {
                    if (connB != null)
                    {
                        d.HasConnB = true;
                        d.ConnBOrigin = ToVec3(connB.Origin);
                        d.ConnBDir = SafeDir(connB);
                        d.ConnBConnected = SafeConnected(connB);
                    }
                }
                catch { }
                // The gap is computed only when both connectors were readable.
                if (d.HasConnA && d.HasConnB)
                {
                    d.ConnectorGap = d.ConnAOrigin.DistanceTo(d.ConnBOrigin);
                }
            }
            catch (Exception x)
            {
                RunLogger.Warn("BuildDiag failed: " + x.Message);
            }
            return d;
        }

        /// <summary>
        /// Logs the populated diagnostic fields for a fitting-creation/verify
        /// failure. Never throws.
        /// </summary>
        private static void WriteJointDiag(JointDiag d, string reason)
        {
            // Each line of the report is gated by the Has* flags. The whole report is logged as
            // one Error entry, and any exception is downgraded to a warning.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("[Rebuild] JOINT " + d.JointNo + " (" + (d.Kind ?? "?") + ") " + d.Context
                    + " FAILED: " + reason);
                sb.AppendLine("  run=" + (d.Run ?? "?") + "  segments A/B=" + d.SegA + "/" + d.SegB
                    + "  fittingType=" + (d.FittingKind ?? "?") + "  dia(in)=" + In(d.DiameterFeet));
                sb.AppendLine("  extended=" + d.Extended + " directConnect=" + d.DirectConnect
                    + "  takeoffA/B(in)=" + In(d.TakeoffA) + "/" + In(d.TakeoffB)
                    + "  extendA/B(in)=" + In(d.ExtA) + "/" + In(d.ExtB));
                // intersectDenom is CrossMag squared: 1 for perpendicular unit directions and 0
                // for parallel ones.
                sb.AppendLine("  deflection(deg)=" + d.Deflection.ToString("0.####")
                    + "  crossMag(sinθ)=" + d.CrossMag.ToString("0.########")
                    + "  intersectDenom=" + (d.CrossMag * d.CrossMag).ToString("0.########")
                    + "  skew(in)=" + In(d.Skew));
                sb.AppendLine("  centerlineGap(in)=" + In(d.CenterlineGap)
                    + "  connectorGap(in)=" + In(d.ConnectorGap));
                sb.AppendLine("  source seg ids: " + d.SrcA + " , " + d.SrcB
                    + "   new conduit ids: " + d.NewA + " , " + d.NewB);
                sb.AppendLine("  source endpts A: " + d.SrcStartA + " -> " + d.SrcEndA
                    + "   B: " + d.SrcStartB + " -> " + d.SrcEndB);
                if (d.HasRebuilt)
                {
                    sb.AppendLine("  rebuilt endpts A: " + d.RebStartA + " -> " + d.RebEndA
                        + "   B: " + d.RebStartB + " -> " + d.RebEndB);
                }
                sb.AppendLine("  source dir A/B: " + d.SrcDirA + " / " + d.SrcDirB
                    + (d.HasRebuilt ? "   rebuilt dir A/B: " + d.RebDirA + " / " + d.RebDirB : ""));
                if (d.HasRecordedCorner)
                {
                    sb.AppendLine("  recorded corner: " + d.RecordedCorner);
                }
                if (d.HasPlannedCorner)
                {
                    sb.AppendLine("  planned/build corner: " + d.PlannedCorner);
                }
                if (d.HasActualCorner)
                {
                    sb.AppendLine("  verifier actual corner: " + d.ActualCorner + "  cornerMove(in)="
                        + (d.HasPlannedCorner ? In(d.PlannedCorner.DistanceTo(d.ActualCorner)) : "?"));
                }
                if (d.HasBuildTargets)
                {
                    sb.AppendLine("  build target A/B: " + d.BuildTargetA + " / " + d.BuildTargetB);
                }
                if (d.HasConnA)
                {
                    sb.AppendLine("  connA origin=" + d.ConnAOrigin + " dir=" + d.ConnADir
                        + " connected=" + d.ConnAConnected);
                }
                if (d.HasConnB)
                {
                    sb.AppendLine("  connB origin=" + d.ConnBOrigin + " dir=" + d.ConnBDir
                        + " connected=" + d.ConnBConnected);
                }
                RunLogger.Error(sb.ToString());
            }
            catch (Exception ex)
            {
                RunLogger.Warn("WriteJointDiag failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds a conduit's resolved start/end from its real connector
        /// locations, ordered along the given direction.
        /// </summary>
        private static bool RebuiltEnds(Conduit c, Vec3 dir, out Vec3 s, out Vec3 e)
        {
            // The outputs are zeroed first so a false return still leaves them assigned.
            s = Vec3.Zero; e = Vec3.Zero;
            Connector[] cons = ConnectorsOf(c);
            if (cons.Length < 2) return false;
            Vec3 o0 = ToVec3(cons[0].Origin);
            Vec3 o1 = ToVec3(cons[1].Origin);
            // Ordering by projection onto dir makes s the end that comes first along the planned
            // direction. For dir +X with origins at x = 5 and x = 2, s is at 2.
            if (o0.Dot(dir) <= o1.Dot(dir)) { s = o0; e = o1; }
            else { s = o1; e = o0; }
            return true;
        }

        private static double CrossMag(Vec3 a, Vec3 b)
        {
            // Components of the cross product a × b. For unit vectors its magnitude equals the
            // sine of the angle between them.
            double cx = a.Y * b.Z - a.Z * b.Y;
            double cy = a.Z * b.X - a.X * b.Z;
            double cz = a.X * b.Y - a.Y * b.X;
            return Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }

        private static Vec3 SafeDir(Connector c)
        {
            // Returns the connector's facing axis, or the zero vector when it cannot be read.
            try { return ToVec3(c.CoordinateSystem.BasisZ); } catch { return Vec3.Zero; }
        }

        private static bool SafeConnected(Connector c)
        {
            try { return c.IsConnected; } catch { return false; }
        }

        private static string In(double feet)
        {
            // Converts feet to inches for logging; 0.5 ft gives "6".
            return (feet * 12.0).ToString("0.####");
        }

        private static void InstallPreprocessor(Transaction t, RebuildFailureModel model)
        {
            try
            {
                // Each transaction gets its own preprocessor wrapping the shared model. If
                // installing it throws, the failure is only logged and the transaction runs
                // without it.
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new RebuildFailuresPreprocessor(model));
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("InstallPreprocessor failed: " + ex.Message);
            }
        }

        private static void AddFailureDiagnostic(RunRebuildOutcome outcome, RebuildFailureModel failures,
                                                 string code, string fallback, int index = -1)
        {
            // The fallback message always appears; detail collected by the failure model is
            // appended after a blank line when present.
            string detail = failures != null ? failures.BuildDiagnostic() : null;
            outcome.Failures.Add(RunDiagnostic.Error(code,
                string.IsNullOrEmpty(detail) ? fallback : fallback + "\n\n" + detail, index));
        }

        // ---------------- connector selection ------------------------------

        private Connector SelectConnector(MEPCurve curve, Vec3 target, Vec3 expectedDir)
        {
            // live connectors are kept only to recover the chosen one again; the
            // pure selection works on the reference list.
            List<Connector> live;
            // refs and live are filled in the same loop, so the pairing result's index addresses
            // the matching live connector.
            List<ConnectorRef> refs = ConnectorRefsOf(curve, out live);
            if (refs.Count == 0) return null;

            PairingResult p = ConnectorPairing.SelectAt(refs, target, expectedDir, JoinTol);
            // The index is bounds-checked against live before use.
            if (!p.Ok || p.Index < 0 || p.Index >= live.Count)
            {
                RunLogger.Info("[Rebuild] connector selection: " + (p != null ? p.Reason : "none"));
                return null;
            }
            return live[p.Index];
        }

        /// <summary>Captures a connector set as engine-free references plus the
        /// matching live connectors (same order) for later recovery.</summary>
        private static List<ConnectorRef> ConnectorRefsOf(MEPCurve curve, out List<Connector> live)
        {
            // Each optional property is read in its own guard, so one unreadable property leaves a
            // default instead of dropping the connector. An exception from Origin or Domain ends
            // the scan with the lists gathered so far, which still line up.
            var refs = new List<ConnectorRef>();
            live = new List<Connector>();
            try
            {
                ConnectorSet set = (curve != null && curve.ConnectorManager != null)
                    ? curve.ConnectorManager.Connectors : null;
                if (set == null) return refs;
                // i counts only non-null connectors, so it equals the connector's position in
                // live.
                int i = 0;
                foreach (Connector c in set)
                {
                    if (c == null) continue;
                    Vec3 dir = Vec3.Zero;
                    try { dir = ToVec3(c.CoordinateSystem.BasisZ); } catch { }
                    double radius = 0.0;
                    try { if (c.Shape == ConnectorProfileType.Round) radius = c.Radius; } catch { }
                    bool connected = false;
                    try { connected = c.IsConnected; } catch { }
                    refs.Add(new ConnectorRef(i, ToVec3(c.Origin), dir, (int)c.Domain, radius, connected));
                    live.Add(c);
                    i++;
                }
            }
            catch (Exception ex) { RunLogger.Warn("ConnectorRefsOf failed: " + ex.Message); }
            return refs;
        }

        // ---------------- connectivity verification ------------------------

        /// <summary>
        /// Every intended joint must really be connected after fitting
        /// creation: both conduits reference the joint's own fitting, or (for a
        /// direct connection) the two conduits reference each other.
        /// </summary>
        private bool VerifyConnectivity(List<Conduit> conduits, List<FamilyInstance> fittings,
                                        List<bool> directConnect, RunRebuildPlan plan,
                                        RunRebuildOutcome outcome)
        {
            // Direct joints must have the two conduits referencing each other. Every other joint
            // must have its fitting attached to both neighbours. The first failing joint stops the
            // check.
            for (int i = 0; i < plan.Fittings.Count; i++)
            {
                FamilyInstance f = (i < fittings.Count) ? fittings[i] : null;
                bool direct = (i < directConnect.Count) && directConnect[i];
                int a = plan.Fittings[i].AfterSegmentIndex;
                Conduit wa = conduits[a];
                Conduit wb = conduits[a + 1];

                if (direct)
                {
                    if (!DirectlyConnected(wa, wb))
                    {
                        outcome.Failures.Add(RunDiagnostic.Error("VERIFY_CONN",
                            "Joint " + (i + 1) + " (direct) is not physically connected.", i));
                        return false;
                    }
                    continue;
                }

                if (f == null || !ConnectsBoth(f, wa, wb))
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_CONN",
                        "Joint " + (i + 1) + " is not physically connected through its fitting.", i));
                    return false;
                }
            }
            return true;
        }

        private static bool DirectlyConnected(Conduit a, Conduit b)
        {
            // Scans every reference of every connector on a; any reference owned by b counts. Read
            // errors give false.
            try
            {
                ConnectorSet cs = (a.ConnectorManager != null) ? a.ConnectorManager.Connectors : null;
                if (cs == null) return false;
                foreach (Connector ca in cs)
                {
                    if (ca == null) continue;
                    foreach (Connector far in ca.AllRefs)
                    {
                        if (far == null || far.Owner == null) continue;
                        if (far.Owner.Id == b.Id) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool ConnectsBoth(FamilyInstance fitting, Conduit a, Conduit b)
        {
            // Collects the owners of everything attached to the fitting's connectors, excluding
            // the fitting itself, then requires both conduit ids among them.
            var ids = new HashSet<long>();
            try
            {
                ConnectorManager cm = (fitting.MEPModel != null) ? fitting.MEPModel.ConnectorManager : null;
                if (cm == null) return false;
                foreach (Connector c in cm.Connectors)
                {
                    if (c == null) continue;
                    foreach (Connector far in c.AllRefs)
                    {
                        if (far == null || far.Owner == null) continue;
                        if (far.Owner.Id != fitting.Id) ids.Add(far.Owner.Id.Value);
                    }
                }
            }
            catch { return false; }
            return ids.Contains(a.Id.Value) && ids.Contains(b.Id.Value);
        }

        // ---------------- post-creation geometry verification --------------

        /// <summary>
        /// Final geometry check after every joint has its fitting: segment
        /// count, the takeoff-invariant check on the realized connector
        /// positions, then diameter and conduit type per segment.
        /// </summary>
        private bool VerifyPostFittingGeometry(List<Conduit> conduits, RunRebuildPlan plan,
                                               BuildGeometryResult bg, Vec3[] plannedDir,
                                               RunRebuildOutcome outcome)
        {
            // Runs in order: conduit count, the takeoff invariant on realized connector positions,
            // then diameter and type per segment. The first failure stops it.
            int n = plan.Segments.Count;
            if (conduits.Count != n)
            {
                outcome.Failures.Add(RunDiagnostic.Error("VERIFY_COUNT",
                    "Rebuilt " + conduits.Count + " conduit(s) but the plan has " + n + " segment(s).", -1));
                return false;
            }

            // Planned endpoints and the realized connector positions of every
            // segment, sampled independently.
            Vec3[] buildStart = new Vec3[n];
            Vec3[] buildEnd = new Vec3[n];
            Vec3[] built0 = new Vec3[n];
            Vec3[] built1 = new Vec3[n];
            for (int i = 0; i < n; i++)
            {
                // Planned endpoints are used here, not bg's build points. The invariant relates
                // the realized connectors back to the recorded run.
                buildStart[i] = plan.Segments[i].Start;
                buildEnd[i] = plan.Segments[i].End;

                Connector[] connectors = ConnectorsOf(conduits[i]);
                if (connectors.Length < 2)
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_GEOM",
                        "Segment " + (i + 1) + " has no usable connectors after fitting creation.", i));
                    return false;
                }
                built0[i] = ToVec3(connectors[0].Origin);
                built1[i] = ToVec3(connectors[1].Origin);
            }

            // Every planned joint is passed as extended, identified by the segment index it
            // follows.
            List<int> extendedJoints = plan.Fittings
                .Select(f => f.AfterSegmentIndex).ToList();
            GeomVerifyResult takeoff =
                RunRebuildVerify.VerifyTakeoffInvariant(
                    buildStart, buildEnd, built0, built1, extendedJoints,
                    VerifyPointTolFeet, VerifyAngleTolDeg);
            if (!takeoff.Ok)
            {
                // For VERIFY_VERTEX and VERIFY_BEND the index is already a joint index; other
                // codes are clamped into the fitting range. For example, index 5 with three
                // fittings maps to joint 2.
                int joint =
                    (takeoff.Code == "VERIFY_VERTEX" || takeoff.Code == "VERIFY_BEND")
                        ? takeoff.Index
                        : Math.Min(
                            Math.Max(takeoff.Index, 0),
                            Math.Max(0, plan.Fittings.Count - 1));
                // With no fittings, joint stays 0 but is out of range, so the affected segment
                // falls back to the reported index and no JointBuild is attached.
                int aff = (joint >= 0 && joint < plan.Fittings.Count)
                    ? plan.Fittings[joint].AfterSegmentIndex
                    : Math.Max(0, takeoff.Index);
                JointBuild failedJoint = (bg != null && bg.Joints != null && joint >= 0 && joint < bg.Joints.Length)
                    ? bg.Joints[joint] : null;

                WriteJointDiag(
                    BuildDiag("VERIFY(" + takeoff.Code + ")", joint, aff, plan, failedJoint, plannedDir, conduits, null, null),
                    takeoff.Message);

                outcome.Failures.Add(RunDiagnostic.Error(
                    takeoff.Code, takeoff.Message, takeoff.Index));
                return false;
            }

            // ----- diameters ---------------------------------------------------
            for (int j = 0; j < n; j++)
            {
                double expectedDia = plan.Segments[j].DiameterFeet;
                double actualDia = ConduitDiameter(conduits[j]);
                // The diameter is compared only when both values are positive. An unreadable
                // diameter (-1) or an unrecorded one skips the check rather than failing it.
                if (expectedDia > 0.0 && actualDia > 0.0
                    && Math.Abs(actualDia - expectedDia) > VerifyDiameterTolFeet)
                {
                    outcome.Failures.Add(RunDiagnostic.Error("VERIFY_DIA",
                        "Segment " + (j + 1) + " diameter is " + FormatIn(actualDia) +
                        " (expected " + FormatIn(expectedDia) + ").", j));
                    return false;
                }

                string wantedType = plan.Segments[j].ConduitTypeName;
                if (!string.IsNullOrWhiteSpace(wantedType))
                {
                    string actualType = ConduitTypeName(conduits[j]);
                    // Likewise a missing actual type name skips the comparison. Names are compared
                    // case-insensitively in the current culture.
                    if (!string.IsNullOrWhiteSpace(actualType)
                        && !string.Equals(actualType, wantedType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        outcome.Failures.Add(RunDiagnostic.Error("VERIFY_TYPE",
                            "Segment " + (j + 1) + " type is '" + actualType + "' (expected '" + wantedType + "').", j));
                        return false;
                    }
                }
            }

            return true;
        }

        // ---------------- small geometry helpers ---------------------------

        private static Vec3 ToVec3(XYZ p)
        {
            return new Vec3(p.X, p.Y, p.Z);
        }

        private double ConduitDiameter(Conduit c)
        {
            try
            {
                Parameter p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                // Returns -1 as "unknown" when the parameter is missing, not a double, or
                // unreadable.
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            catch { }
            return -1.0;
        }

        private string ConduitTypeName(Conduit c)
        {
            try
            {
                Element t = _doc.GetElement(c.GetTypeId());
                return (t != null) ? t.Name : null;
            }
            catch { return null; }
        }

        private static Connector[] ConnectorsOf(MEPCurve curve)
        {
            // Returns the non-null connectors. Read errors leave an empty or partial array, which
            // callers treat as having no usable connectors.
            var list = new List<Connector>();
            try
            {
                ConnectorSet cs = (curve != null && curve.ConnectorManager != null)
                    ? curve.ConnectorManager.Connectors : null;
                if (cs != null)
                {
                    foreach (Connector c in cs)
                    {
                        if (c != null) list.Add(c);
                    }
                }
            }
            catch { }
            return list.ToArray();
        }

        private static string FormatIn(double feet)
        {
            return (feet * 12.0).ToString("0.####") + " in";
        }

        /// <summary>
        /// Finds the host-model conduit fitting FamilySymbol for a recorded
        /// family/type name. Returns null when no such symbol is loaded.
        /// Matching is case-insensitive on both names.
        /// </summary>
        private FamilySymbol ResolveFittingSymbol(string family, string type)
        {
            try
            {
                // Scans every conduit-fitting symbol and returns the first whose family name and
                // type name both match. A symbol whose Family is null is compared using a null
                // family name.
                List<FamilySymbol> syms = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_ConduitFitting)
                    .Cast<FamilySymbol>()
                    .ToList();
                return syms.FirstOrDefault(s =>
                    string.Equals(s.Family != null ? s.Family.Name : null, family,
                                  StringComparison.CurrentCultureIgnoreCase) &&
                    string.Equals(s.Name, type, StringComparison.CurrentCultureIgnoreCase)); // null if not loaded
            }
            catch (Exception ex)
            {
                RunLogger.Warn("ResolveFittingSymbol failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves the family symbol of the first recorded physical coupling
        /// in the plan that can be found, consulting and filling
        /// <see cref="_couplingCache"/> when the caller supplied one.
        /// </summary>
        private FamilySymbol ResolveRunCouplingSymbol(RunRebuildPlan plan)
        {
            // Walks physical couplings in plan order and returns the first that resolves. If the
            // first recorded type is not loaded but a later one is, the later one becomes the
            // run's Union target; the first joint then fails its own resolution.
            foreach (PlannedFitting pf in plan.Fittings)
            {
                if (!IsPhysicalCoupling(pf)) continue;
                TemplateFitting src = pf.Source;
                var key = new FittingTypeKey(src.FamilyName, src.TypeName);
                FamilySymbol cached;
                if (_couplingCache != null
                    && _couplingCache.TryGetValue(key, out cached) && cached != null)
                {
                    return cached;
                }
                FamilySymbol s = ResolveFittingSymbol(src.FamilyName, src.TypeName);
                if (s != null)
                {
                    if (_couplingCache != null) _couplingCache[key] = s;
                    return s;
                }
            }
            return null;
        }

        private static string SafeSymbolName(FamilySymbol s)
        {
            try
            {
                // Any read error gives "?" for the whole name.
                return (s != null && s.Family != null ? s.Family.Name : "?")
                    + " / " + (s != null ? s.Name : "?");
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Diagnostics only: the element ids of everything a fitting's
        /// connectors are attached to, other than the fitting itself.
        /// </summary>
        private static string FittingConnectorOwners(FamilyInstance fitting)
        {
            // Returns the attached owner ids joined with commas, or "(none)" when nothing is
            // attached or the read failed before any id was found.
            var ids = new HashSet<long>();
            try
            {
                ConnectorManager cm = (fitting.MEPModel != null)
                    ? fitting.MEPModel.ConnectorManager : null;
                if (cm != null)
                {
                    foreach (Connector c in cm.Connectors)
                    {
                        foreach (Connector far in c.AllRefs)
                        {
                            if (far == null || far.Owner == null) continue;
                            if (far.Owner.Id != fitting.Id) ids.Add(far.Owner.Id.Value);
                        }
                    }
                }
            }
            catch { }
            return ids.Count == 0 ? "(none)" : string.Join(",", ids);
        }

        /// <summary>
        /// Verifies a just-created physical coupling against the recorded
        /// source coupling: its connector separation must match the recorded
        /// one, and its family/type must match the recorded family/type. A
        /// mismatch is an explicit failure.
        /// </summary>
        private bool VerifyCouplingFidelity(FamilyInstance fitting, TemplateFitting src,
                                            int j, RunRebuildOutcome outcome)
        {
            // Separation is checked before type. Each check is skipped when its inputs are
            // unknown: a negative separation on either side, or no recorded family/type.
            if (fitting == null)
            {
                outcome.Failures.Add(RunDiagnostic.Error(
                    "VERIFY_COUPLING", "Coupling " + (j + 1) + " produced no fitting element.", j));
                return false;
            }

            double actualSep = FittingConnectorSeparation(fitting);
            // The expected separation is the distance between the recorded A and B connector
            // coordinates, or -1 when there is no source.
            double expectedSep = src != null
                ? new Vec3(src.ConnAX, src.ConnAY, src.ConnAZ).DistanceTo(
                    new Vec3(src.ConnBX, src.ConnBY, src.ConnBZ))
                : -1.0;
            string actualFamily = null, actualType = null;
            try
            {
                FamilySymbol sym = fitting.Symbol;
                if (sym != null) { actualType = sym.Name; if (sym.Family != null) actualFamily = sym.Family.Name; }
            }
            catch { }

            // Always log what Revit actually created.
            RunLogger.Info("[CouplingFidelity] run='" + _runLabel + "' joint " + (j + 1)
                + " requestedSep(in)=" + FormatIn(expectedSep)
                + " actualSep(in)=" + FormatIn(actualSep)
                + " family='" + actualFamily + " / " + actualType
                + "' connectorOwners=" + FittingConnectorOwners(fitting));

            if (expectedSep >= 0 && actualSep >= 0
                && !FittingFidelity.SeparationMatches(expectedSep, actualSep, FittingFidelity.SeparationTolFeet))
            {
                outcome.Failures.Add(RunDiagnostic.Error("VERIFY_COUPLING_SEP",
                    "Coupling " + (j + 1) + " connector separation " + FormatIn(actualSep)
                    + " does not match the recorded source " + FormatIn(expectedSep)
                    + " — the rebuilt coupling is not the recorded fitting.", j));
                return false;
            }
            if (src != null
                && FittingFidelity.HasRecordedType(src.FamilyName, src.TypeName)
                && !FittingFidelity.TypeMatches(src.FamilyName, src.TypeName, actualFamily, actualType))
            {
                outcome.Failures.Add(RunDiagnostic.Error("VERIFY_COUPLING_TYPE",
                    "Coupling " + (j + 1) + " is '" + actualFamily + " / " + actualType
                    + "' but the source is '" + src.FamilyName + " / " + src.TypeName + "'.", j));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maximum pairwise connector distance on a fitting instance.
        /// Returns -1 when the instance is unreadable.
        /// </summary>
        private static double FittingConnectorSeparation(FamilyInstance fitting)
        {
            try
            {
                ConnectorManager cm = (fitting.MEPModel != null) ? fitting.MEPModel.ConnectorManager : null;
                if (cm == null) return -1.0;
                var pts = new List<XYZ>();
                foreach (Connector c in cm.Connectors)
                {
                    if (c != null) pts.Add(c.Origin);
                }
                if (pts.Count < 2) return -1.0;
                // Returns the largest distance between any two connectors. For a two-connector
                // coupling whose connectors are 0.25 ft apart, that is 0.25.
                double max = 0.0;
                for (int i = 0; i < pts.Count; i++)
                    for (int j = i + 1; j < pts.Count; j++)
                    {
                        double d = pts[i].DistanceTo(pts[j]);
                        if (d > max) max = d;
                    }
                return max;
            }
            catch { return -1.0; }
        }

        /// <summary>
        /// Returns the curve's connector nearest to the point, if one lies
        /// within JoinTol; otherwise null.
        /// </summary>
        private static Connector FindConnectorAt(MEPCurve curve, XYZ point)
        {
            if (curve == null || point == null) return null;
            // Returns the connector nearest to point within JoinTol; on equal distances the first
            // one found is kept.
            double best = double.MaxValue;
            Connector selected = null;
            try
            {
                ConnectorSet cs = curve.ConnectorManager != null ? curve.ConnectorManager.Connectors : null;
                if (cs == null) return null;
                foreach (Connector c in cs)
                {
                    if (c == null) continue;
                    double d = c.Origin.DistanceTo(point);
                    if (d < best && d <= JoinTol)
                    {
                        best = d;
                        selected = c;
                    }
                }
            }
            catch { }
            return selected;
        }

        /// <summary>
        /// End-only automatic connect: connects only the first and last
        /// conduits' free end connectors, and only to a single compatible
        /// free connector at the run's end point. Mid-run joints are not
        /// reconnected here.
        /// </summary>
        private int TryConnectEnds(List<Conduit> conduits, RunRebuildPlan plan,
                                   RunRebuildOutcome outcome)
        {
            // Returns how many ends were connected, from 0 to 2. The first conduit is paired with
            // the first world point and the last conduit with the last. A single-conduit run tries
            // both of its ends.
            int n = 0;
            if (conduits.Count == 0) return 0;
            try
            {
                // Indexing an empty WorldPoints list throws, which the outer catch turns into a
                // warning.
                var targets = new List<XYZ>
                {
                    ToXyz(plan.WorldPoints[0]),
                    ToXyz(plan.WorldPoints[plan.WorldPoints.Count - 1])
                };
                var ends = new List<Conduit> { conduits[0], conduits[conduits.Count - 1] };
                for (int e = 0; e < targets.Count; e++)
                {
                    Connector near = FindConnectorAt(ends[e], targets[e]);
                    // Only a free connector at the exact end point is extended to a neighbour; an
                    // end that is already connected is left alone.
                    if (near != null && !near.IsConnected)
                    {
                        Connector other = FindCompatibleNearbyConnector(near, targets[e]);
                        if (other != null)
                        {
                            try { near.ConnectTo(other); n++; }
                            catch (Exception cex)
                            {
                                // End-connect failures are warnings, never failures, so they do
                                // not roll the run back.
                                outcome.Warnings.Add(RunDiagnostic.Warning("CONNECT",
                                    "End connect failed: " + cex.Message, -1));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                outcome.Warnings.Add(RunDiagnostic.Warning("CONNECT",
                    "Connect-ends skipped: " + ex.Message, -1));
            }
            return n;
        }

        private Connector FindCompatibleNearbyConnector(Connector src, XYZ at)
        {
            // Scans every conduit in the document, this run's own conduits included. It skips
            // connected connectors, connectors on the same element, ones outside
            // ConnectSearchFeet, and incompatible ones.
            Connector selected = null;
            var compatible = new List<Connector>();
            try
            {
                FilteredElementCollector coll = new FilteredElementCollector(_doc).OfClass(typeof(Conduit));
                foreach (Conduit c in coll.Cast<Conduit>())
                {
                    if (c.ConnectorManager == null) continue;
                    foreach (Connector other in c.ConnectorManager.Connectors)
                    {
                        if (other == null || other.IsConnected) continue;
                        if (other.Owner != null && src.Owner != null && other.Owner.Id == src.Owner.Id) continue;
                        if (other.Origin.DistanceTo(at) > RunTemplateTolerances.ConnectSearchFeet) continue;
                        if (!SameDomainShapeSize(src, other)) continue;
                        compatible.Add(other);
                    }
                }
            }
            catch (Exception ex) { RunLogger.Warn("FindCompatibleNearbyConnector failed: " + ex.Message); }
            // Only a single candidate is accepted. Zero or several candidates return null, so an
            // ambiguous end stays open.
            if (compatible.Count == 1)
            {
                selected = compatible[0];
            }
            return selected;
        }

        private static bool SameDomainShapeSize(Connector a, Connector b)
        {
            try
            {
                // Domain and shape must match, and round connectors must also agree in radius
                // within 0.0001 ft; non-round shapes pass on shape alone.
                if (a.Domain != b.Domain) return false;
                if (a.Shape != b.Shape) return false;
                if (a.Shape == ConnectorProfileType.Round)
                {
                    // Internal radius feet: ~0.0001' = 0.03 mm.
                    return Math.Abs(a.Radius - b.Radius) <= 0.0001;
                }
                return true;
            }
            catch { return false; }
        }

        private RunInstanceStamp MakeStamp(ConduitRunTemplate template, string runInstanceId, int seq)
        {
            // TemplateId is null when no template was supplied; SequenceNumber follows the order
            // set in the finalize loop.
            return new RunInstanceStamp
            {
                TemplateId = template != null ? template.TemplateId : null,
                RunInstanceId = runInstanceId,
                SequenceNumber = seq,
                CreationVersion = _creationVersion
            };
        }

        private static XYZ ToXyz(Vec3 v)
        {
            // Copies the coordinates unchanged; both Vec3 and XYZ values here are in internal
            // feet.
            return new XYZ(v.X, v.Y, v.Z);
        }
    }
}
