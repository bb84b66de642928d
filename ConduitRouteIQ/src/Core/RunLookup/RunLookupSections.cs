using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunLookup
{
    // Run Max Bend (degrees) for one export group. Pure; no Revit dependency.
    //
    // Process: work on the member list passed in (already the export unit).
    //   1. Active members = the group's run-members (deduped).
    //   2. Build edges among the active set from graph.Neighbors.
    //   3. Evaluate topology:
    //        - every active member degree <= 2 (path or single)  -> SectionsVerified = true
    //        - any active member degree  > 2 (branching / tee / loop) -> false; stop.
    //      Disconnected active set -> false.
    //   4. Walk the path in order; a plain bend adds its ElbowAngleDeg to the running
    //      section total; a pull point closes the section and resets the total. A bend
    //      with no known angle marks the result incomplete.
    //   5. A single-member group: one virtual section = the member's own ElbowAngleDeg.
    // MaxSectionKnownDeg is the max over sections — only meaningful when
    // SectionsVerified is true AND AnyIncomplete is false AND not Loop/Disconnected;
    // otherwise the exporter leaves the Max Bend cell blank.
    public static class RunLookupSections
    {
        /// <summary>
        /// The initial values are the failure shape. Every early return leaves SectionsVerified
        /// false, except the single-member case.
        /// </summary>
        public static SectionAnalysis Analyze(LookupGraph graph, LookupGroup group)
        {
            var result = new SectionAnalysis
            {
                SectionsVerified = false,
                MaxSectionKnownDeg = 0.0,
                AnyIncomplete = false,
                PullPointCount = 0,
                TopologyNote = "disconnected"
            };
            if (graph == null || group == null) return result;

            // 1. Active members: the group's run-members.
            var active = new List<long>();
            var activeSet = new HashSet<long>();
            foreach (long id in group.MemberIds)
            {
                if (!graph.TryGetMember(id, out LookupMember m) || m == null) continue;
                if (!m.IsRunMember) continue;
                if (!activeSet.Add(id)) continue;   // dedupe
                active.Add(id);
            }
            // When the group has no run-members, the result keeps the "disconnected" note with
            // SectionsVerified false.
            if (active.Count == 0) return result;   // all boundaries — caller guards this

            // Count pull points among the active members.
            foreach (long id in active)
            {
                // Pull points are counted before any topology check, so PullPointCount is reported
                // even for branching, loop or disconnected groups.
                if (graph.TryGetMember(id, out LookupMember m) && m.IsPullPoint) result.PullPointCount++;
            }

            // 2. Edges among the active set via graph.Neighbors.
            var adj = new Dictionary<long, List<long>>();
            foreach (long id in active) adj[id] = new List<long>();
            int edgeCount = 0;
            foreach (long id in active)
            {
                foreach (long nb in graph.Neighbors(id))
                {
                    if (!activeSet.Contains(nb)) continue;
                    // dedupe: only process each undirected edge once (from the lower id)
                    if (nb <= id) continue;
                    adj[id].Add(nb);
                    adj[nb].Add(id);
                    edgeCount++;
                }
            }

            // Single-member group: one virtual section (the member's own elbow angle).
            if (active.Count == 1)
            {
                // A single member is verified without any topology check, because it has no edges
                // to assess.
                result.SectionsVerified = true;
                result.TopologyNote = "single";
                AccumulateSingle(graph, active[0], ref result);
                return result;
            }

            // 3. Topology check: degree <= 2 everywhere, connected, single path.
            int maxDeg = 0;
            foreach (long id in active)
            {
                int d = adj[id].Count;
                if (d > maxDeg) maxDeg = d;
            }

            // Connectivity is checked before degree, so a disconnected set that also contains a
            // tee reports "disconnected".
            if (!IsConnected(active, adj))
            {
                result.TopologyNote = "disconnected";
                return result;
            }

            if (maxDeg > 2)
            {
                result.TopologyNote = "branching";
                return result;
            }

            // Connected and all degree <= 2 here => a single path (a pure cycle has
            // every degree == 2 with no endpoint). Detect loop: connected path with
            // edgeCount == active.Count is a cycle.
            if (edgeCount >= active.Count)
            {
                // every vertex degree 2 => cycle
                result.TopologyNote = "loop";
                // When connected with max degree 2, edges = members - 1 means a path and edges =
                // members means a cycle. For example, 4 members joined by 4 edges form a loop.
                return result;
            }

            // A path: >= 1 endpoint, maxDeg <= 2.
            result.SectionsVerified = true;
            // SectionsVerified stays true even if ComputeSections later sets AnyIncomplete; the
            // exporter must check both flags.
            result.TopologyNote = "path";

            // Order the path, then accumulate sections.
            var ordered = OrderPath(active, adj);
            ComputeSections(graph, ordered, ref result);
            return result;
        }

        /// <summary>
        /// Only a plain bend contributes. A pull point or a non-bend leaves MaxSectionKnownDeg at
        /// 0.
        /// </summary>
        private static void AccumulateSingle(LookupGraph graph, long id, ref SectionAnalysis r)
        {
            if (!graph.TryGetMember(id, out LookupMember m)) return;
            if (m.IsBend && !m.IsPullPoint)
            {
                if (m.ElbowAngleDeg.HasValue)
                    r.MaxSectionKnownDeg = m.ElbowAngleDeg.Value;
                else
                    r.AnyIncomplete = true;
            }
        }

        // Walk the ordered path. A pull point closes the current section and resets
        // the accumulator; a plain bend adds its ElbowAngleDeg or, if unknown, marks
        // the result incomplete.
        private static void ComputeSections(LookupGraph graph, List<long> ordered, ref SectionAnalysis r)
        {
            // Example: bends 30, 45, then a pull point, then 90 and 22.5 give sections of 75 and
            // 112.5, so the max is 112.5.
            double acc = 0.0;
            double max = 0.0;
            foreach (long id in ordered)
            {
                if (!graph.TryGetMember(id, out LookupMember m)) continue;
                // The pull-point test comes before the bend test, so a pull point's own angle is
                // never added to any section.
                if (m.IsPullPoint)
                {
                    if (acc > max) max = acc;
                    acc = 0.0;
                    continue;
                }
                if (!m.IsBend) continue;
                if (m.ElbowAngleDeg.HasValue) acc += m.ElbowAngleDeg.Value;
                else r.AnyIncomplete = true;
            }
            // This closes the final section after the last pull point, or the only section when
            // there is no pull point.
            if (acc > max) max = acc;
            r.MaxSectionKnownDeg = max;
        }

        /// <summary>
        /// Reads nodes[0], so nodes must be non-empty. Analyze calls this only with two or more
        /// members.
        /// </summary>
        private static bool IsConnected(List<long> nodes, Dictionary<long, List<long>> adj)
        {
            var visited = new HashSet<long>();
            var queue = new Queue<long>();
            queue.Enqueue(nodes[0]); visited.Add(nodes[0]);
            while (queue.Count > 0)
            {
                long cur = queue.Dequeue();
                foreach (long nb in adj[cur])
                {
                    if (visited.Add(nb)) queue.Enqueue(nb);
                }
            }
            return visited.Count == nodes.Count;
        }

        // Walk endpoint-to-endpoint from the first degree-<= 1 member (else the
        // first member). Precondition: a connected path — every vertex degree <= 2.
        private static List<long> OrderPath(List<long> nodes, Dictionary<long, List<long>> adj)
        {
            // Analyze rejects loops first, so a degree-1 endpoint normally exists and the walk
            // covers the whole path from one end.
            long start = nodes[0];
            bool foundEndpoint = false;
            foreach (long id in nodes)
            {
                if (adj[id].Count <= 1)
                {
                    start = id;   // a degree-1 endpoint on first sighting
                    foundEndpoint = true;
                    break;
                }
            }
            if (!foundEndpoint) start = nodes[0];

            var ordered = new List<long>();
            var visited = new HashSet<long>();
            long cur = start;
            // long.MinValue is the "no node" sentinel, which assumes no member id equals it.
            long prev = long.MinValue;
            // The walk stops when the next node is already visited or no unvisited neighbour
            // remains.
            while (cur != long.MinValue && visited.Add(cur))
            {
                ordered.Add(cur);
                long next = long.MinValue;
                foreach (long nb in adj[cur])
                {
                    if (nb == prev) continue;
                    if (visited.Contains(nb)) continue;
                    next = nb;
                    break;
                }
                prev = cur;
                cur = next;
            }
            return ordered;
        }
    }
}
