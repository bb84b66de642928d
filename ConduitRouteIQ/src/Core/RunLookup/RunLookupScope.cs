using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunLookup
{
    // Decides which graph members each export group holds. Pure;
    // no Revit dependency. The caller (entry command) seeds it with member ids
    // whose SectionReason is Eligible (zero-selection rule applied there).
    public static class RunLookupScope
    {
        /// <summary>
        /// Returns an empty list when the graph or seeds are null, or when no seed survives the
        /// filter. A scope value outside the three known ones is handled as SelectedElements.
        /// </summary>
        public static List<LookupGroup> Resolve(
            LookupGraph graph, IEnumerable<long> seedIds, LookupScope scope)
        {
            var groups = new List<LookupGroup>();
            if (graph == null || seedIds == null) return groups;

            var seeds = new List<long>();
            var seen = new HashSet<long>();
            foreach (long id in seedIds)
            {
                // Duplicate ids are dropped before the lookup. Ids missing from the graph and
                // boundary members never become seeds, so every later branch can assume a known
                // run-member.
                if (seen.Add(id) && graph.TryGetMember(id, out LookupMember m) && m.IsRunMember)
                    seeds.Add(id);   // boundary seeds ignored
            }
            if (seeds.Count == 0) return groups;

            switch (scope)
            {
                case LookupScope.SelectedElements: return ResolveSelected(graph, seeds);
                case LookupScope.EntireRuns: return ResolveEntireRuns(graph, seeds);
                case LookupScope.AllConnected: return ResolveAllConnected(graph, seeds);
                default: return ResolveSelected(graph, seeds);
            }
        }

        // Selected Elements — one single-member group per eligible element,
        // in seed order (the row builder sorts later).
        private static List<LookupGroup> ResolveSelected(
            LookupGraph graph, List<long> seeds)
        {
            var groups = new List<LookupGroup>(seeds.Count);
            foreach (long id in seeds)
            {
                // Every seed passed TryGetMember in Resolve, so m is set here; the
                // null-conditional below only guards.
                graph.TryGetMember(id, out LookupMember m);
                var g = new LookupGroup("elem:" + id, m?.RunId);
                g.MemberIds.Add(id);
                groups.Add(g);
            }
            return groups;
        }

        // Entire Run(s) — seeds grouped by RunId; the whole run expanded from
        // the record file (members with that RunId). v1 choice for a seed with no
        // RunId (shouldn't occur for an Eligible run-member, but guard): a
        // single-member group keyed by the element.
        private static List<LookupGroup> ResolveEntireRuns(
            LookupGraph graph, List<long> seeds)
        {
            var groups = new List<LookupGroup>();
            var doneRuns = new HashSet<string>();

            foreach (long id in seeds)
            {
                graph.TryGetMember(id, out LookupMember seed);
                long? runId = seed?.RunId;

                if (runId.HasValue)
                {
                    string key = "run:" + runId.Value;
                    // Several seeds from one run yield a single group. Group order follows the
                    // first seed seen from each run.
                    if (!doneRuns.Add(key)) continue;   // run already expanded
                    var g = new LookupGroup(key, runId);
                    // Each distinct run scans every graph member, so the cost is runs times
                    // members.
                    foreach (var kv in graph.Members)
                    {
                        var m = kv.Value;
                        // Boundary members that share the RunId are left out, the same rule the
                        // seed filter applies.
                        if (m.IsRunMember && m.RunId.HasValue && m.RunId.Value == runId.Value)
                            g.MemberIds.Add(m.ElementId);
                    }
                    g.MemberIds.Sort();   // members of a run have no defined row order; id order is stable
                    groups.Add(g);
                }
                else
                {
                    string key = "elem:" + id;
                    // The "run:" and "elem:" prefixes keep run keys and element keys apart in the
                    // shared set.
                    if (!doneRuns.Add(key)) continue;
                    var g = new LookupGroup(key, null);
                    g.MemberIds.Add(id);
                    groups.Add(g);
                }
            }
            return groups;
        }

        // Entire All Connected — BFS from each seed over adjacency, never
        // through a boundary member. Groups keyed by component min(id).
        private static List<LookupGroup> ResolveAllConnected(
            LookupGraph graph, List<long> seeds)
        {
            var groups = new List<LookupGroup>();
            var visited = new HashSet<long>();

            foreach (long root in seeds)
            {
                // A seed reached by an earlier seed's search already belongs to that component.
                // Skipping it prevents a duplicate group.
                if (visited.Contains(root)) continue;

                var comp = new List<long>();
                var queue = new Queue<long>();
                // Nodes are marked visited when queued, not when dequeued, so a node reachable
                // from two neighbours is queued only once.
                queue.Enqueue(root); visited.Add(root);
                while (queue.Count > 0)
                {
                    long cur = queue.Dequeue();
                    comp.Add(cur);
                    foreach (long nb in graph.Neighbors(cur))
                    {
                        if (visited.Contains(nb)) continue;
                        // Boundary members are neither added nor expanded through. Two runs joined
                        // only by a boundary therefore become separate components.
                        if (graph.KindOf(nb) == MemberKind.Boundary) continue;   // never cross
                        visited.Add(nb); queue.Enqueue(nb);
                    }
                }

                // After sorting, comp[0] is the minimum id, so the key is the same whichever seed
                // reached the component first. Members are listed in ascending id order.
                comp.Sort();
                long min = comp[0];
                var group = new LookupGroup("comp:" + min, SingleRunIdOrNull(graph, comp));
                group.MemberIds.AddRange(comp);
                groups.Add(group);
            }
            return groups;
        }

        // The component's RunId when all its run-members agree; else null
        // (Run Name falls back to Component for a genuinely mixed component).
        private static long? SingleRunIdOrNull(LookupGraph graph, List<long> ids)
        {
            // Boundaries and members without a RunId are ignored. The result is null when no
            // member has a RunId, or at the first disagreement.
            long? single = null;
            foreach (long id in ids)
            {
                if (!graph.TryGetMember(id, out LookupMember m) || !m.IsRunMember) continue;
                if (!m.RunId.HasValue) continue;
                if (!single.HasValue) single = m.RunId;
                else if (single.Value != m.RunId.Value) return null;
            }
            return single;
        }
    }
}
