using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// One edge of the run graph: two endpoint node ids and an opaque tag carried through
    /// to the result. In the caller's use the tag is the element id of a
    /// routeable conduit segment; here it is never interpreted, only echoed back so a
    /// caller can name the offending edge when topology is rejected.
    /// </summary>
    public sealed class RunGraphEdge
    {
        public int NodeA { get; }
        public int NodeB { get; }
        public long Tag { get; }

        public RunGraphEdge(int nodeA, int nodeB, long tag = 0L)
        {
            NodeA = nodeA;
            NodeB = nodeB;
            Tag = tag;
        }

        /// <summary>
        /// Any node other than NodeA yields NodeA's partner, including a node not on this edge.
        /// Pass only one of the edge's own endpoints.
        /// </summary>
        public int Other(int node) => (node == NodeA) ? NodeB : NodeA;
    }

    /// <summary>
    /// Outcome of ordering a run graph into a single linear route.
    /// <see cref="Ok"/> is false for anything that is not exactly one simple path.
    /// </summary>
    public sealed class RunOrderResult
    {
        public bool Ok { get; set; }

        /// <summary>
        /// Every reason that applied, in discovery order, de-duplicated. Several branch
        /// nodes may each contribute a reason. Empty when ok.
        /// </summary>
        public List<UnsupportedReason> Reasons { get; } = new List<UnsupportedReason>();

        /// <summary>Node ids V0..Vk once in run order. Empty when not ok.</summary>
        public List<int> OrderedNodes { get; } = new List<int>();

        /// <summary>Input edge indices in run order. Empty when not ok.</summary>
        public List<int> OrderedEdges { get; } = new List<int>();

        /// <summary>
        /// Node ids that pinned down why an order was rejected (a branch node, a loop
        /// node, or a node left out of the path). Empty on success.
        /// </summary>
        public List<int> OffendingNodes { get; } = new List<int>();

        /// <summary>
        /// The <see cref="RunGraphEdge.Tag"/> of each edge involved in the rejection, for
        /// callers that need to name the exact segment.
        /// </summary>
        public List<long> OffendingTags { get; } = new List<long>();

        /// <summary>
        /// Records a rejection and clears <see cref="Ok"/>. This never resets reasons
        /// already recorded; call sites that must not leak earlier context clear
        /// explicitly instead.
        /// </summary>
        public void Fail(UnsupportedReason reason)
        {
            Ok = false;
            // Several branch nodes can report the same reason, and this keeps each reason listed
            // once.
            if (!Reasons.Contains(reason))
                Reasons.Add(reason);
        }
    }

    /// <summary>
    /// Graph grouping and simple-path ordering for a set of chosen edges.
    ///
    /// All geometry-free: nodes are small integer ids and edges carry no coordinates,
    /// so this returns only node ids and edge indices. A simple Revit conduit run is one
    /// simple path; anything else - empty, a branch, a loop, a star, a disconnected
    /// island - is rejected. The caller supplies edges and consumes an ordering, so it
    /// never sees the host.
    /// </summary>
    public static class RunTopology
    {
        /// <summary>
        /// Groups edge indices into connected groups, where edges sharing a node belong to
        /// one group. Each group is sorted by edge index; groups are sorted by their
        /// smallest edge index. Deterministic in the input order. Returns empty for a null
        /// or empty list. Null entries are skipped and never indexed.
        /// </summary>
        public static List<List<int>> Components(System.Collections.Generic.IList<RunGraphEdge> edges)
        {
            var result = new List<List<int>>();
            if (edges == null || edges.Count == 0)
                return result;

            // node id -> indices of every non-null edge touching that node.
            var adjacency = new Dictionary<int, List<int>>();
            for (int i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                if (e == null) continue;
                AddAdj(adjacency, e.NodeA, i);
                AddAdj(adjacency, e.NodeB, i);
            }

            // Indexed by edge position, so null entries take a slot but are never marked or
            // grouped.
            var visited = new bool[edges.Count];
            for (int start = 0; start < edges.Count; start++)
            {
                if (visited[start] || edges[start] == null) continue;

                var group = new List<int>();
                var stack = new Stack<int>();
                stack.Push(start);
                visited[start] = true;

                while (stack.Count > 0)
                {
                    int idx = stack.Pop();
                    group.Add(idx);
                    var e = edges[idx];
                    // An edge is marked when pushed, not when popped, so each edge enters the
                    // stack at most once.
                    foreach (int node in new[] { e.NodeA, e.NodeB })
                    {
                        if (!adjacency.TryGetValue(node, out var neighbors)) continue;
                        foreach (int n in neighbors)
                        {
                            if (!visited[n] && edges[n] != null)
                            {
                                visited[n] = true;
                                stack.Push(n);
                            }
                        }
                    }
                }

                group.Sort();
                result.Add(group);
            }

            // Every group holds at least its seed, and after group.Sort its first entry is its
            // smallest index. Groups {4,5} and {0,2} come out as {0,2}, {4,5}.
            result.Sort((a, b) => a[0].CompareTo(b[0]));
            return result;
        }

        /// <summary>
        /// Orders a graph into a run, or rejects it. On success the result holds every
        /// node and edge in sequence along the simple path. On failure it holds the
        /// reason and the nodes/edges that caused it.
        /// </summary>
        public static RunOrderResult Order(System.Collections.Generic.IList<RunGraphEdge> edges)
        {
            // Starts true. Every rejection goes through Fail, which clears it.
            var result = new RunOrderResult { Ok = true };

            if (edges == null || edges.Count == 0)
            {
                // Empty input counts as Disconnected, since it has no path at all.
                result.Fail(UnsupportedReason.Disconnected);
                return result;
            }

            // A self-loop (both ends on one node) would be counted as two adjacency
            // entries and read as a spurious branch; a null edge is malformed input.
            // Reject both up front.
            for (int i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                if (e == null)
                {
                    // Stops at the first null edge and records no nodes or tags, because a null
                    // edge has none.
                    result.Fail(UnsupportedReason.InvalidConnector);
                    return result;
                }
                // This check must run before the adjacency build, or the self-loop's two entries
                // on one node would look like degree 2.
                if (e.NodeA == e.NodeB)
                {
                    result.Fail(UnsupportedReason.Loop);
                    result.OffendingTags.Add(e.Tag);
                    result.OffendingNodes.Add(e.NodeA);
                    return result;
                }
            }

            // Node-keyed adjacency, and the set of all nodes present.
            var adjacency = new Dictionary<int, List<int>>();
            var nodes = new HashSet<int>();
            // Parallel edges between the same two nodes each add an entry. Two edges A-B give both
            // nodes degree 2 and no endpoint, so the input is rejected as Loop.
            for (int i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                AddAdj(adjacency, e.NodeA, i);
                AddAdj(adjacency, e.NodeB, i);
                nodes.Add(e.NodeA);
                nodes.Add(e.NodeB);
            }

            // Connectivity walk from the lowest node id, outside any decision, so the
            // result is deterministic and independent of dictionary iteration order.
            var reached = new HashSet<int>();
            // Never empty here, because the edge list is non-empty and every edge adds two nodes.
            int start = MinNode(nodes);
            BfsNodes(adjacency, edges, start, reached);

            if (reached.Count != nodes.Count)
            {
                result.Fail(UnsupportedReason.Disconnected);
                // Unreached nodes are listed in HashSet iteration order, not sorted.
                foreach (int n in nodes)
                {
                    if (!reached.Contains(n))
                        result.OffendingNodes.Add(n);
                }
                return result;
            }

            // Classify every node by degree, collecting degree-1 endpoints. A branch (3)
            // is reported distinctly from a star (4+); every such node is recorded.
            var endpoints = new List<int>();
            bool branch = false;
            foreach (int n in nodes)
            {
                int deg = adjacency[n].Count;
                if (deg == 1)
                {
                    endpoints.Add(n);
                }
                else if (deg >= 3)
                {
                    branch = true;
                    result.OffendingNodes.Add(n);
                    // All branch and star nodes are recorded. Reasons end up with at most one
                    // Branch and one StarConnection.
                    result.Fail(deg >= 4
                        ? UnsupportedReason.StarConnection
                        : UnsupportedReason.Branch);
                }
            }

            // Any branch or star node rejects the run outright.
            if (branch)
                return result;

            // No endpoint means a pure cycle (or a degenerate shape with no simple end),
            // which a Revit conduit run cannot be.
            if (endpoints.Count == 0)
            {
                // A cycle reports no offending nodes, because no single node stands out.
                result.Fail(UnsupportedReason.Loop);
                return result;
            }

            // A simple path has exactly two endpoints. Three or more without any node of
            // degree 3+ is degenerate input; report it as one run rather than picking two.
            if (endpoints.Count != 2)
            {
                result.Fail(UnsupportedReason.Branch);
                return result;
            }

            // Walk from the lower endpoint to the other. No node is ever revisited, so the
            // walk terminates after visiting each edge exactly once.
            endpoints.Sort();
            // Starting at the lower endpoint fixes the direction. With endpoints 7 and 3 the walk
            // always begins at 3.
            int cur = endpoints[0];
            var visitedEdges = new HashSet<int>();

            result.OrderedNodes.Add(cur);
            while (true)
            {
                int next = -1;
                // An interior node has degree 2, so at most one unvisited edge remains. At the far
                // endpoint none remain, which ends the loop.
                foreach (int ei in adjacency[cur])
                {
                    if (!visitedEdges.Contains(ei)) { next = ei; break; }
                }
                if (next < 0) break;

                visitedEdges.Add(next);
                int other = edges[next].Other(cur);
                result.OrderedEdges.Add(next);
                result.OrderedNodes.Add(other);
                cur = other;
            }

            // Defensive: a wrong count of visited edges means the degree map and the walk
            // disagreed, which can only happen for input the checks above should have
            // rejected. Report it rather than return a silently incomplete order.
            if (visitedEdges.Count != edges.Count || cur != endpoints[1])
            {
                // Clears earlier reasons so Loop is the only one reported. The offending lists are
                // already empty, because every earlier failure returned.
                result.Reasons.Clear();
                result.OrderedNodes.Clear();
                result.OrderedEdges.Clear();
                result.Fail(UnsupportedReason.Loop);
                return result;
            }

            // Confirms success explicitly. No Fail has run on this path.
            result.Ok = true;
            return result;
        }

        private static void AddAdj(
            Dictionary<int, List<int>> adjacency, int node, int edgeIndex)
        {
            if (!adjacency.TryGetValue(node, out var list))
            {
                list = new List<int>();
                adjacency[node] = list;
            }
            list.Add(edgeIndex);
        }

        private static int MinNode(HashSet<int> nodes)
        {
            bool first = true;
            // Returns 0 for an empty set, so callers must pass at least one node.
            int min = 0;
            foreach (int n in nodes)
            {
                if (first || n < min) { min = n; first = false; }
            }
            return min;
        }

        // Breadth-first node walk. Adds every node reachable from <paramref name="start"/>
        // into <paramref name="visited"/>.
        private static void BfsNodes(
            Dictionary<int, List<int>> adjacency,
            IList<RunGraphEdge> edges,
            int start,
            HashSet<int> visited)
        {
            var queue = new Queue<int>();
            queue.Enqueue(start);
            // A node is marked on enqueue, so it is queued at most once even when several edges
            // reach it.
            visited.Add(start);

            while (queue.Count > 0)
            {
                int node = queue.Dequeue();
                // The indexer throws if a node has no entry. Every reached node comes from the
                // same edges that built the adjacency, so each has one.
                foreach (int ei in adjacency[node])
                {
                    int other = edges[ei].Other(node);
                    if (visited.Add(other))
                        queue.Enqueue(other);
                }
            }
        }
    }
}
