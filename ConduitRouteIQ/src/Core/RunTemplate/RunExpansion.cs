using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// The element-expansion rule, isolated and Revit-free so it can be unit
    /// tested.
    /// </summary>
    public static class RunExpansion
    {
        /// <summary>
        /// Expand <paramref name="seedIds"/> through topology neighbours
        /// (<paramref name="getNeighbors"/> returns a host's coupling/connector
        /// neighbour ids). Returns the seeds when capture is
        /// <paramref name="restrictToSeeds"/> or no neighbour function is given,
        /// else the seeds plus every element reachable through neighbours.
        /// </summary>
        public static HashSet<long> Expand(IEnumerable<long> seedIds, Func<long, IEnumerable<long>> getNeighbors, bool restrictToSeeds)
        {
            // Null seeds give an empty set; duplicate seeds collapse.
            var seeds = new HashSet<long>(seedIds ?? new long[0]);
            // Returns a new set, so callers may modify it freely.
            if (restrictToSeeds || getNeighbors == null) return new HashSet<long>(seeds);

            var ids = new HashSet<long>(seeds);
            var queue = new Queue<long>(seeds);
            while (queue.Count > 0)
            {
                long id = queue.Dequeue();
                IEnumerable<long> nb = getNeighbors(id);
                if (nb == null) continue;
                foreach (long n in nb)
                    if (ids.Add(n)) queue.Enqueue(n);
            }
            return ids;
        }
    }
}
