/*
 * Fits a recorded conduit run between a requested start and end point. Solve orients the segments,
 * rotates their directions about Z, and measures the gap between the rigidly placed end and the
 * requested end. It spreads that gap over the chosen stretch segments by least squares. Unresolved
 * gaps and too-short segments become errors that stop it before rebuilding; otherwise Reconstruct
 * shifts each segment by the growth of the segments before it, and fittings and bend checks
 * follow. SolveGroup solves one reference run, then reapplies its length changes, keyed by
 * original segment index, to every run offset by its recorded anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Fits a recorded conduit run between a requested start point and end point.
    ///
    ///   1. the segments are oriented (mirror, reverse) and rotated into world edge directions;
    ///   2. the gap between the rigidly placed end and the requested end is spread over the permitted
    ///      stretch segments by least squares;
    ///   3. the route is rebuilt with exactly those length changes;
    ///   4. fittings are recomputed by PlannedFittingBuilder on the rebuilt geometry;
    ///   5. recorded bend angles are compared with the rebuilt fittings, with a warning on change.
    /// </summary>
    public static class FitSolver
    {
        /// <summary>
        /// Diagnostic codes placed on RunDiagnostic entries: CodeStretch and CodeTranslationOnly go
        /// out as info, CodeGroupNoAnchor and CodeBendChanged as warnings, and the rest as errors.
        /// </summary>
        public const string CodeUnresolved = "FIT_UNRESOLVED";
        public const string CodeNoStretch = "FIT_NO_STRETCH";
        public const string CodeSegmentTooShort = "FIT_SEGMENT_TOO_SHORT";
        public const string CodeStretch = "FIT_STRETCH";
        public const string CodeTranslationOnly = "FIT_TRANSLATION_ONLY";
        public const string CodeLegacy = "FIT_LEGACY";
        public const string CodeUnsupported = "FIT_UNSUPPORTED";
        public const string CodeEmpty = "FIT_EMPTY";
        public const string CodeGroupNoAnchor = "FIT_GROUP_NO_ANCHOR";
        public const string CodeBendChanged = "FIT_BEND_CHANGED";

        /// <summary>Residual beyond which the displacement is considered unresolved, in
        /// absolute world feet (about 0.003 inch).</summary>
        public const double ResidualToleranceFeet = 0.00025;

        /// <summary>Shortest segment that can still be built, in feet (half an inch).</summary>
        private const double MinimumBuildableLengthFeet = 0.5 / 12.0;

        public static FitResult Solve(ConduitRunTemplate template, FitRequest req)
        {
            var result = new FitResult();
            // A null request is replaced by a default FitRequest, so mirror, reverse, rotation and
            // stretch choices all take their default values.
            if (req == null) req = new FitRequest();
            if (!GuardTemplate(template, result)) return result;

            // Oriented positions are relative to the first oriented segment's start, already
            // mirrored and reversed; rotation by R degrees is applied afterwards, so mirroring
            // always happens before rotation.
            var o = Oriented.Build(template, req.Mirror, req.Reverse);
            double R = req.RotationDeg;

            // Rigidly placed end and displacement delta (absolute world feet).
            // delta = requested end - rigidly placed end
            var worldDir = new Vec3[o.Count];
            // These rotated unit directions serve both as the least-squares columns and as the
            // alignment test when stretch segments are recommended.
            for (int i = 0; i < o.Count; i++) worldDir[i] = VecMath.RotateAboutZ(o.Dir[i], R);

            // Where the run ends if placed with no stretching. Example: start (0,0,0), last RelEnd
            // (10,0,0), R = 0 and requested end (12,0,0) give originalEnd (10,0,0) and delta
            // (2,0,0).
            var originalEnd = req.Start.Point + VecMath.RotateAboutZ(o.RelEnd[o.Count - 1], R);
            var delta = req.End.Point - originalEnd;

            // === Stretch-segment resolution ===
            var stretchPositions = ResolveStretchPositions(o, req, worldDir, delta, result);

            // === Least-squares solve ===
            var cols = new List<Vec3>(stretchPositions.Count);
            foreach (var p in stretchPositions) cols.Add(worldDir[p]);
            // With no stretch positions, LeastSquares returns empty deltas and the whole delta as
            // residual; positions not stretched keep a zero in deltaByPos.
            LeastSquares(cols, delta, out var deltas, out var residual);
            var deltaByPos = new double[o.Count];
            for (int i = 0; i < stretchPositions.Count; i++) deltaByPos[stretchPositions[i]] = deltas[i];

            // The gap size is tested first, so a gap within tolerance is reported as rigid
            // placement even when stretch segments were chosen.
            if (delta.Length <= ResidualToleranceFeet)
            {
                result.Diagnostics.Add(RunDiagnostic.Info(CodeTranslationOnly,
                    "The route fits by rigid placement — no segment needs to stretch."));
            }
            else if (stretchPositions.Count == 0)
            {
                result.HasUnresolved = true;
                // Here the whole gap is unresolved; in the next branch only the least-squares
                // residual is.
                result.UnresolvedDisplacement = delta;
                result.Diagnostics.Add(RunDiagnostic.Error(CodeNoStretch,
                    "No straight segment is permitted to stretch, so the " + Fmt(delta.Length) +
                    " gap between the points cannot be absorbed."));
            }
            else if (residual.Length > ResidualToleranceFeet)
            {
                result.HasUnresolved = true;
                result.UnresolvedDisplacement = residual;
                result.Diagnostics.Add(RunDiagnostic.Error(CodeUnresolved,
                    "The permitted stretch segments cannot reach the end point. Unresolved displacement " +
                    XyzInches(residual) + " (choose a stretch segment aligned with it, or move the end point)."));
            }

            // === Segment reports + stretch diagnostics ===
            BuildReports(template, o, deltaByPos, result);

            for (int i = 0; i < o.Count; i++)
            {
                // Only segments whose length actually changes are checked. Example: length 0.5 ft
                // with change −0.48 ft gives 0.02 ft, below the half-inch minimum of about 0.0417
                // ft, so it is an error.
                if (Math.Abs(deltaByPos[i]) < 1e-12) continue;
                double proposed = o.Len[i] + deltaByPos[i];
                if (proposed < MinimumBuildableLengthFeet)
                    result.Diagnostics.Add(RunDiagnostic.Error(CodeSegmentTooShort,
                        "Segment " + (o.OrigIndex[i] + 1) + " would become " + Fmt(proposed) +
                        " — shorter than the minimum buildable length.", o.OrigIndex[i]));
            }

            // Reported stretch indices are original segment indices, sorted ascending whatever the
            // orientation.
            foreach (var p in stretchPositions) result.UsedStretchIndices.Add(o.OrigIndex[p]);
            result.UsedStretchIndices.Sort();

            // Any error from the gap or length checks ends the fit here, before any plan is built,
            // so Plans stays empty.
            if (result.ErrorCount > 0)
            {
                result.Ok = false;
                result.Feasibility = RunFeasibility.Unsupported;
                return result;
            }

            // === Reconstruct ===
            var rebuilt = Reconstruct(template, o, R, req.Start.Point, deltaByPos,
                req.OverrideConduitTypeName, req.OverrideDiameterFeet);

            // verify recorded bend angles still present on the rebuilt fittings
            VerifyBendsPreserved(template, rebuilt, result);

            // Only error diagnostics are copied from the plan; the plan's own warnings stay on the
            // plan, while bend warnings added by VerifyBendsPreserved count toward the result's
            // feasibility.
            result.Plans.Add(rebuilt);
            foreach (var d in rebuilt.Diagnostics)
                if (d.Severity == RunDiagnosticSeverity.Error) result.Diagnostics.Add(d);
            result.Ok = rebuilt.CanBuild && result.ErrorCount == 0;
            result.Feasibility = result.WarningCount > 0 ? RunFeasibility.OkWithWarnings : RunFeasibility.Ok;
            // Applied last so that an unbuildable plan overrides the feasibility set from the
            // warning count.
            if (!rebuilt.CanBuild) { result.Ok = false; result.Feasibility = RunFeasibility.Unsupported; }
            return result;
        }

        public static FitResult SolveGroup(IList<ConduitRunTemplate> runs, int referenceIndex, FitRequest req)
        {
            var result = new FitResult();
            if (req == null) req = new FitRequest();
            if (runs == null || runs.Count == 0)
            {
                result.Diagnostics.Add(RunDiagnostic.Error(CodeEmpty, "The group has no runs."));
                return result;
            }
            // An out-of-range reference index falls back to the first run.
            if (referenceIndex < 0 || referenceIndex >= runs.Count) referenceIndex = 0;
            var reference = runs[referenceIndex];

            // Solve's plan is not copied; every run, including the reference, is rebuilt in the
            // loop below, while reports and stretch indices come from the reference.
            var single = Solve(reference, req);
            result.Diagnostics.AddRange(single.Diagnostics);
            result.SegmentReports = single.SegmentReports;
            result.UsedStretchIndices = single.UsedStretchIndices;
            result.UnresolvedDisplacement = single.UnresolvedDisplacement;
            result.HasUnresolved = single.HasUnresolved;
            result.OriginalTotalLengthFeet = single.OriginalTotalLengthFeet;
            result.ProposedTotalLengthFeet = single.ProposedTotalLengthFeet;
            if (!single.Ok)
            {
                result.Ok = false;
                result.Feasibility = RunFeasibility.Unsupported;
                return result;
            }

            // === Derive per-orig-index deltas from the reference run, then re-apply them to every
            // run, offset by its recorded anchor. If any run lacks an anchor, all runs share the
            // start point and a group warning is reported. ===
            var o = Oriented.Build(reference, req.Mirror, req.Reverse);
            // Recomputes the same gap as Solve did, because Solve returns only original indices
            // and not the per-segment length changes.
            var originalEnd = req.Start.Point + VecMath.RotateAboutZ(o.RelEnd[o.Count - 1], req.RotationDeg);
            var delta = req.End.Point - originalEnd;

            // Recompute per-segment length deltas for the reference run for reuse as "model" deltas.
            var worldDir = new Vec3[o.Count];
            for (int i = 0; i < o.Count; i++) worldDir[i] = VecMath.RotateAboutZ(o.Dir[i], req.RotationDeg);
            var positions = new List<int>();
            // Maps each used original index back to its oriented position. Column order may differ
            // from Solve's, but each change is its column dotted with one world-space vector, so
            // the values match.
            foreach (int origIdx in single.UsedStretchIndices)
                for (int i = 0; i < o.Count; i++) if (o.OrigIndex[i] == origIdx) { positions.Add(i); break; }
            var cols = new List<Vec3>();
            foreach (var p in positions) cols.Add(worldDir[p]);
            LeastSquares(cols, delta, out var deltasArr, out _);
            var deltaByOrigIndex = new Dictionary<int, double>();
            // Keyed by original index, so every run picks up the change for segments whose
            // recorded Index matches; other segments keep their length.
            for (int i = 0; i < positions.Count; i++) deltaByOrigIndex[o.OrigIndex[positions[i]]] = deltasArr[i];

            bool allAnchored = true;
            // A null run counts as unanchored, which forces every run onto the shared start point.
            foreach (var r in runs) if (r == null || !r.HasAnchorWorld) { allAnchored = false; break; }
            if (!allAnchored && runs.Count > 1)
                result.Diagnostics.Add(RunDiagnostic.Warning(CodeGroupNoAnchor,
                    "One or more runs lack a recorded anchor; group spacing falls back to a shared start point."));

            // Read even when some run lacks an anchor; in that case the offsets below are zero and
            // the value is unused.
            var referenceAnchor = reference.AnchorWorld;

            for (int i = 0; i < runs.Count; i++)
            {
                var run = runs[i];
                if (run == null) continue;
                // A non-rebuildable run gets a numbered error and no plan; that error makes the
                // group result not Ok.
                if (!run.IsRebuildable)
                {
                    result.Diagnostics.Add(RunDiagnostic.Error(CodeLegacy,
                        "Run " + (i + 1) + ": " + (run.LegacyReason ?? "Legacy/Incompatible route — re-record it to fit.")));
                    continue;
                }
                var oi = Oriented.Build(run, req.Mirror, req.Reverse);
                // The offset is the run's anchor relative to the reference anchor, in the recorded
                // frame.
                var offset = allAnchored ? (run.AnchorWorld - referenceAnchor) : Vec3.Zero;

                // mirror and rotate the offset into the transformed frame before placing
                var offsetT = offset;
                // Mirroring negates Y, as Oriented.Build does to segment endpoints, and is applied
                // before rotation so the offset matches the transformed run.
                if (req.Mirror) offsetT = new Vec3(offsetT.X, -offsetT.Y, offsetT.Z);
                offsetT = VecMath.RotateAboutZ(offsetT, req.RotationDeg);
                // Each run starts at the requested start plus its transformed offset, keeping its
                // recorded spacing from the reference run.
                var insertion = req.Start.Point + offsetT;

                // map deltas by orig index for this run's oriented ordering
                var byPos = new double[oi.Count];
                // Positions whose original index has no entry keep a zero change.
                for (int k = 0; k < oi.Count; k++)
                    if (deltaByOrigIndex.TryGetValue(oi.OrigIndex[k], out var d)) byPos[k] = d;

                var rebuilt = Reconstruct(run, oi, req.RotationDeg, insertion, byPos,
                    req.OverrideConduitTypeName, req.OverrideDiameterFeet);
                // Group runs get no length check before rebuilding; Reconstruct flags too-short
                // segments on the plan, and those errors reach the result only when the plan
                // cannot be built.
                VerifyBendsPreserved(run, rebuilt, result);
                result.Plans.Add(rebuilt);
                if (!rebuilt.CanBuild)
                {
                    // propagate errors from each run rebuild onto the group result
                    foreach (var d in rebuilt.Diagnostics)
                        if (d.Severity == RunDiagnosticSeverity.Error)
                            result.Diagnostics.Add(d);
                }
            }

            // An empty plan list, for example when every run is null or legacy, counts as not Ok.
            bool allOk = result.Plans.Count > 0;
            foreach (var p in result.Plans) if (!p.CanBuild) { allOk = false; break; }
            result.Ok = result.ErrorCount == 0 && allOk;
            result.Feasibility = result.Ok
                ? (result.WarningCount > 0 ? RunFeasibility.OkWithWarnings : RunFeasibility.Ok)
                : RunFeasibility.Unsupported;
            return result;
        }

        // ---------------------------------------------------------------- guards
        private static bool GuardTemplate(ConduitRunTemplate t, FitResult result)
        {
            // Checks run in order (empty, legacy, unsupported) and the first failure is the only
            // error reported.
            if (t == null || t.Segments == null || t.Segments.Count == 0)
            {
                result.Diagnostics.Add(RunDiagnostic.Error(CodeEmpty, "The route has no recorded conduit segments and cannot be fitted."));
                return false;
            }
            if (!t.IsRebuildable)
            {
                result.Diagnostics.Add(RunDiagnostic.Error(CodeLegacy,
                    t.LegacyReason ?? "Legacy/Incompatible route — re-record it to fit."));
                return false;
            }
            if (t.ContainsUnsupported)
            {
                result.Diagnostics.Add(RunDiagnostic.Error(CodeUnsupported,
                    "The recorded route contains unsupported elements and cannot be fitted."));
                return false;
            }
            return true;
        }

        // ---------------------------------------------------------------- stretch resolution
        /// <summary>Pick the set of oriented segment positions to be absorbed by stretch.
        /// Order: explicit user list → recommended (greedy aligned) → none.</summary>
        private static List<int> ResolveStretchPositions(Oriented o, FitRequest req, Vec3[] worldDir, Vec3 delta, FitResult result)
        {
            var positions = new List<int>();
            // A non-empty user list replaces recommendation entirely, even if every listed segment
            // is locked or absent, which leaves no stretch positions.
            bool haveUser = req.StretchSegmentIndices != null && req.StretchSegmentIndices.Count > 0;
            if (haveUser)
            {
                for (int i = 0; i < o.Count; i++)
                {
                    int orig = o.OrigIndex[i];
                    if (!req.StretchSegmentIndices.Contains(orig)) continue;
                    if (req.LockedSegmentIndices != null && req.LockedSegmentIndices.Contains(orig)) continue; // locked wins
                    positions.Add(i);
                }
                return positions;
            }

            // With recommendation off and no user list, the result is empty, and Solve reports
            // FIT_NO_STRETCH unless the gap is within tolerance.
            if (!req.AutoRecommendStretch) return positions;

            // Recommendation: greedily add segments most aligned with the remaining displacement,
            // skipping locked ones, until the residual is resolved or there is nothing left.
            if (delta.Length <= ResidualToleranceFeet) return positions;

            var chosen = new List<int>();
            // At most one segment is added per pass, so there are at most Count passes. Example:
            // residual (2,1,0) with segments along X and Y picks X first (alignment 2); the new
            // residual (0,1,0) then picks Y.
            for (int pass = 0; pass < o.Count; pass++)
            {
                int bestPos = -1;
                // Starting at the tolerance means a segment must align with the residual by more
                // than the tolerance to be chosen.
                double bestAlign = ResidualToleranceFeet;
                // recompute residual at the current subset
                var cols = new List<Vec3>();
                foreach (var c in chosen) cols.Add(worldDir[c]);
                LeastSquares(cols, delta, out _, out var res);
                if (res.Length <= ResidualToleranceFeet) break;

                for (int i = 0; i < o.Count; i++)
                {
                    if (chosen.Contains(i)) continue;
                    int orig = o.OrigIndex[i];
                    if (req.LockedSegmentIndices != null && req.LockedSegmentIndices.Contains(orig)) continue;
                    if (o.Len[i] <= MinimumBuildableLengthFeet) continue; // can't shrink safely
                    double align = Math.Abs(worldDir[i].Dot(res));
                    if (align > bestAlign) { bestAlign = align; bestPos = i; }
                }
                if (bestPos < 0) break;
                chosen.Add(bestPos);
            }
            // Returned in oriented-position order, like the user-list branch.
            chosen.Sort();
            return chosen;
        }

        /// <summary>Least-squares fit of target by the sum of d[i]*cols[i] via a pseudo-inverse.
        /// Returns deltas aligned with cols and the residual target-versus-span.</summary>
        internal static void LeastSquares(IList<Vec3> cols, Vec3 target, out double[] deltas, out Vec3 residual)
        {
            // deltas always has one slot per column; with no columns, nothing is spanned and the
            // residual is the whole target.
            deltas = new double[cols?.Count ?? 0];
            if (cols == null || cols.Count == 0) { residual = target; return; }
            var m = Mat3Sym.FromColumns(cols);
            var d = m.PseudoInverseTimes(target, 1e-12);
            // Each column's length change is its projection onto the world-space vector d.
            // Example: one column along X and target (2,1,0) give a change of 2 and a residual of
            // (0,1,0).
            for (int i = 0; i < cols.Count; i++) deltas[i] = cols[i].Dot(d);
            var span = m.Multiply(d);
            residual = target - span;
        }

        // ---------------------------------------------------------------- builders
        private static void BuildReports(ConduitRunTemplate template, Oriented o, double[] deltaByPos, FitResult result)
        {
            // Proposed lengths use the geometric oriented length plus the change, while the
            // original total sums the recorded LengthFeet values.
            var proposedLenByIndex = new Dictionary<int, double>();
            for (int i = 0; i < o.Count; i++) proposedLenByIndex[o.OrigIndex[i]] = o.Len[i] + deltaByPos[i];

            var stretchedSet = new HashSet<int>();
            for (int i = 0; i < o.Count; i++)
                if (Math.Abs(deltaByPos[i]) >= 1e-12) stretchedSet.Add(o.OrigIndex[i]);

            double totalOrig = 0, totalProp = 0;
            for (int i = 0; i < template.Segments.Count; i++)
            {
                var s = template.Segments[i];
                proposedLenByIndex.TryGetValue(s.Index, out double proposed);
                var rep = new FitSegmentReport
                {
                    Index = s.Index,
                    OriginalLengthFeet = s.LengthFeet,
                    ProposedLengthFeet = proposed,
                    Stretched = stretchedSet.Contains(s.Index),
                };
                result.SegmentReports.Add(rep);
                totalOrig += s.LengthFeet;
                totalProp += proposed;
                // Only changed segments get an info line; the change is written with a leading "+"
                // when it is zero or positive.
                if (rep.Stretched)
                    result.Diagnostics.Add(RunDiagnostic.Info(CodeStretch,
                        "Segment " + (s.Index + 1) + " stretches from " + Fmt(rep.OriginalLengthFeet) + " to " +
                        Fmt(rep.ProposedLengthFeet) + " (" + (rep.DeltaFeet >= 0 ? "+" : "") + Fmt(rep.DeltaFeet) + ").", s.Index));
            }
            result.OriginalTotalLengthFeet = totalOrig;
            result.ProposedTotalLengthFeet = totalProp;
        }

        private static RunRebuildPlan Reconstruct(ConduitRunTemplate template, Oriented o, double R,
            Vec3 insertion, double[] deltaByPos, string overrideType, double overrideDia)
        {
            var plan = new RunRebuildPlan();
            bool overType = !string.IsNullOrWhiteSpace(overrideType);
            bool overDia = overrideDia > 0;

            var extra = new Vec3[o.Count];
            // World vector by which segment i grows: its rotated direction times its signed length
            // change.
            for (int i = 0; i < o.Count; i++) extra[i] = VecMath.RotateAboutZ(o.Dir[i], R) * deltaByPos[i];

            var tAcc = Vec3.Zero;          // cumulative stretch offset so far in the transformed frame
            var worldPts = new List<Vec3>(2 * o.Count);
            double total = 0;

            for (int i = 0; i < o.Count; i++)
            {
                var src = FindByIndex(template, o.OrigIndex[i]);
                var transStart = insertion + VecMath.RotateAboutZ(o.RelStart[i], R);
                var transEnd = insertion + VecMath.RotateAboutZ(o.RelEnd[i], R);
                var prevExtra = tAcc;
                var curExtra = tAcc + extra[i];

                // Each start moves by the growth of all earlier segments and each end by that plus
                // its own, so joints stay connected. Example: A from (0,0,0) to (10,0,0) stretched
                // by 2 ends at (12,0,0), and B then runs from (12,0,0) to (12,5,0).
                var newStart = transStart + prevExtra;
                var newEnd = transEnd + curExtra;
                tAcc = curExtra;

                double proposed = o.Len[i] + deltaByPos[i];
                // The geometric length is the absolute value of the proposed length, so a negative
                // proposal builds a reversed segment; the check below uses the signed value to
                // catch it.
                double geomLen = newStart.DistanceTo(newEnd);
                total += geomLen;
                worldPts.Add(newStart);
                worldPts.Add(newEnd);

                // Index is the oriented position, not the original index, which stays reachable
                // through Source. Type and diameter come from the override, then the segment, then
                // the template.
                var seg = new PlannedSegment
                {
                    Index = i,
                    Start = newStart,
                    End = newEnd,
                    LengthFeet = geomLen,
                    Orientation = VecMath.Classify(newEnd - newStart),
                    ConduitTypeName = overType ? overrideType : (!string.IsNullOrWhiteSpace(src.ConduitTypeName) ? src.ConduitTypeName : template.ConduitTypeName),
                    DiameterFeet = overDia ? overrideDia : (src.DiameterFeet > 0 ? src.DiameterFeet : template.DiameterFeet),
                    LevelName = !string.IsNullOrWhiteSpace(src.LevelName) ? src.LevelName : template.LevelName,
                    Source = src,
                };
                plan.Segments.Add(seg);

                if (proposed < MinimumBuildableLengthFeet)
                    plan.Diagnostics.Add(RunDiagnostic.Error(CodeSegmentTooShort,
                        "Segment " + (o.OrigIndex[i] + 1) + " is " + Fmt(proposed) + " — shorter than the minimum buildable length (or reversed).", i));
            }

            plan.WorldPoints = worldPts;
            plan.TotalLengthFeet = total;

            // Fittings are built after all segments exist and can add diagnostics to the plan,
            // which then count toward its feasibility below.
            plan.Fittings.AddRange(PlannedFittingBuilder.Build(plan.Segments, template, plan.Diagnostics));

            if (plan.ErrorCount > 0) plan.Feasibility = RunFeasibility.Unsupported;
            else if (plan.WarningCount > 0) plan.Feasibility = RunFeasibility.OkWithWarnings;
            else plan.Feasibility = RunFeasibility.Ok;

            return plan;
        }

        private static void VerifyBendsPreserved(ConduitRunTemplate template, RunRebuildPlan plan, FitResult result)
        {
            // Only elbows with a positive recorded angle are compared, with a 0.25° tolerance.
            // Example: 90° recorded and 89.8° rebuilt pass; 89.5° gives a warning.
            if (template.Fittings == null) return;
            foreach (var f in plan.Fittings)
            {
                if (f.Source == null) continue;
                if (f.Source.Kind != FittingKind.Elbow) continue;
                double recorded = f.Source.BendAngleDeg;
                if (recorded <= 0) continue;
                if (Math.Abs(f.BendAngleDeg - recorded) > 0.25)
                    result.Diagnostics.Add(RunDiagnostic.Warning(CodeBendChanged,
                        "Bend after segment " + (f.AfterSegmentIndex + 1) + " changed from " +
                        recorded.ToString("0.#") + "° to " + f.BendAngleDeg.ToString("0.#") + "°.",
                        f.AfterSegmentIndex));
            }
        }

        private static TemplateSegment FindByIndex(ConduitRunTemplate t, int index)
        {
            // Linear search returning the first segment with a matching Index, or null.
            foreach (var s in t.Segments) if (s.Index == index) return s;
            return null;
        }

        /// <summary>
        /// Example: 0.5 ft formats as "6 in".
        /// </summary>
        private static string Fmt(double feet) { return (feet * 12.0).ToString("0.###") + " in"; }

        private static string XyzInches(Vec3 v)
        {
            // Each component is converted to inches and shown with up to two decimals.
            return "(" + (v.X * 12.0).ToString("0.##") + ", " + (v.Y * 12.0).ToString("0.##") + ", " + (v.Z * 12.0).ToString("0.##") + ") in";
        }

        /// <summary>Effective oriented view of a template: per-position edge vectors in the recorded
        /// orientation after optional mirror/reverse transforms. Position P corresponds to
        /// OrigIndex[P]; RelStart/RelEnd are in feet relative to the first segment's start, in the transformed frame.</summary>
        private sealed class Oriented
        {
            /// <summary>
            /// All arrays have Count entries and are indexed by oriented position.
            /// </summary>
            public int Count;
            public int[] OrigIndex;
            public Vec3[] RelStart;
            public Vec3[] RelEnd;
            public Vec3[] Dir;
            public double[] Len;

            public static Oriented Build(ConduitRunTemplate t, bool mirror, bool reverse)
            {
                int n = t.Segments.Count;
                var origIdx = new int[n];
                var starts = new Vec3[n];
                var ends = new Vec3[n];
                for (int i = 0; i < n; i++)
                {
                    var s = t.Segments[i];
                    var start = s.StartDelta;
                    var end = s.EndDelta;
                    // Mirroring negates Y on both endpoints before any reversal.
                    if (mirror) { start = new Vec3(start.X, -start.Y, start.Z); end = new Vec3(end.X, -end.Y, end.Z); }
                    starts[i] = start; ends[i] = end; origIdx[i] = s.Index;
                }
                if (reverse)
                {
                    // Reversing the order and swapping each segment's endpoints makes the last
                    // recorded end the new start. Example: (0,0,0)→(10,0,0) then (10,0,0)→(10,5,0)
                    // becomes (10,5,0)→(10,0,0) then (10,0,0)→(0,0,0).
                    Array.Reverse(starts); Array.Reverse(ends); Array.Reverse(origIdx);
                    for (int i = 0; i < n; i++) { var tmp = starts[i]; starts[i] = ends[i]; ends[i] = tmp; }
                }
                // With the example above, the anchor is (10,5,0) and the last RelEnd is
                // (−10,−5,0).
                var anchor = starts[0]; // first segment start = the fixed start point
                var o = new Oriented
                {
                    Count = n,
                    OrigIndex = origIdx,
                    RelStart = new Vec3[n],
                    RelEnd = new Vec3[n],
                    Dir = new Vec3[n],
                    Len = new double[n],
                };
                for (int i = 0; i < n; i++)
                {
                    o.RelStart[i] = starts[i] - anchor;
                    o.RelEnd[i] = ends[i] - anchor;
                    // Dir and Len come from the same relative vector, so RelEnd equals RelStart
                    // plus Dir times Len, which Reconstruct relies on when it adds length along
                    // Dir.
                    var v = o.RelEnd[i] - o.RelStart[i];
                    o.Len[i] = v.Length;
                    o.Dir[i] = v.Normalized(1e-9);
                }
                return o;
            }
        }
    }
}
