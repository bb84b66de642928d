using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>Result of post-creation engineering verification.</summary>
public sealed class GeomVerifyResult
{
    public bool Ok;
    public string Code;
    public string Message;
    public int Index = -1;

    public static GeomVerifyResult Fail(string code, string message, int index)
        => new GeomVerifyResult { Ok = false, Code = code, Message = message, Index = index };

    public static readonly GeomVerifyResult Success = new GeomVerifyResult { Ok = true };
}

/// <summary>
/// Pure verification of a COMPLETED rebuild:
///  * every actual conduit remains on its planned line (no off-axis drift);
///  * open endpoints are not moved by fitting creation; endpoints at a recorded joint
///    may shift along their own axis;
///  * every non-collinear recorded joint keeps its corner vertex and bend angle;
///  * every joint that expects a fitting actually has one — connectivity alone is NOT a
///    valid reconstruction.
/// Input arrays are per recorded segment index; distances in model feet.
/// </summary>
public static class RunRebuildVerify
{
    /// <summary>
    /// Both tolerances are defaults for the optional parameters, but the collinear-joint test below
    /// always uses the constant AngleTolDeg.
    /// </summary>
    public const double PointTolFeet = 0.001;   // ~0.012 in
    public const double AngleTolDeg = 1.0;

    /// <summary>Verify the actual conduit endpoints against the planned per-segment lines,
    /// treating only recorded joints (<paramref name="jointAfterSegment"/>) as endpoints that
    /// fitting creation may move. Arrays are per planned segment index where each actual
    /// endpoint pair is <paramref name="actualA"/>/<paramref name="actualB"/>.</summary>
    public static GeomVerifyResult VerifyTakeoffInvariant(
        IList<Vec3> plannedStart, IList<Vec3> plannedEnd,
        IList<Vec3> actualA, IList<Vec3> actualB,
        IList<int> jointAfterSegment,
        double pointTolFeet = PointTolFeet, double angleTolDeg = AngleTolDeg)
    {
        // The plan's segment count sets n. The planned and actual arrays must all match it.
        // jointAfterSegment is not counted; out-of-range entries are skipped below.
        int n = plannedStart.Count;
        if (plannedEnd.Count != n || actualA.Count != n || actualB.Count != n)
            return GeomVerifyResult.Fail("VERIFY_COUNT", "Rebuilt " + Math.Min(actualA.Count, actualB.Count) + " conduit(s) but the plan has " + n + " segment(s).", -1);

        // Ordered actual endpoints per segment plus the planned/actual directions.
        var aStart = new Vec3[n]; var aEnd = new Vec3[n];
        var plStart = new Vec3[n]; var plDir = new Vec3[n]; var aDir0 = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            Vec3 pStart = plannedStart[i], pEnd = plannedEnd[i];
            var diff = pEnd - pStart;
            double dl = diff.Length;
            // A zero-length plan has no direction to normalise, so it fails here before dividing
            // by dl.
            if (dl < 1e-9) return GeomVerifyResult.Fail("VERIFY_GEOM", $"Segment {i + 1} has zero planned length.", i);
            var uPlan = diff * (1.0 / dl);

            // Each actual endpoint stays on its own planned segment line (no lateral drift).
            if (PointLineDistance(actualA[i], pStart, uPlan) > pointTolFeet
                || PointLineDistance(actualB[i], pStart, uPlan) > pointTolFeet)
                return GeomVerifyResult.Fail("VERIFY_OFFAXIS", $"Segment {i + 1} moved off its planned centerline after fitting creation.", i);
            // Order the actual endpoints by their position along the planned direction, so a
            // conduit drawn backwards still compares start with start. Example: plan
            // (0,0,0)→(10,0,0), actualA x=10, actualB x=0 gives proj0=10 > proj1=0, so a0 =
            // actualB.
            double proj0 = (actualA[i] - pStart).Dot(uPlan);
            double proj1 = (actualB[i] - pStart).Dot(uPlan);
            Vec3 a0 = proj0 <= proj1 ? actualA[i] : actualB[i];
            Vec3 a1 = proj0 <= proj1 ? actualB[i] : actualA[i];
            // Actual direction follows the planned sense, so the bend angles below compare like
            // with like.
            aDir0[i] = a1 - a0;
            plStart[i] = pStart; plDir[i] = diff;
            aStart[i] = a0; aEnd[i] = a1;
            if (a0.DistanceTo(a1) < pointTolFeet)
                return GeomVerifyResult.Fail("VERIFY_DEGENERATE", $"Segment {i + 1} collapsed to zero length after fitting creation.", i);
        }


        // Mark which segment ends sit at a recorded joint.
        var actualIsInterior = new bool[n];
        var plannedIsInterior = new bool[n];
        // Joint s joins the end of segment s to the start of segment s+1. Entries below 0, or on
        // the last segment with nothing after it, mark nothing.
        foreach (var joint in jointAfterSegment)
        {
            if (joint < 0 || joint + 1 >= n)
                continue;

            plannedIsInterior[joint] = true;
            actualIsInterior[joint + 1] = true;
        }

        // Only ends not at a joint are checked against the plan. Joint ends may slide along their
        // axis, since the off-axis test above already bounds sideways drift.
        for (int i = 0; i < n; i++)
        {
            if (!actualIsInterior[i])
            {
                double startDrift = plannedStart[i].DistanceTo(aStart[i]);
                if (startDrift > pointTolFeet)
                    return GeomVerifyResult.Fail("VERIFY_OPENEND", $"Open start of segment {i + 1} moved {In(startDrift)} after fitting creation.", i);
            }

            if (!plannedIsInterior[i])
            {
                double endDrift = plannedEnd[i].DistanceTo(aEnd[i]);
                if (endDrift > pointTolFeet)
                    return GeomVerifyResult.Fail("VERIFY_OPENEND", $"Open end of segment {i + 1} moved {In(endDrift)} after fitting creation.", i);
            }
        }

        for (int j = 0; j < jointAfterSegment.Count; j++)
        {
            int s = jointAfterSegment[j];
            if (s < 0 || s + 1 >= n) continue;
            // Collinear planned runs continue straight through the recorded joint; there is
            // no corner to compare.
            if (AngleDeg(plDir[s], plDir[s + 1]) <= AngleTolDeg)
                continue;
            // Planned corner = intersection of the two PLANNED segment lines.
            if (!RunGeometry.LineIntersect(plStart[s], plDir[s], plStart[s + 1], plDir[s + 1], out var pCorner))
                continue;
            if (!RunGeometry.LineIntersect(aStart[s], aDir0[s], aStart[s + 1], aDir0[s + 1], out var aCorner))
                continue;   // no actual corner to compare
            // The actual intersection IS the corresponding vertex.
            double vertD = pCorner.DistanceTo(aCorner);
            // The reported index is the joint index j, not a segment index.
            if (vertD > pointTolFeet)
                return GeomVerifyResult.Fail("VERIFY_VERTEX", $"Joint {j + 1} corner moved {In(vertD)} from the recorded corner after fitting creation.", j);

            double plannedAngle = AngleDeg(plDir[s], plDir[s + 1]);
            // AngleDeg is unsigned (0–180), so a bend mirrored to the other side gives the same
            // angle. Only the vertex check constrains position.
            double actualAngle = AngleDeg(aDir0[s], aDir0[s + 1]);
            if (Math.Abs(plannedAngle - actualAngle) > angleTolDeg)
                return GeomVerifyResult.Fail("VERIFY_BEND", $"Joint {j + 1} bend angle changed to {actualAngle:0.##}° (expected {plannedAngle:0.##}°).", j);
        }

        return GeomVerifyResult.Success;
    }

    /// <summary>Every joint that expects a fitting/coupling element has one; a joint
    /// without one is a silent lossy reconstruction.</summary>
    public static GeomVerifyResult VerifyFittingsPresent(
        IList<bool> jointExpectsFitting, IList<bool> jointIsCoupling, IList<bool> jointHasFitting)
    {
        // A null expectation list counts as zero joints. The other two lists must still be
        // non-null with the same count.
        int j = jointExpectsFitting != null ? jointExpectsFitting.Count : 0;
        if (jointHasFitting == null || jointHasFitting.Count != j || jointIsCoupling == null || jointIsCoupling.Count != j)
            return GeomVerifyResult.Fail("VERIFY_TOPOLOGY", $"Joint/fitting counts disagree ({j} vs {jointHasFitting?.Count ?? 0}).", -1);
        for (int i = 0; i < j; i++)
        {
            // Joints that expect no fitting pass whether or not one exists.
            if (!jointExpectsFitting[i]) continue;
            if (!jointHasFitting[i])
            {
                var kind = jointIsCoupling[i] ? "coupling" : "elbow";
                return GeomVerifyResult.Fail("VERIFY_MISSING_FITTING", $"Joint {i + 1} is a recorded {kind} but the rebuild produced no fitting element for it (connectivity alone is not a valid reconstruction).", i);
            }
        }
        return GeomVerifyResult.Success;
    }

    /// <summary>Distance from point <paramref name="q"/> to the line through <paramref name="p0"/> along unit <paramref name="unitDir"/>.</summary>
    public static double PointLineDistance(Vec3 q, Vec3 p0, Vec3 unitDir)
    {
        // unitDir must be unit length, or t and the foot point scale with it. Example: q=(3,4,0),
        // p0=origin, unitDir=(1,0,0) gives t=3, foot (3,0,0), distance 4.
        var AP = q - p0;
        double t = AP.Dot(unitDir);
        var foot = p0 + (unitDir * t);
        return q.DistanceTo(foot);
    }

    /// <summary>Unsigned angle, degrees, between two direction vectors.</summary>
    public static double AngleDeg(Vec3 a, Vec3 b)
    {
        double la = a.Length, lb = b.Length;
        // A near-zero vector reports 0°, so callers treat it as collinear.
        if (la < 1e-9 || lb < 1e-9) return 0;
        double c = a.Dot(b) / (la * lb);
        // Rounding can push the cosine just past ±1, and Math.Acos would then return NaN.
        if (c > 1) c = 1; else if (c < -1) c = -1;
        return Math.Acos(c) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Feet to inches for messages, e.g. 0.002 ft prints "0.024 in".
    /// </summary>
    private static string In(double feet) => (feet * 12.0).ToString("0.####") + " in";
}
