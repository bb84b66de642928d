using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>
/// Options describing how a recorded <see cref="ConduitRunTemplate"/> should be turned into
/// concrete geometry. All angular inputs are in degrees; all lengths in decimal feet
/// (the single internal unit — millimetres never leak into Core).
/// </summary>
public sealed class RunRebuildOptions
{
    /// <summary>The transformed recording's placement anchor, in model world XYZ.</summary>
    public Vec3 InsertionWorld = Vec3.Zero;
    /// <summary>Rotation about world Z applied about <see cref="InsertionWorld"/>, degrees.</summary>
    public double RotationDeg;
    /// <summary>Build the route from its far end. Equivalent to reversing each segment's vertex order.</summary>
    public bool Reverse;
    /// <summary>Reflect across the XZ plane (negate Y) before rotation.</summary>
    public bool Mirror;
    /// <summary>Which end of the recorded route sits at <see cref="InsertionWorld"/>.</summary>
    public InsertionAnchor Anchor;
    /// <summary>Optional conduit type name applied to every segment, when set.</summary>
    public string OverrideConduitTypeName;
    /// <summary>Optional outside/nominal diameter in decimal feet applied to every segment, when &gt; 0.</summary>
    public double OverrideDiameterFeet;
}

/// <summary>One straight conduit segment derived from a <see cref="TemplateSegment"/>
/// and the rebuild options. <see cref="Source"/> is carried verbatim; overriding
/// <see cref="ConduitTypeName"/>/<see cref="DiameterFeet"/> writes plan-side values
/// without mutating the template that was recorded.</summary>
public sealed class PlannedSegment
{
    public int Index;
    public Vec3 Start;
    public Vec3 End;
    public double LengthFeet;

    /// <summary>Horizontal, Vertical or <see cref="SegmentOrientation.Sloped"/>, as
    /// <see cref="VecMath.Classify"/> classifies it.</summary>
    public SegmentOrientation Orientation;

    /// <summary><see cref="RunRebuildOptions.OverrideConduitTypeName"/> when set,
    /// otherwise <see cref="Source"/>'s own (falling back to the template-level) type name.</summary>
    public string ConduitTypeName;

    /// <summary><see cref="RunRebuildOptions.OverrideDiameterFeet"/> when set,
    /// otherwise <see cref="Source"/>'s own (falling back to the template) outside diameter,
    /// in decimal feet.</summary>
    public double DiameterFeet;

    /// <summary><see cref="Source"/>'s own (falling back to the template-level)
    /// level name, carried verbatim for the caller (mapping/validation is the host
    /// layer's job, not Core's).</summary>
    public string LevelName;

    public TemplateSegment Source;
}

/// <summary>One fitting derived from a <see cref="TemplateFitting"/>. An elbow between
/// adjacent straight segments carries <see cref="BendAngleDeg"/>, the angle at that joint
/// in degrees.</summary>
public sealed class PlannedFitting
{
    public FittingKind Kind;
    public double BendAngleDeg;

    /// <summary>The shared endpoint between segment <c>[AfterSegmentIndex]</c> and
    /// segment <c>[AfterSegmentIndex + 1]</c>.</summary>
    public int AfterSegmentIndex;

    public TemplateFitting Source;
}

/// <summary>The result of <see cref="RunRebuildPlanner.Plan"/> — pure geometry and diagnostics,
/// ready for validation and the host layer's actual Revit conduit/fitting creation.</summary>
public sealed class RunRebuildPlan
{
    public RunFeasibility Feasibility;
    /// <summary>Start and end world point of each planned segment, in placement order
    /// (already reversed when requested), transformed and offset. Count = 2 × segments.
    /// The transform is Z-rotation + translation (+ mirror and reverse), no scale, so every
    /// planned segment length is the recorded segment's length.</summary>
    public List<Vec3> WorldPoints = new();
    public List<PlannedSegment> Segments = new();
    public List<PlannedFitting> Fittings = new();
    public List<RunDiagnostic> Diagnostics = new();
    /// <summary>Sum of <see cref="PlannedSegment.LengthFeet"/>, useful for takeoff audit.</summary>
    public double TotalLengthFeet;
    /// <summary>Host conduit type element id the segments must use.</summary>
    public long HostTypeElementId;

    /// <summary>
    /// OkWithWarnings still counts as buildable. Only Unsupported blocks the build.
    /// </summary>
    public bool CanBuild => Feasibility != RunFeasibility.Unsupported;

    /// <summary>
    /// Counts are recomputed from Fittings on every read.
    /// </summary>
    public int ElbowCount
    {
        get
        {
            int count = 0;
            foreach (var fitting in Fittings)
                if (fitting.Kind == FittingKind.Elbow) count++;
            return count;
        }
    }

    public int CouplingCount
    {
        get
        {
            int count = 0;
            foreach (var fitting in Fittings)
                if (fitting.Kind == FittingKind.Coupling) count++;
            return count;
        }
    }

    public int WarningCount
    {
        get
        {
            int count = 0;
            foreach (var diagnostic in Diagnostics)
                if (diagnostic.Severity == RunDiagnosticSeverity.Warning) count++;
            return count;
        }
    }

    public int ErrorCount
    {
        get
        {
            int count = 0;
            foreach (var diagnostic in Diagnostics)
                if (diagnostic.Severity == RunDiagnosticSeverity.Error) count++;
            return count;
        }
    }

    /// <summary>Fixed-width diagnostic table: <c>Seg | Start XYZ | End XYZ |
    /// recorded(ft) | planned(ft) | diff(in)</c> with a TOTAL line. Pure string formatting, no I/O.</summary>
    public string DiagnosticTable()
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine("Seg |            Start XYZ (ft)        |             End XYZ (ft)        | recorded(ft) | planned(ft) | diff(in)");
        double recTotal = 0;
        foreach (var seg in Segments)
        {
            // A segment without a Source counts as a recorded length of 0, so its diff shows the
            // full planned length in inches.
            double rec = seg.Source != null ? seg.Source.LengthFeet : 0;
            recTotal += rec;
            // The difference is in inches: a planned 10.0001 ft against a recorded 10 ft prints
            // 0.0012.
            double diffIn = (seg.LengthFeet - rec) * 12.0;
            // Invariant formatting keeps the column output the same under any culture.
            b.AppendLine(FormattableString.Invariant(
                $"{seg.Index + 1,3} | {Xyz(seg.Start),30} | {Xyz(seg.End),30} | {rec,11:0.####} | {seg.LengthFeet,10:0.####} | {diffIn,7:0.####}"));
        }
        // The TOTAL line compares the summed Source lengths with TotalLengthFeet, not with a
        // re-sum of the planned lengths.
        b.AppendLine(FormattableString.Invariant(
            $"TOTAL{new string(' ', 62)}| recorded {recTotal:0.####}  planned {TotalLengthFeet:0.####}  diff(in) {(TotalLengthFeet - recTotal) * 12.0:0.####}"));
        return b.ToString();
    }

    private static string Xyz(Vec3 v) =>
        FormattableString.Invariant($"({v.X:0.###}, {v.Y:0.###}, {v.Z:0.###})");
}

/// <summary>
/// Pure-math core of the rebuild path. Takes a recorded <see cref="ConduitRunTemplate"/> and
/// <see cref="RunRebuildOptions"/> (rotation about the template anchor, mirror, reversal,
/// optional type/diameter override) and produces a fully-resolved
/// <see cref="RunRebuildPlan"/>: transformed world points, per-segment planned
/// lengths/orientations, per-joint fittings, and plan-side diagnostics — with no Revit API,
/// no logging, no WinForms.
/// <para>
/// The transform is Z-rotation-only + translation (+ mirror), so every recorded segment
/// length is preserved through any rotation, mirror and reverse — the plan never scales or
/// reinterprets a length.
/// </para>
/// </summary>
public static class RunRebuildPlanner
{
    // Diagnostic codes used by this class (transform-phase specific; fitting-resolution
    // codes live in PlannedFittingBuilder).
    public const string CodeTooFewPoints = "REBUILD_TOO_FEW_POINTS";                // no recorded conduit segments: cannot build anything
    public const string CodeSegmentTooShort = "REBUILD_SEGMENT_TOO_SHORT";          // planned length < Revit min buildable (0.00256026 ft)
    public const string CodeBendTooSharp = "REBUILD_BEND_TOO_SHARP";                // joint turn too sharp
    public const string CodeUnsupportedSource =
        "REBUILD_UNSUPPORTED_SOURCE";
    public const string CodeMirrorApplied = "REBUILD_MIRROR";           // mirrored run — geometry valid, just inverted relative to the source
    public const string CodeOverrideType = "REBUILD_OVERRIDE_TYPE";     // a type override is in effect
    public const string CodeOverrideDiameter = "REBUILD_OVERRIDE_DIAMETER"; // a diameter override is in effect
    public const string CodeLegacy = "REBUILD_LEGACY_INCOMPATIBLE";     // a legacy/incompatible recording that must be re-recorded

    /// <summary>
    /// 0.00025 ft is 0.003 in, the drift allowed between a planned and a recorded length.
    /// </summary>
    private const double LengthTolFeet = 0.00025;
    private const double MinBuildableFeet = RunTemplateTolerances.MinSegmentFeet;

    public static RunRebuildPlan Plan(ConduitRunTemplate template, RunRebuildOptions options)
    {
        var plan = new RunRebuildPlan();
        // Default options give insertion at Vec3.Zero with no rotation, mirror, reverse or
        // override.
        if (options == null) options = new RunRebuildOptions();

        // ---- 1. Gate: nothing to build / nothing trustworthy -> unsupported, bail early. --
        if (template == null || template.Segments == null || template.Segments.Count == 0)
        {
            // The gates run in this order and each returns at once, leaving the plan with one
            // Error, no segments and no fittings.
            plan.Feasibility = RunFeasibility.Unsupported;
            plan.Diagnostics.Add(RunDiagnostic.Error(CodeTooFewPoints, "The route has no recorded conduit segments and cannot be rebuilt."));
            return plan;
        }

        if (!template.IsRebuildable)
        {
            plan.Feasibility = RunFeasibility.Unsupported;
            plan.Diagnostics.Add(RunDiagnostic.Error(CodeLegacy, template.LegacyReason ?? "Legacy/Incompatible route — re-record it to rebuild."));
            return plan;
        }

        if (template.ContainsUnsupported)
        {
            plan.Feasibility = RunFeasibility.Unsupported;
            plan.Diagnostics.Add(RunDiagnostic.Error(CodeUnsupportedSource, "The recorded route contains unsupported elements and cannot be rebuilt."));
            return plan;
        }

        int segmentCount = template.Segments.Count;

        // Per-segment start/end deltas in recording order. Mirror negates Y before the
        // Z-rotation, so every segment length is preserved.
        var srcSegs = new List<TemplateSegment>(template.Segments);
        var startDeltas = new List<Vec3>(segmentCount);
        var endDeltas = new List<Vec3>(segmentCount);
        foreach (var seg in srcSegs)
        {
            var start = seg.StartDelta;
            var end = seg.EndDelta;
            if (options.Mirror)
            {
                // Y is negated on the raw deltas, before the origin shift and rotation. Flipping
                // one sign leaves every length unchanged.
                start = new Vec3(start.X, -start.Y, start.Z);
                end = new Vec3(end.X, -end.Y, end.Z);
            }
            startDeltas.Add(start);
            endDeltas.Add(end);
        }

        // ---- 2. Anchoring at the recorded end and reversing each flip the build order. ---
        if ((options.Anchor == InsertionAnchor.OriginalEnd) ^ options.Reverse)
        {
            // The XOR means anchoring at the original end and reversing cancel each other, leaving
            // recording order. A flipped run A(s0→e0), B(s1→e1) becomes B(e1→s1), A(e0→s0).
            srcSegs.Reverse();
            startDeltas.Reverse();
            endDeltas.Reverse();
            // Reversing the list alone would leave each segment pointing backwards. Swapping start
            // and end makes every segment run in build order.
            for (int i = 0; i < segmentCount; i++)
            {
                var tmp = startDeltas[i];
                startDeltas[i] = endDeltas[i];
                endDeltas[i] = tmp;
            }
        }

        // ---- 3. Transform everything through local origin -> rotate -> insertion.
        var origin = startDeltas[0];
        // origin was read after any reversal, so the insertion point lands on the first point the
        // build starts from.
        double rotDeg = options.RotationDeg;
        var insertion = options.InsertionWorld;

        if (options.Mirror)
            plan.Diagnostics.Add(RunDiagnostic.Info(CodeMirrorApplied, "Route mirrored."));

        // Overrides re-key the whole route to one type / one diameter (applied per segment below).
        bool hasTypeOverride = !string.IsNullOrWhiteSpace(options.OverrideConduitTypeName);
        bool hasDiameterOverride = options.OverrideDiameterFeet > 0;
        if (hasTypeOverride)
            plan.Diagnostics.Add(RunDiagnostic.Info(CodeOverrideType, "Conduit type overridden to '" + options.OverrideConduitTypeName + "'."));
        if (hasDiameterOverride)
            plan.Diagnostics.Add(RunDiagnostic.Info(CodeOverrideDiameter, "Diameter overridden."));

        double total = 0;
        // Preallocated insertion-ordered world list: segment start point at [2i], end at [2i+1].
        var points = new List<Vec3>(segmentCount * 2);
        for (int i = 0; i < segmentCount; i++)
        {
            var src = srcSegs[i];

            // Subtracting origin first makes segment 0 start exactly at insertion, whatever the
            // rotation, since a zero delta rotates to zero.
            var start = insertion + VecMath.RotateAboutZ(startDeltas[i] - origin, rotDeg);
            var end = insertion + VecMath.RotateAboutZ(endDeltas[i] - origin, rotDeg);
            // The length is measured from the transformed points rather than copied, so the check
            // below can catch a transform that changed it.
            double length = start.DistanceTo(end);
            total += length;

            points.Add(start);
            points.Add(end);

            // Per-segment fallbacks: a blank or whitespace type or level name, or a diameter of 0
            // or less, defers to the template-level value. An override wins over both.
            plan.Segments.Add(new PlannedSegment
            {
                Index = i,
                Start = start,
                End = end,
                LengthFeet = length,
                Orientation = VecMath.Classify(end - start),
                ConduitTypeName = hasTypeOverride ? options.OverrideConduitTypeName
                                  : (!string.IsNullOrWhiteSpace(src.ConduitTypeName) ? src.ConduitTypeName : template.ConduitTypeName),
                DiameterFeet = hasDiameterOverride ? options.OverrideDiameterFeet
                               : (src.DiameterFeet > 0 ? src.DiameterFeet : template.DiameterFeet),
                LevelName = !string.IsNullOrWhiteSpace(src.LevelName) ? src.LevelName : template.LevelName,
                Source = src,
            });

            // Invariant: a rigid transform (rotation + mirror + translate) never changes length; a mismatch means a bug.
            double recordedLength = src.LengthFeet;
            // The check is against the template's stored length. The diagnostic is an Error, so
            // any drift beyond tolerance makes the plan Unsupported.
            if (Math.Abs(length - recordedLength) > LengthTolFeet)
                plan.Diagnostics.Add(RunDiagnostic.Error(
                    CodeLengthInvariant,
                    "Segment " + (i + 1) + " length changed under transform: planned " + FormatInches(length) + " != recorded " + FormatInches(recordedLength) + ".",
                    i));

            // Too-short segments are still planned and listed. The Error only makes the plan
            // unbuildable.
            if (length < MinBuildableFeet)
                plan.Diagnostics.Add(RunDiagnostic.Error(
                    CodeSegmentTooShort,
                    "Segment " + (i + 1) + " (source element " + src.OriginalElementId + ") is " + FormatInches(length)
                    + " long — shorter than Revit's minimum buildable length (" + FormatInches(MinBuildableFeet) + ").",
                    i));
        }
        plan.WorldPoints = points;
        plan.TotalLengthFeet = total;
        double recordedTotal = 0;
        foreach (var src in template.Segments) recordedTotal += src.LengthFeet;
        // The total tolerance grows with segment count, with a minimum of one step, so 4 segments
        // allow 0.001 ft. The recorded sum uses the unreversed list, which does not change a sum.
        if (Math.Abs(total - recordedTotal) > LengthTolFeet * Math.Max(1, segmentCount))
            plan.Diagnostics.Add(RunDiagnostic.Error(
                CodeLengthInvariant,
                "Total straight-conduit length changed under transform: planned " + FormatInches(total) + " != recorded " + FormatInches(recordedTotal) + ".",
                -1));

        // ---- 4. Per-joint fittings. ----
        plan.Fittings.AddRange(PlannedFittingBuilder.Build(plan.Segments, template, plan.Diagnostics));

        // ---- 5. Feasibility classification from the diagnostics just gathered. ------------
        if (plan.ErrorCount > 0)
            plan.Feasibility = RunFeasibility.Unsupported;
        else if (plan.WarningCount > 0)
            plan.Feasibility = RunFeasibility.OkWithWarnings;
        else
            plan.Feasibility = RunFeasibility.Ok;

        // Feasibility is decided after PlannedFittingBuilder.Build has received the Diagnostics
        // list, so the counts include whatever the list holds at that point.
        return plan;
    }

    // Local diagnostic used at the transform phase to call out per-segment length drift
    // (a rigid transform should never change a length — this catches a bug early with an
    // actionable per-segment message).
    public const string CodeLengthInvariant = "REBUILD_LENGTH_INVARIANT";

    // Human-readable decimal inches, three places.
    private static string FormatInches(double feet)
    {
        double inches = feet * 12.0;
        // This uses the current culture, unlike DiagnosticTable.
        return inches.ToString("0.###") + " in";
    }
}
