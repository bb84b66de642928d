/*
 * Checks a rebuild plan against conduits already in the host model before anything is placed.
 * Detect compares every planned segment with every host segment through SegmentsMatch. It collects
 * the distinct matching host ids, and the subset flagged as created by this tool, into a
 * ConflictResult. That result's derived flags tell callers whether any conflict exists and whether
 * all of them are the tool's own.
 */
using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// A conflict is a host conduit that the rebuild's planned segments actually
    /// overlap — not just any nearby conduit.
    /// </summary>
    public sealed class HostConduitSeg
    {
        public Vec3 Start;
        public Vec3 End;
        public double DiameterFeet;
        public long ElementId;
        public bool CreatedByThisTool;
    }

    public sealed class ConflictResult
    {
        public int MatchedSegments;                        // planned segments with >= one host overlap
        public List<long> ConflictingHostIds = new List<long>(); // distinct
        public List<long> OwnConflictHostIds = new List<long>();
        public bool HasConflict => MatchedSegments > 0;
        /// <summary>
        /// Own ids are only added after the same id has entered ConflictingHostIds, so equal counts
        /// mean every conflicting host was created by this tool.
        /// </summary>
        public bool AllConflictsAreOwn =>
            MatchedSegments > 0 && OwnConflictHostIds.Count == ConflictingHostIds.Count;
    }

    public static class ConflictDetection
    {
        /// <summary>
        /// Diameters must first agree within diameterTolFeet; then both endpoints must coincide
        /// within pointTolFeet, in the same or swapped order. Example with tolerance 0.01: a from
        /// (0,0,0) to (10,0,0) matches b from (10,0,0.005) to (0,0,0) through the reversed test.
        /// </summary>
        public static bool SegmentsMatch(Vec3 aStart, Vec3 aEnd, double aDia,
            Vec3 bStart, Vec3 bEnd, double bDia, double pointTolFeet, double diameterTolFeet)
        {
            if (Math.Abs(aDia - bDia) > diameterTolFeet) return false;
            bool same = aStart.DistanceTo(bStart) <= pointTolFeet && aEnd.DistanceTo(bEnd) <= pointTolFeet;
            bool reversed = aStart.DistanceTo(bEnd) <= pointTolFeet && aEnd.DistanceTo(bStart) <= pointTolFeet;
            return same || reversed;
        }

        public static ConflictResult Detect(RunRebuildPlan plan, IReadOnlyList<HostConduitSeg> host,
            double pointTolFeet, double diameterTolFeet)
        {
            var result = new ConflictResult();
            // A null plan, or no host conduits, returns an empty result whose HasConflict is
            // false.
            if (plan == null || plan.Segments == null || host == null || host.Count == 0)
                return result;

            var hostIds = new HashSet<long>();
            var ownIds = new HashSet<long>();
            foreach (PlannedSegment ps in plan.Segments)
            {
                bool matched = false;
                foreach (HostConduitSeg h in host)
                {
                    if (h == null) continue;
                    if (!SegmentsMatch(ps.Start, ps.End, ps.DiameterFeet,
                            h.Start, h.End, h.DiameterFeet, pointTolFeet, diameterTolFeet))
                        continue;
                    matched = true;
                    // The sets keep each id once while the lists keep first-seen order, so a host
                    // matched by several planned segments is listed once.
                    if (hostIds.Add(h.ElementId)) result.ConflictingHostIds.Add(h.ElementId);
                    if (h.CreatedByThisTool && ownIds.Add(h.ElementId)) result.OwnConflictHostIds.Add(h.ElementId);
                }
                // A planned segment counts once, however many host segments it matches.
                if (matched) result.MatchedSegments++;
            }
            return result;
        }
    }
}
