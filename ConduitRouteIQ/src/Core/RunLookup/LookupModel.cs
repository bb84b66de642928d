/*
 * Holds graph data for grouping elements: LookupGroup names a connected component and lists its
 * element ids, LookupMember carries one element's kind, size, segment length, elbow angle and
 * captured parameter values, and LookupGraph keeps members by id beside an undirected adjacency
 * set. Members and connections are added separately, so an id can have neighbours without ever
 * having a member; KindOf then reports it as Boundary.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// A connected component extracted from the model (pure, Revit-free data).
    /// </summary>
    public sealed class LookupGroup
    {
        public string Key { get; private set; }
        public long? RunId { get; private set; }
        public readonly List<long> MemberIds = new List<long>();

        public LookupGroup(string key, long? runId)
        {
            Key = key;
            RunId = runId;
        }
    }

    /// <summary>
    /// One element in the connected component graph: a conduit, a pull point, a
    /// fitting, or an element we only know as a boundary (traversal stop / terminus).
    /// </summary>
    public sealed class LookupMember
    {
        public long ElementId { get; private set; }
        public MemberKind Kind { get; private set; }
        public long? RunId { get; set; }
        public string Size { get; set; }
        public double? SegmentLengthFeet { get; set; }
        public double? ElbowAngleDeg { get; set; }
        public bool IsPullPoint { get; set; }
        /// <summary>
        /// Boundary is the only excluded kind, so conduits, elbows, pull points and other fittings
        /// all count as run members.
        /// </summary>
        public bool IsRunMember { get { return Kind != MemberKind.Boundary; } }
        public bool IsBend { get { return Kind == MemberKind.Elbow; } }
        public readonly Dictionary<string, CapturedValue> ParamValues = new Dictionary<string, CapturedValue>();

        public LookupMember(long elementId, MemberKind kind)
        {
            ElementId = elementId;
            Kind = kind;
        }
    }

    /// <summary>
    /// Undirected graph of element ids and their members.
    /// </summary>
    public sealed class LookupGraph
    {
        private readonly Dictionary<long, LookupMember> _members = new Dictionary<long, LookupMember>();
        private readonly Dictionary<long, HashSet<long>> _adj = new Dictionary<long, HashSet<long>>();

        public IReadOnlyDictionary<long, LookupMember> Members { get { return _members; } }

        public LookupMember AddMember(LookupMember m)
        {
            if (m == null) return null;
            // A second member with the same id replaces the first but keeps the adjacency already
            // built for that id.
            _members[m.ElementId] = m;
            if (!_adj.ContainsKey(m.ElementId))
                _adj[m.ElementId] = new HashSet<long>();
            return m;
        }

        public void Connect(long a, long b)
        {
            // Self-links are dropped, and both directions are stored so Neighbors is symmetric;
            // Connect may run before AddMember for either id.
            if (a == b) return;
            if (!_adj.ContainsKey(a)) _adj[a] = new HashSet<long>();
            if (!_adj.ContainsKey(b)) _adj[b] = new HashSet<long>();
            _adj[a].Add(b);
            _adj[b].Add(a);
        }

        public bool TryGetMember(long id, out LookupMember m)
        {
            return _members.TryGetValue(id, out m);
        }

        public IEnumerable<long> Neighbors(long id)
        {
            HashSet<long> set;
            // The live set is returned, not a copy, and an unknown id yields an empty sequence
            // rather than null.
            if (_adj.TryGetValue(id, out set)) return set;
            return System.Array.Empty<long>();
        }

        public MemberKind KindOf(long id)
        {
            LookupMember m;
            // An id with no member, such as one known only through Connect, reads as Boundary.
            if (!_members.TryGetValue(id, out m)) return MemberKind.Boundary;
            return m.Kind;
        }
    }
}
