using System;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>
/// Pure geometric solver for a <b>rolling offset</b> between two parallel conduits.
///
/// <para><b>Use case.</b> Two straight conduits run PARALLEL at different lateral positions, with their
/// free ends facing each other across a gap. The solver places two elbows at the given bend angle and a
/// connecting conduit between them, and reports how far each original conduit must be stretched or
/// shortened to meet the elbows.</para>
///
/// <para><b>Layout.</b> With unit direction <c>u</c> along conduit 1 (from its far end to its free end):</para>
/// <code>
///     M = P2free − P1free ,  m = M·u  (axial component),  n = M − u·m  (lateral component),  E = |n|
///     p = n / E                                            (unit perpendicular, conduit1 → conduit2 side)
///     û = cosα·u + sinα·p                                  (direction of the offset run, turned α toward p)
///
///     q = E / sinα                                         (connecting conduit LENGTH)
///     e = q·cosα = E·cosα / sinα                           (axial extent of the offset run)
///     w = (m − e)/2                                        (distance along u for elbow 1)
///
///     C1 = P1free + u·w                                    (elbow 1)
///     C2 = C1 + û·q                                        (elbow 2)
///     newConduit1Len = len1 + w
///     newConduit2Len = len2 − ((C2 − P2free)·u)
/// </code>
///
/// <para>Pure math, unit-agnostic (feet internally — Revit's native unit). No Revit dependency.</para>
/// </summary>
public static class RollingOffsetSolver
{
    /// <summary>
    /// The same minimum the rebuild planner uses as its buildable segment length.
    /// </summary>
    private const double MinConduitLengthFeet = RunTemplateTolerances.MinSegmentFeet;
    /// <summary>
    /// Half an inch in feet, about 0.0417. It is the floor for the lateral offset and for the
    /// connecting conduit.
    /// </summary>
    private const double HalfInchFeet = 0.5 / 12.0;

    /// <summary>
    /// Solves the rolling offset for the given conduits and bend angle, or returns a failure with a
    /// message explaining why the offset can't be built.
    /// </summary>
    public static RollingOffsetSolution Solve(RollingOffsetInput input)
    {
        if (input == null)
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.DegenerateConduit,
                "No conduit geometry was supplied.");
        }

        // ---- Conduit directions. Both conduits are straight, so the chord is the true direction. ----
        Vec3 c1Chord = input.Conduit1Free - input.Conduit1Far;
        Vec3 c2Chord = input.Conduit2Free - input.Conduit2Far;

        double len1 = c1Chord.Length;
        double len2 = c2Chord.Length;
        // Lengths are checked before normalizing so a near-zero chord never supplies a direction.
        if (len1 < MinConduitLengthFeet || len2 < MinConduitLengthFeet)
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.DegenerateConduit,
                "A selected conduit is too short to determine its direction. Pick two straight conduits.");
        }

        Vec3 d1 = c1Chord.Normalized();
        Vec3 d2 = c2Chord.Normalized();
        if (d1.IsAlmostZero() || d2.IsAlmostZero())
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.DegenerateConduit,
                "A selected conduit has no usable direction.");
        }

        double angleDeg = input.BendAngleDeg;
        // The negated comparisons also reject NaN. Unlike RollingOffsetAngle.IsValid, there is no
        // 1e-9 margin here.
        if (!(angleDeg > RollingOffsetAngle.MinExclusiveDeg) || !(angleDeg < RollingOffsetAngle.MaxExclusiveDeg))
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.AngleOutOfRange,
                "The bend angle must be greater than 0° and less than 90° (got " + angleDeg.ToString("0.###") + "°).");
        }

        // This is the cosine of the angle between the conduits. It is near +1 when both point the
        // same way and near −1 when the free ends face each other.
        double axial = d1.Dot(d2);
        // Tolerant enough that nearly parallel picks still count as parallel.
        const double parallelCos = 0.9999;
        // The absolute value admits both orientations, and 0.9999 allows about 0.81° between the
        // two directions. The sign is tested next.
        if (Math.Abs(axial) < parallelCos)
        {
            double aDeg = VecMath.AngleDeg(d1, d2);
            return RollingOffsetSolution.Fail(RollingOffsetStatus.NotParallel,
                "The selected conduits are not parallel (" + aDeg.ToString("0.#") +
                "° apart). Rolling Offset needs two parallel conduits.");
        }

        // ---- Ends must face each other (d1·d2 < 0). ----
        if (axial > 0.0)
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.EndsNotFacing,
                "The selected free ends point the same direction. A rolling offset joins two ends that face " +
                "each other — select the conduit ends that face across the gap.");
        }

        // ---- Lateral (n) / axial (m) split of M = P2free − P1free. ----
        Vec3 u = d1;
        Vec3 p1 = input.Conduit1Free;
        Vec3 p2 = input.Conduit2Free;
        // Example: u = (1,0,0), P1free = (0,0,0) and P2free = (10,2,0) give m = 10, n = (0,2,0)
        // and E = 2.
        Vec3 m_vec = p2 - p1;
        double m = m_vec.Dot(u);
        Vec3 n = m_vec - u * m;
        double E = n.Length;
        // m is signed and may be negative. Only the lateral distance E decides whether there is
        // anything to roll.
        if (E < HalfInchFeet)
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.NoLateralOffset,
                "The selected conduits are collinear (lateral offset " + InchText(E) +
                "). There is nothing to roll — the ends would need a straight coupling, not an offset.");
        }
        Vec3 pDir = n.Normalized();

        // ---- Offset run at the bend angle. ----
        double aRad = angleDeg * Math.PI / 180.0;
        double sin = Math.Sin(aRad);
        double cos = Math.Cos(aRad);
        // u is perpendicular to pDir and cos² + sin² = 1, so this is a unit vector and q below is
        // a true length.
        Vec3 offsetRun = (u * cos) + (pDir * sin); // unit vector for the offset run (turned α toward pDir)

        // sin > 0 because the angle was checked to lie strictly between 0 and 90. Small angles
        // give long runs: E = 2 at 11.25° gives q ≈ 10.25.
        double q = E / sin;                  // connecting conduit length
        double axOff = E * (cos / sin);      // E·cosα / sinα — the connecting run's axial extent
        // With the example at 45°, q ≈ 2.828, axOff = 2 and w = (10 − 2)/2 = 4. Elbow 1 is then at
        // (4,0,0) and elbow 2 at (6,2,0).
        double w = (m - axOff) * 0.5;        // distance along u for elbow 1

        Vec3 c1 = p1 + (u * w);              // elbow 1
        Vec3 c2 = c1 + (offsetRun * q);      // elbow 2 (the offset run has length q)

        // A negative w moves elbow 1 back along u, which shortens conduit 1.
        double new1 = len1 + w;              // Conduit1's free end moves out along u by w
        double difference = (c2 - p2).Dot(u);
        // Since m = 2w + axOff, difference equals −w, so both conduits change by the same w. In
        // the example both grow by 4.
        double new2 = len2 - difference;     // Conduit2's free end moves to meet elbow 2

        // ---- Report the result (or why it can't be built). ----
        if (q < HalfInchFeet)
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.ConnectingTooShort,
                "The connecting conduit would be only " + InchText(q) +
                " — below the minimum Revit can create. Choose a larger bend angle.");
        }
        // Conduit 1 is checked before conduit 2. The first failing check is the only reason
        // returned.
        if (new1 < MinConduitLengthFeet)
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.Conduit1TooShort,
                "This offset would shorten the first conduit to " + InchText(new1) +
                " (minimum " + InchText(MinConduitLengthFeet) +
                "). Choose a smaller bend angle or move the conduits farther apart.");
        }
        if (new2 < MinConduitLengthFeet)
        {
            return RollingOffsetSolution.Fail(RollingOffsetStatus.Conduit2TooShort,
                "This offset would shorten the second conduit to " + InchText(new2) +
                " (minimum " + InchText(MinConduitLengthFeet) +
                "). Choose a smaller bend angle or move the conduits farther apart.");
        }

        // Conduit1DeltaFeet and Conduit2DeltaFeet both equal w up to rounding, and AxialGapFeet
        // keeps the sign of m.
        return new RollingOffsetSolution
        {
            Status = RollingOffsetStatus.Ok,
            Message = null,
            Elbow1 = c1,
            Elbow2 = c2,
            ConnectingLengthFeet = q,
            OffsetFeet = E,
            AxialGapFeet = m,                     // signed axial distance between the free ends
            BendAngleDeg = angleDeg,
            Conduit1NewLengthFeet = new1,
            Conduit2NewLengthFeet = new2,
            Conduit1DeltaFeet = new1 - len1,
            Conduit2DeltaFeet = new2 - len2
        };
    }

    /// <summary>
    /// Feet as inches, for readable messages.
    /// </summary>
    private static string InchText(double feet) => (feet * 12.0).ToString("0.###") + " in";
}

/// <summary>
/// Compares a <see cref="ConduitRunTemplate"/> against a later <see cref="AsBuiltSnapshot"/> and classifies
/// what changed: a clean move/stretch (MOVED POINT / CHANGED LENGTH), a changed elevation, a changed type or
/// diameter, a broken connector, a missing or added element — or <see cref="ComparisonStatus.ReviewRequired"/>
/// when the change is a shape that has no clean fixed-geometry interpretation (the tool never guesses).
/// </summary>
public static class RouteComparer
{
    public static ComparisonResult Compare(ConduitRunTemplate template, AsBuiltSnapshot snap,
                                           ComparisonSettings settings = null)
    {
        if (settings == null) settings = new ComparisonSettings();
        var r = new ComparisonResult();
        // Without either input nothing can be compared. The result is ReviewRequired, with a
        // run-level diff at index −1.
        if (template == null || snap == null)
        {
            r.Status = ComparisonStatus.ReviewRequired;
            r.Diffs.Add(new RouteDiff(RouteDiffKind.UnsupportedModification, "Missing template or as-built snapshot.", -1));
            return r;
        }

        // A template edited after the run was generated reports the change (it never silently accepts it).
        if (!string.IsNullOrEmpty(snap.GeneratedTemplateVersion))
        {
            // This runs only when the snapshot carries a version. The tokens are compared
            // ordinally, and a mismatch adds a diff without stopping the comparison.
            string now = RouteVersion.Token(template);
            if (!string.Equals(now, snap.GeneratedTemplateVersion, StringComparison.Ordinal))
                r.Diffs.Add(new RouteDiff(RouteDiffKind.TemplateVersionMismatch,
                    "The template was edited since this run was generated (was '" + snap.GeneratedTemplateVersion +
                    "', now '" + now + "').", -1));
        }

        // Rebuild the expected geometry at THIS run's actual placement (same planner the generator uses).
        var opts = new RunRebuildOptions
        {
            InsertionWorld = snap.InsertionWorld, RotationDeg = snap.RotationDeg,
            Mirror = snap.Mirror, Reverse = snap.Reverse, Anchor = snap.Anchor,
            OverrideConduitTypeName = snap.OverrideTypeName, OverrideDiameterFeet = snap.OverrideDiameterFeet
        };
        // Expected geometry is built from the placement the snapshot records, so rotation, mirror
        // and reversal are not reported as changes.
        var expected = RunRebuildPlanner.Plan(template, opts);
        r.Expected = expected;
        var expSegs = expected.Segments;
        var actSegs = snap.Segments;
        r.ExpectedCount = expSegs.Count;
        r.ActualCount = actSegs.Count;

        // Segments are paired by index. The shorter list bounds the pairing, and the surplus on
        // either side is reported as missing or added.
        int n = Math.Min(expSegs.Count, actSegs.Count);
        for (int i = 0; i < n; i++) CompareSegment(i, expSegs[i], actSegs[i], actSegs.Count, settings, r);
        for (int i = actSegs.Count; i < expSegs.Count; i++)
            r.Diffs.Add(new RouteDiff(RouteDiffKind.MissingConduit,
                "Conduit segment " + (i + 1) + " is missing from the model.", i));
        for (int i = expSegs.Count; i < actSegs.Count; i++)
            r.Diffs.Add(new RouteDiff(RouteDiffKind.AddedSegment,
                "Segment " + (i + 1) + " was added and is not part of the template.", i));

        CompareFittings(expected, snap, settings, r);
        r.Status = Classify(r);
        return r;
    }

    private static void CompareSegment(int i, PlannedSegment e, AsBuiltSegment a, int actCount,
                                       ComparisonSettings s, ComparisonResult result)
    {
        double actLen = a.Start.DistanceTo(a.End);
        // Hyp measures only X and Y, so endDelta is the horizontal shift. A segment lifted 1 ft
        // straight up has endDelta 0 and elevDelta 1, which reads as ChangedElevation.
        double endDelta = Math.Max(Hyp(a.Start - e.Start), Hyp(a.End - e.End));
        double elevDelta = Math.Max(Math.Abs(a.Start.Z - e.Start.Z), Math.Abs(a.End.Z - e.End.Z));

        Vec3 expDir = (e.End - e.Start).Normalized();
        Vec3 actDir = (a.End - a.Start).Normalized();

        // A length change takes precedence, so a stretched segment is not also reported as moved
        // or raised.
        if (Math.Abs(e.LengthFeet - actLen) > s.LengthToleranceFeet)
        {
            result.Diffs.Add(new RouteDiff(RouteDiffKind.ChangedLength,
                "Segment " + (i + 1) + " length changed " + In(e.LengthFeet) + " → " + In(actLen) + ".", i));
        }
        else if (elevDelta > s.MoveToleranceFeet && endDelta <= s.MoveToleranceFeet)
        {
            result.Diffs.Add(new RouteDiff(RouteDiffKind.ChangedElevation,
                "Segment " + (i + 1) + " elevation shifted " + In(elevDelta) + ".", i));
        }
        else if (endDelta > s.MoveToleranceFeet || elevDelta > s.MoveToleranceFeet)
        {
            // A move whose direction turned beyond the angle tolerance is treated as unsupported
            // rather than as a plain move.
            if (VecMath.AngleDeg(expDir, actDir) > s.AngleToleranceDeg)
                result.Diffs.Add(new RouteDiff(RouteDiffKind.UnsupportedModification,
                    "Segment " + (i + 1) + " was re-oriented (not a simple move or stretch).", i));
            else
                result.Diffs.Add(new RouteDiff(RouteDiffKind.MovedPoint,
                    "Segment " + (i + 1) + " was moved without changing length.", i));
        }

        // Type names compare case-insensitively, and a null name equals an empty one.
        if (!string.Equals(NullSafe(e.ConduitTypeName), NullSafe(a.TypeName), StringComparison.OrdinalIgnoreCase))
            result.Diffs.Add(new RouteDiff(RouteDiffKind.ChangedType,
                "Segment " + (i + 1) + " type changed '" + e.ConduitTypeName + "' → '" + a.TypeName + "'.", i));
        if (Math.Abs(e.DiameterFeet - a.DiameterFeet) > s.DiameterToleranceFeet)
            result.Diffs.Add(new RouteDiff(RouteDiffKind.ChangedDiameter,
                "Segment " + (i + 1) + " diameter changed " + In(e.DiameterFeet) + " → " + In(a.DiameterFeet) + ".", i));

        // A broken connector: the run's first segment is open at its start, the last at its end — anything
        // else is a joint that should be connected but is not.
        if (i > 0 && !a.StartConnected)
            result.Diffs.Add(new RouteDiff(RouteDiffKind.BrokenConnector,
                "Segment " + (i + 1) + " start connector is broken.", i));
        // This is bounded by the actual segment count, so the last as-built segment may have an
        // open end.
        if (i < actCount - 1 && !a.EndConnected)
            result.Diffs.Add(new RouteDiff(RouteDiffKind.BrokenConnector,
                "Segment " + (i + 1) + " end connector is broken.", i));
    }

    private static void CompareFittings(RunRebuildPlan expected, AsBuiltSnapshot snap,
                                        ComparisonSettings s, ComparisonResult result)
    {
        int expCount = expected.Fittings.Count;
        // A fitting read from the model carries its measured bend angle; an absent angle list falls back to
        // the angle between consecutive as-built segments.
        var actAngles = snap.FittingBendAnglesDeg;
        // The fallback yields one angle per consecutive pair of segments, so zero or one segments
        // give an empty list.
        if (actAngles == null)
        {
            actAngles = new System.Collections.Generic.List<double>();
            for (int i = 0; i < snap.Segments.Count - 1; i++)
            {
                Vec3 d1 = (snap.Segments[i].End - snap.Segments[i].Start).Normalized();
                Vec3 d2 = (snap.Segments[i + 1].End - snap.Segments[i + 1].Start).Normalized();
                actAngles.Add(VecMath.AngleDeg(d1, d2));
            }
        }

        // Expected fittings beyond the measured ones are missing from the model.
        for (int i = actAngles.Count; i < expCount; i++)
            result.Diffs.Add(new RouteDiff(RouteDiffKind.MissingFitting,
                "Fitting " + (i + 1) + " is missing from the model.", i));

        // Measured angles beyond the expected count are not reported.
        int n = Math.Min(expCount, actAngles.Count);
        for (int i = 0; i < n; i++)
        {
            double exp = expected.Fittings[i].BendAngleDeg;
            // A changed bend angle is treated as a shape change, not a simple edit.
            if (Math.Abs(exp - actAngles[i]) > s.AngleToleranceDeg)
                result.Diffs.Add(new RouteDiff(RouteDiffKind.UnsupportedModification,
                    "Fitting " + (i + 1) + " bend angle changed " + exp.ToString("0.##") + "° → " +
                    actAngles[i].ToString("0.##") + "°.", i));
        }
    }

    private static ComparisonStatus Classify(ComparisonResult r)
    {
        // Priority order is missing elements, then broken connectors, then review items, then a
        // template version change; anything else is Modified. A version mismatch alongside a
        // length change therefore reads as TemplateChanged.
        if (r.Diffs.Count == 0) return ComparisonStatus.MatchesTemplate;
        if (r.Has(RouteDiffKind.MissingConduit) || r.Has(RouteDiffKind.MissingFitting))
            return ComparisonStatus.MissingElements;
        if (r.Has(RouteDiffKind.BrokenConnector)) return ComparisonStatus.Disconnected;
        if (r.Has(RouteDiffKind.UnsupportedModification) || r.Has(RouteDiffKind.AddedSegment))
            return ComparisonStatus.ReviewRequired;
        if (r.Has(RouteDiffKind.TemplateVersionMismatch)) return ComparisonStatus.TemplateChanged;
        return ComparisonStatus.Modified;
    }

    private static double Hyp(Vec3 v) => Math.Sqrt((v.X * v.X) + (v.Y * v.Y));
    private static string NullSafe(string s) => s ?? "";
    private static string In(double feet) => (feet * 12.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " in";
}
