/*
 * Records one non-branching conduit run as a portable template in four phases inside Discover. A
 * breadth-first walk from the seed follows connector references through conduits and conduit
 * fittings, collecting both and flagging linked-model or fabrication neighbours. Each collected
 * conduit then becomes one graph edge whose two end nodes are keyed by what its connectors touch,
 * and node numbers are re-sorted by position. RunTopology.Order checks and orders the edges; on
 * any problem only diagnostics and offending ids come back. Otherwise BuildRecordingInput orients
 * the conduits along the path, pairs consecutive ones with their shared fitting, captures
 * parameters and type configuration, and RunTemplateBuilder.Build produces the template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Pass A: discovery + recording. From a seed conduit walk the connected
    /// same-run graph, reject unsupported/unsafe topology, record the fittings
    /// joining consecutive conduits, capture parameters and conduit-type
    /// configuration, then build the portable RunTemplate.
    /// </summary>
    public sealed class ConduitRunRecorder
    {
        private const double JoinTol = 0.001; // ft

        /// <summary>
        /// Every element, type and level lookup goes through this document, and nothing in this
        /// class writes to it.
        /// </summary>
        private readonly Document _doc;

        public ConduitRunRecorder(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Discovers the connected same-run graph of `seedConduitId`, validates
        /// it, and builds a RunTemplate. The template is NOT persisted here;
        /// the caller decides whether to store it after this succeeds.
        /// </summary>
        public RunRecordResult Discover(ElementId seedConduitId, string templateId, string createdUtc, string revitVersion)
        {
            // This one result object is returned on the seed, validation, success and exception
            // paths, so callers read diagnostics from it instead of catching exceptions.
            var result = new RunRecordResult();
            try
            {
                // The as-cast gives null both for an id that resolves to nothing and for any
                // element that is not a conduit, and both cases stop here with a SEED error.
                Conduit seed = _doc.GetElement(seedConduitId) as Conduit;
                if (seed == null)
                {
                    result.Diagnostics.Add(RunDiagnostic.Error("SEED", "The selected element is not a conduit.", -1, 0L));
                    return result;
                }

                // ---- Phase 1: DISCOVER (safe, read-only) ----
                var conduits = new Dictionary<long, Conduit>();
                // Keyed by element id value so a fitting reached from several conduits is stored
                // once; this set later limits which fittings can be reported as joining two
                // segments.
                var fittings = new Dictionary<long, FamilyInstance>();
                // May hold the same reason many times, for example one LinkedModel per linked
                // neighbour; the diagnostics loop deduplicates it.
                var unsupported = new List<UnsupportedReason>();
                // Ids flagged during discovery and graph building; they are copied into the result
                // even when validation later succeeds.
                var offending = new HashSet<long>();

                var queue = new Queue<Conduit>();
                // A conduit is added to the dictionary at the moment it is queued, so the
                // containment checks below keep every conduit from being queued twice even when
                // the connections form a loop.
                conduits[seed.Id.Value] = seed;
                queue.Enqueue(seed);

                while (queue.Count > 0)
                {
                    Conduit current = queue.Dequeue();
                    // For each connector the walk visits every connector it references; SafeRefs
                    // already drops references owned by the current conduit.
                    foreach (Connector connector in SafeConnectors(current))
                    {
                        foreach (Connector other in SafeRefs(connector))
                        {
                            Element owner = SafeOwner(other);
                            if (owner == null) continue;
                            if (owner.Id == current.Id) continue;

                            // Linked and fabrication neighbours are flagged and not traversed, but
                            // the walk carries on, so one pass collects every offending element
                            // instead of stopping at the first.
                            if (IsFromLink(owner))
                            {
                                unsupported.Add(UnsupportedReason.LinkedModel);
                                offending.Add(owner.Id.Value);
                                continue;
                            }
                            if (IsFabrication(owner))
                            {
                                unsupported.Add(UnsupportedReason.FabricationPart);
                                offending.Add(owner.Id.Value);
                                continue;
                            }

                            // A conduit referenced directly, with no fitting between, joins the
                            // run and is queued for its own connectors to be walked.
                            Conduit otherConduit = owner as Conduit;
                            if (otherConduit != null)
                            {
                                if (!conduits.ContainsKey(otherConduit.Id.Value))
                                {
                                    conduits[otherConduit.Id.Value] = otherConduit;
                                    queue.Enqueue(otherConduit);
                                }
                                continue;
                            }

                            // The fitting itself is never queued; instead the walk jumps across it
                            // to every conduit on its other connectors, so a tee brings both
                            // branch conduits into the graph where the topology check can see the
                            // branch.
                            if (IsConduitFitting(owner))
                            {
                                FamilyInstance fi = owner as FamilyInstance;
                                if (fi != null && !fittings.ContainsKey(fi.Id.Value)) fittings[fi.Id.Value] = fi;
                                foreach (Conduit cndFromFit in ConduitsThroughFitting(fi, current))
                                {
                                    if (!conduits.ContainsKey(cndFromFit.Id.Value))
                                    {
                                        conduits[cndFromFit.Id.Value] = cndFromFit;
                                        queue.Enqueue(cndFromFit);
                                    }
                                }
                                continue;
                            }
                            // Other connectable categories (junction boxes, etc.): treat as
                            // terminating endpoints via classification below; do not traverse.
                        }
                    }
                }

                // ---- Phase 2: BUILD GRAPH ----
                var nodeIndex = new Dictionary<string, int>();
                // Indexed by node id; holds the point chosen for each node the first time its key
                // is seen.
                var nodePos = new List<XYZ>();
                // Edge i and edgeConduit[i] always describe the same conduit, because both are
                // appended together in the loop below.
                var edges = new List<RunGraphEdge>();
                var edgeConduit = new List<Conduit>();

                // Per-conduit info parallel to edges (index matches edges[i] / edgeConduit[i]).
                var conduitEndNodes = new Dictionary<long, int[]>();             // conduitId -> [nodeIdA(start connector), nodeIdB(end connector)]
                var conduitEndKinds = new Dictionary<long, RunEndKind[]>();      // conduitId -> end kinds (start, end)
                var conduitEndPos = new Dictionary<long, XYZ[]>();               // conduitId -> endpoint positions (start, end)
                var conduitEndDir = new Dictionary<long, XYZ[]>();               // conduitId -> outward connector direction for each end

                // Sorting by element id makes node creation order and edge indices repeatable
                // between runs, independent of the discovery dictionary's insertion order.
                foreach (Conduit c in conduits.Values.OrderBy(c => c.Id.Value))
                {
                    Connector[] cons = SafeConnectors(c).ToArray();
                    // A conduit without two connectors gets no edge and no entry in the
                    // per-conduit dictionaries, and is reported as an invalid connector.
                    if (cons.Length < 2)
                    {
                        unsupported.Add(UnsupportedReason.InvalidConnector);
                        offending.Add(c.Id.Value);
                        continue;
                    }
                    var nodeIds = new int[2];
                    var endKinds = new RunEndKind[2];
                    var endPos = new XYZ[2];
                    var endDir = new XYZ[2];
                    for (int e = 0; e < 2; e++)
                    {
                        Connector cn = cons[e];
                        string key;
                        RunEndKind kind;
                        XYZ classifiedPos;
                        // The key decides node sharing: two conduits whose ends sit on the same
                        // fitting both get "fit:" plus that fitting's id and so meet at one node,
                        // while classifiedPos supplies that node's position.
                        ClassifyEndpoint(cn, conduits, fittings, out key, out kind, out classifiedPos);
                        endKinds[e] = kind;
                        // The segment endpoint is the raw connector origin, not the node position,
                        // so recorded segment lengths follow the conduit's own ends even where the
                        // node sits at a fitting's placement point.
                        endPos[e] = cn.Origin;
                        // If the connector's coordinate system cannot be read, the direction falls
                        // back to the zero vector rather than failing the recording.
                        try { endDir[e] = cn.CoordinateSystem.BasisZ; } catch { endDir[e] = XYZ.Zero; }
                        int nodeId;
                        // Only the first conduit to produce a key sets the node position; later
                        // conduits with the same key reuse the id and do not overwrite the point.
                        if (!nodeIndex.TryGetValue(key, out nodeId))
                        {
                            nodeId = nodePos.Count;
                            nodeIndex[key] = nodeId;
                            nodePos.Add(classifiedPos);
                        }
                        nodeIds[e] = nodeId;
                    }
                    conduitEndNodes[c.Id.Value] = nodeIds;
                    conduitEndKinds[c.Id.Value] = endKinds;
                    conduitEndPos[c.Id.Value] = endPos;
                    conduitEndDir[c.Id.Value] = endDir;
                    // The edge tag is the conduit's element id, which lets topology-reported
                    // offending tags be turned straight back into element ids.
                    edges.Add(new RunGraphEdge(nodeIds[0], nodeIds[1], c.Id.Value));
                    edgeConduit.Add(c);
                }

                // Renumber node IDs deterministically by position so the graph
                // content (not Dictionary insertion order) drives the signature.
                int[] mapping = RenumberNodesByGeometry(nodePos, edges);
                // Also remap the parallel per-conduit arrays.
                foreach (long k in conduitEndNodes.Keys.ToList())
                {
                    int[] nodes = conduitEndNodes[k];
                    // Edges were remapped inside RenumberNodesByGeometry; this keeps the stored
                    // end nodes in the same numbering, which BuildRecordingInput needs when it
                    // compares them with OrderedNodes. For example, with mapping {2,0,1} the ends
                    // [0,2] become [2,1].
                    conduitEndNodes[k] = new int[] { mapping[nodes[0]], mapping[nodes[1]] };
                }

                // Run element ids are filled before validation, so a rejected run still reports
                // which conduits and fittings were reached.
                foreach (Conduit c in conduits.Values) result.RunElementIds.Add(c.Id);
                foreach (FamilyInstance fi in fittings.Values) result.RunElementIds.Add(fi.Id);
                foreach (long oid in offending) result.OffendingElementIds.Add(new ElementId(oid));

                // ---- Phase 3: VALIDATE graph ----
                RunOrderResult order = RunTopology.Order(edges);
                if (unsupported.Count > 0 || !order.Ok)
                {
                    result.ContainsUnsupported = true;
                    // Distinct turns repeated discovery reasons into one diagnostic each; reasons
                    // from the topology check are added as they come.
                    foreach (UnsupportedReason reason in unsupported.Distinct())
                    {
                        result.Diagnostics.Add(Describe(reason));
                    }
                    foreach (UnsupportedReason reason in order.Reasons)
                    {
                        result.Diagnostics.Add(Describe(reason));
                    }
                    // An offending node is mapped to every conduit that has an end on it, since
                    // nodes have no element of their own.
                    foreach (int nodeId in order.OffendingNodes)
                    {
                        foreach (KeyValuePair<long, int[]> kv in conduitEndNodes)
                        {
                            if (kv.Value[0] == nodeId || kv.Value[1] == nodeId)
                                result.OffendingElementIds.Add(new ElementId(kv.Key));
                        }
                    }
                    foreach (long oid in order.OffendingTags)
                    {
                        result.OffendingElementIds.Add(new ElementId(oid));
                    }
                    // Returns without a template or SourceInput and without setting Success.
                    return result;
                }

                // ---- Phase 4: RECORD ----
                RunRecordingInput input = BuildRecordingInput(
                    order, edges, edgeConduit,
                    conduitEndNodes, conduitEndKinds, conduitEndPos, conduitEndDir, fittings,
                    templateId, createdUtc, revitVersion);
                // The input used for the build is kept on the result next to the template it
                // produced.
                result.SourceInput = input;
                result.Template = RunTemplateBuilder.Build(input);
                result.Success = true;

                result.Diagnostics.Add(RunDiagnostic.Info("RECORDED",
                    $"Recorded {result.Template.Segments.Count} segment(s), {result.Template.ElbowCount} elbow(s), {result.Template.CouplingCount} coupling(s).", -1, 0L));
                return result;
            }
            catch (Exception ex)
            {
                RunLogger.Error("ConduitRunRecorder.Discover failed", ex);
                result.Diagnostics.Add(RunDiagnostic.Error("EXCEPTION", "Recording failed: " + ex.Message, -1, 0L));
                return result;
            }
        }

        /// <summary>
        /// Builds RunRecordingInput from the validated topology.
        /// Conduits are taken in the topology's edge order and oriented so each
        /// segment starts at its ordered node. The fitting shared by each pair of
        /// consecutive conduits is recorded between their segments.
        /// </summary>
        private RunRecordingInput BuildRecordingInput(
            RunOrderResult order,
            List<RunGraphEdge> edges,
            List<Conduit> edgeConduit,
            Dictionary<long, int[]> conduitEndNodes,
            Dictionary<long, RunEndKind[]> conduitEndKinds,
            Dictionary<long, XYZ[]> conduitEndPos,
            Dictionary<long, XYZ[]> conduitEndDir,
            Dictionary<long, FamilyInstance> fittings,
            string templateId,
            string createdUtc,
            string revitVersion)
        {
            // ModifiedUtc starts equal to createdUtc because the template is being created now.
            var input = new RunRecordingInput
            {
                TemplateId = templateId,
                CreatedUtc = createdUtc,
                ModifiedUtc = createdUtc,
                SourceRevitVersion = revitVersion,
            };

            // ---- Order segments along the path ----
            var orderedConduits = new List<Conduit>();
            var orderedForward = new List<bool>(); // true = node[ordered] is edge.NodeA, false = node[ordered] is edge.NodeB

            // The code treats OrderedNodes[i] as the node at which the i-th ordered edge is
            // entered, so each conduit is oriented by comparing it with its stored start node.
            for (int i = 0; i < order.OrderedEdges.Count; i++)
            {
                int edgeIdx = order.OrderedEdges[i];
                Conduit c = edgeConduit[edgeIdx];
                int curNode = order.OrderedNodes[i];
                int[] ends = conduitEndNodes[c.Id.Value];
                // For example, a conduit with ends [3, 7] entered at node 7 gets fwd false, so its
                // segment runs from the end connector back to the start connector.
                bool fwd = (ends[0] == curNode); // start connector sits at the ordered node
                orderedConduits.Add(c);
                orderedForward.Add(fwd);
            }

            // ---- Conduit type / diameter from first ordered conduit ----
            if (orderedConduits.Count > 0)
            {
                // Run-level type, size and level come from the first ordered conduit only; each
                // segment below still records its own type, diameter and level.
                Conduit first = orderedConduits[0];
                input.ConduitTypeName = TypeName(first);
                input.DiameterFeet = Diameter(first);
                input.TradeSizeText = TradeSize(first);
                input.LevelName = LevelName(first);
                input.LevelElevationFeet = LevelElevation(first);

                // Bend and union configuration is read from the first ordered conduit's type and
                // no other.
                CaptureSourceConfig(input, first);
            }

            // ---- Segments (in order) ----
            for (int i = 0; i < orderedConduits.Count; i++)
            {
                Conduit c = orderedConduits[i];
                bool fwd = orderedForward[i];

                // These are the raw connector origins stored in graph building, in connector order
                // (start, end), before orientation.
                XYZ[] pos = conduitEndPos[c.Id.Value];
                XYZ startP = pos[0];
                XYZ endP = pos[1];
                // In ordered traversal: start = NodeA position (fwd) or NodeB (!fwd)
                XYZ orderedStart = fwd ? startP : endP;
                XYZ orderedEnd = fwd ? endP : startP;

                input.Segments.Add(new RecordedSegmentInput
                {
                    StartWorld = ToVec(orderedStart),
                    EndWorld = ToVec(orderedEnd),
                    DiameterFeet = Diameter(c),
                    ConduitTypeName = TypeName(c),
                    LevelName = LevelName(c),
                    ElementId = c.Id.Value,
                    StartConnectorId = c.Id.Value + ":start",
                    EndConnectorId = c.Id.Value + ":end",
                    Parameters = CaptureParameters(c),
                });

                // Log the conduit's LocationCurve length next to the recorded
                // length (read-only).
                double locLen = LocationCurveLength(c);
                double recLen = orderedStart.DistanceTo(orderedEnd);
                RunLogger.Info("[Record] seg " + (i + 1)
                    + " conduit id=" + c.Id.Value
                    + " LocationCurve=" + locLen.ToString("0.####", CultureInfo.InvariantCulture) + " ft"
                    + " recorded=" + recLen.ToString("0.####", CultureInfo.InvariantCulture) + " ft"
                    + " start=" + Fmt(orderedStart) + " end=" + Fmt(orderedEnd));
            }

            // ---- Fittings between consecutive segments ----
            for (int i = 0; i < orderedConduits.Count - 1; i++)
            {
                FamilyInstance fi = FindJoiningFitting(orderedConduits[i], orderedConduits[i + 1], fittings);

                // An entry is added even when no shared fitting is found, for example conduits
                // joined directly; then the family and type names are null and ElementId is 0.
                input.Fittings.Add(new RecordedFittingInput
                {
                    FromSegmentIndex = i,
                    ToSegmentIndex = i + 1,
                    BendAngleDeg = -1d,
                    Kind = FittingKind.Elbow,
                    FamilyName = fi != null ? FamilyName(fi) : null,
                    TypeName = fi != null ? fi.Name : null,
                    ElementId = fi != null ? fi.Id.Value : 0L,
                });
            }

            // ---- Start / end end kinds + connector directions ----
            if (orderedConduits.Count > 0)
            {
                Conduit first = orderedConduits[0];
                bool fwdFirst = orderedForward[0];
                RunEndKind[] firstEnds = conduitEndKinds[first.Id.Value];
                XYZ[] firstDirs = conduitEndDir[first.Id.Value];

                // Start end of run = first ordered conduit's start kind
                input.StartEndKind = fwdFirst ? firstEnds[0] : firstEnds[1];
                input.StartConnectorDirWorld = ToVec(fwdFirst ? firstDirs[0] : firstDirs[1]);

                Conduit last = orderedConduits[orderedConduits.Count - 1];
                bool fwdLast = orderedForward[orderedForward.Count - 1];
                RunEndKind[] lastEnds = conduitEndKinds[last.Id.Value];
                XYZ[] lastDirs = conduitEndDir[last.Id.Value];

                // End end of run = last ordered conduit's end kind (NodeB side)
                input.EndEndKind = fwdLast ? lastEnds[1] : lastEnds[0];
                input.EndConnectorDirWorld = ToVec(fwdLast ? lastDirs[1] : lastDirs[0]);
            }

            return input;
        }

        // ---- Geometry helpers ----

        /// <summary>
        /// Classifies one conduit endpoint. If it's on a conduit fitting, the key
        /// is "fit:&lt;elementId&gt;" so multiple conduits through the same fitting
        /// share a node. If it points at another conduit directly (in-line
        /// coupling), the key uses the snapped position. Otherwise it's an open /
        /// equipment endpoint with a position-based snapped key.
        /// </summary>
        private void ClassifyEndpoint(Connector conn,
            Dictionary<long, Conduit> conduits,
            Dictionary<long, FamilyInstance> fittings,
            out string key, out RunEndKind kind, out XYZ rep)
        {
            // Defaults used when no reference decides otherwise; rep stays the connector origin
            // except on a fitting.
            rep = conn.Origin;
            kind = RunEndKind.Open;

            // Only the first reference with a usable owner other than this conduit decides the
            // classification; the method returns inside the loop.
            foreach (Connector other in SafeRefs(conn))
            {
                Element owner = SafeOwner(other);
                if (owner == null || owner.Id == conn.Owner.Id) continue;

                if (IsConduitFitting(owner))
                {
                    kind = RunEndKind.Open;
                    key = "fit:" + owner.Id.Value;
                    // The node sits at the fitting's own point, so all conduits into that fitting
                    // share one position; the connector origin is used when the fitting has no
                    // readable point.
                    rep = FittingRep(owner as FamilyInstance) ?? conn.Origin;
                    return;
                }
                if (owner is Conduit)
                {
                    kind = RunEndKind.Open;
                    // Two conduits joined directly both produce this key from their touching
                    // connectors, so they share a node as long as their origins snap to the same
                    // grid cell.
                    key = "pt:" + SnapKey(conn.Origin);
                    return;
                }
                else
                {
                    // Other connectable category (e.g. equipment) → equipment endpoint
                    kind = RunEndKind.Equipment;
                    // Any connected owner that is neither a fitting nor a conduit makes this an
                    // equipment end, which later becomes the run's start or end kind.
                    key = "equip:" + SnapKey(conn.Origin);
                    return;
                }
            }

            // Truly open endpoint
            key = "open:" + SnapKey(conn.Origin);
            kind = RunEndKind.Open;
        }

        /// <summary>
        /// Renumbers node IDs so they're sorted by geometry (ascending X, then Y,
        /// then Z). This makes the resulting graph independent of Dictionary
        /// insertion order and therefore identical across multiple runs of
        /// Discover on the same saved project. Returns the mapping from old ->
        /// new IDs so the parallel conduitEnd* arrays can be kept in sync.
        /// </summary>
        private static int[] RenumberNodesByGeometry(List<XYZ> nodePos, List<RunGraphEdge> edges)
        {
            int n = nodePos.Count;
            // For example, positions [(5,0,0), (1,0,0), (1,2,0)] sort to indices [1, 2, 0]:
            // ascending X, with Y breaking the tie between the two nodes at X = 1.
            var indices = Enumerable.Range(0, n).ToList();
            indices.Sort((x, y) =>
            {
                int c = nodePos[x].X.CompareTo(nodePos[y].X);
                if (c != 0) return c;
                c = nodePos[x].Y.CompareTo(nodePos[y].Y);
                if (c != 0) return c;
                return nodePos[x].Z.CompareTo(nodePos[y].Z);
            });

            int[] oldToNew = new int[n];
            for (int newIdx = 0; newIdx < n; newIdx++)
            {
                // Inverts the sorted list: with [1, 2, 0], old node 1 becomes 0, old 2 becomes 1
                // and old 0 becomes 2.
                oldToNew[indices[newIdx]] = newIdx;
            }

            for (int i = 0; i < edges.Count; i++)
            {
                // Edges are replaced in place in the caller's list and keep their tags, so the
                // edge index still matches edgeConduit.
                edges[i] = new RunGraphEdge(oldToNew[edges[i].NodeA], oldToNew[edges[i].NodeB], edges[i].Tag);
            }

            return oldToNew;
        }

        /// <summary>
        /// Returns conduits whose connector refs into the supplied fitting,
        /// excluding `exclude`. Used to walk the BFS outward during discovery.
        /// </summary>
        private IEnumerable<Conduit> ConduitsThroughFitting(FamilyInstance fitting, Conduit exclude)
        {
            var result = new List<Conduit>();
            if (fitting == null) return result;
            try
            {
                // A family instance without an MEP model has no connectors to walk, so the result
                // is empty.
                ConnectorManager mgr = fitting.MEPModel != null ? fitting.MEPModel.ConnectorManager : null;
                if (mgr == null) return result;
                foreach (Connector fitCon in mgr.Connectors)
                {
                    foreach (Connector other in SafeRefs(fitCon))
                    {
                        Conduit c = SafeOwner(other) as Conduit;
                        if (c == null) continue;
                        // Skips the conduit the walk came from so only the other side of the
                        // fitting is returned.
                        if (exclude != null && c.Id == exclude.Id) continue;
                        result.Add(c);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception mid-walk is logged and whatever conduits were already found are
                // still returned.
                RunLogger.Warn("ConduitsThroughFitting failed: " + ex.Message);
            }
            return result;
        }

        private FamilyInstance FindJoiningFitting(Conduit a, Conduit b, Dictionary<long, FamilyInstance> fittings)
        {
            try
            {
                // Each set holds the ids of conduit fittings referenced by any connector of that
                // conduit.
                HashSet<long> aFit = FittingIdsTouching(a);
                HashSet<long> bFit = FittingIdsTouching(b);
                // Returns the first shared id in set enumeration order, and only if discovery also
                // collected that fitting.
                foreach (long id in aFit)
                    if (bFit.Contains(id) && fittings.ContainsKey(id)) return fittings[id];
            }
            catch (Exception ex)
            {
                RunLogger.Warn("FindJoiningFitting failed: " + ex.Message);
            }
            return null;
        }

        private HashSet<long> FittingIdsTouching(Conduit c)
        {
            var set = new HashSet<long>();
            foreach (Connector con in SafeConnectors(c))
            {
                foreach (Connector other in SafeRefs(con))
                {
                    Element owner = SafeOwner(other);
                    if (owner != null && IsConduitFitting(owner))
                        set.Add(owner.Id.Value);
                }
            }
            return set;
        }

        /// <summary>
        /// Captures the recorded segment's parameters using the policy allowlist.
        /// Read-only: a capture failure is logged and never fatal.
        /// </summary>
        private List<TemplateParameter> CaptureParameters(Element el)
        {
            var list = new List<TemplateParameter>();
            if (el == null) return list;
            try
            {
                // Every parameter on the element goes through the allowlist; a thrown exception
                // ends the loop but keeps the parameters already captured.
                foreach (Parameter p in el.Parameters)
                {
                    if (p == null || p.Definition == null) continue;

                    string biName = null;
                    InternalDefinition internalDef = p.Definition as InternalDefinition;
                    // A built-in name is only recorded for internal definitions tied to a real
                    // built-in parameter, and stays null otherwise.
                    if (internalDef != null && internalDef.BuiltInParameter != BuiltInParameter.INVALID)
                        biName = internalDef.BuiltInParameter.ToString();

                    var descriptor = new ParameterDescriptor
                    {
                        Name = p.Definition.Name,
                        BuiltInName = biName,
                        IsReadOnly = p.IsReadOnly,
                        StorageType = (int)p.StorageType,
                        IsShared = p.IsShared,
                    };

                    // The allowlist sees only the descriptor, not the value; the decision's reason
                    // is logged for each skipped parameter.
                    ParameterCopyDecision decision = ParameterAllowlist.Evaluate(descriptor);
                    if (!decision.Copy)
                    {
                        RunLogger.Info("[Record] skip param '" + descriptor.Name + "': " + decision.Reason);
                        continue;
                    }

                    // ElementId and None storage both reach the default branch and return null, so
                    // neither is captured.
                    string stringValue = StringifyParam(p);
                    if (stringValue == null) continue; // None storage

                    list.Add(new TemplateParameter
                    {
                        Name = descriptor.Name,
                        BuiltInName = biName,
                        StorageType = descriptor.StorageType,
                        IsShared = descriptor.IsShared,
                        Value = stringValue,
                    });
                }
            }
            catch (Exception ex)
            {
                // Never let a parameter copy failure break the recorder.
                RunLogger.Warn("CaptureParameters failed: " + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// Invariant-culture string representation of a parameter value for
        /// storage in the template. Returns null for other storage types,
        /// which the caller skips.
        /// </summary>
        private static string StringifyParam(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.Integer:
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    // The "R" round-trip format keeps a value's full precision, so reading the
                    // string back gives the same double.
                    return p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.String:
                    // A string parameter with no value is stored as an empty string rather than
                    // skipped.
                    return p.AsString() ?? string.Empty;
                default:
                    return null;
            }
        }

        private string TypeName(Conduit c)
        {
            try
            {
                // Type names come from the conduit's type element; any failure gives null rather
                // than an exception.
                ConduitType t = _doc.GetElement(c.GetTypeId()) as ConduitType;
                return t != null ? t.Name : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Read-only capture of bend/union config from the source conduit's type.
        /// Sets input.HasSourceConfig; never throws into the caller.
        /// </summary>
        private void CaptureSourceConfig(RunRecordingInput input, Conduit c)
        {
            try
            {
                ConduitType ct = c != null ? _doc.GetElement(c.GetTypeId()) as ConduitType : null;
                // When the reader returns null, HasSourceConfig and the source fields are left
                // untouched.
                ConduitFittingConfig cfg = ConduitTypeFittingReader.Read(ct);
                if (cfg == null) return;

                input.HasSourceConfig = true;
                input.SourceSystemFamily = cfg.SystemFamily;
                input.SourceBendFamily = cfg.BendFamily;
                input.SourceBendType = cfg.BendType;
                input.SourceUnionFamily = cfg.UnionFamily;
                input.SourceUnionType = cfg.UnionType;
            }
            catch (Exception ex)
            {
                RunLogger.Warn("Capture source config failed: " + ex.Message);
            }
        }

        private static double Diameter(Conduit c)
        {
            try
            {
                // The raw double is in Revit's internal units, feet; 0.0 stands in when the
                // parameter is missing or unreadable.
                Parameter p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                return p != null ? p.AsDouble() : 0.0;
            }
            catch { return 0.0; }
        }

        private static string TradeSize(Conduit c)
        {
            try
            {
                Parameter p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                // The same diameter parameter formatted as its display string in the document's
                // units, kept as the trade-size text.
                return p != null ? p.AsValueString() : null;
            }
            catch { return null; }
        }

        private string LevelName(Conduit c)
        {
            try
            {
                // Prefers the conduit's reference level and uses LevelId when it has none.
                Level l = _doc.GetElement(c.ReferenceLevel != null ? c.ReferenceLevel.Id : c.LevelId) as Level;
                return l != null ? l.Name : null;
            }
            catch
            {
                // If reading the reference level throws, LevelId is tried once before giving up
                // with null.
                try
                {
                    Level l = _doc.GetElement(c.LevelId) as Level;
                    return l != null ? l.Name : null;
                }
                catch { return null; }
            }
        }

        private double LevelElevation(Conduit c)
        {
            try
            {
                // Unlike LevelName this reads LevelId only; a missing level gives elevation 0.0.
                Level l = _doc.GetElement(c.LevelId) as Level;
                return l != null ? l.Elevation : 0.0;
            }
            catch { return 0.0; }
        }

        private static string FamilyName(FamilyInstance fi)
        {
            try
            {
                // Null when the instance's symbol or family cannot be read.
                return fi.Symbol != null && fi.Symbol.Family != null ? fi.Symbol.Family.Name : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Representative point of a conduit fitting: its placement point, or
        /// its bounding-box center when it has no placement point.
        /// </summary>
        private XYZ FittingRep(FamilyInstance fi)
        {
            try
            {
                // The placement point is used first; the bounding-box midpoint only when the
                // fitting is not point-located.
                LocationPoint lp = fi != null ? fi.Location as LocationPoint : null;
                if (lp != null) return lp.Point;
                BoundingBoxXYZ bb = fi != null ? fi.get_BoundingBox(null) : null;
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        // ---- Safe element accessors (null-safe) ----

        private static IEnumerable<Connector> SafeConnectors(MEPCurve c)
        {
            // The set is fetched before iterating because C# does not allow yield return inside a
            // try block that has a catch clause.
            ConnectorSet set = null;
            try { set = c != null && c.ConnectorManager != null ? c.ConnectorManager.Connectors : null; }
            catch { set = null; }
            if (set == null) yield break;
            // Only acquiring the set is guarded; enumeration is lazy and runs in the caller's
            // loop, and null connectors are skipped.
            foreach (Connector cn in set)
            {
                if (cn != null) yield return cn;
            }
        }

        private static IEnumerable<Connector> SafeRefs(Connector conn)
        {
            ConnectorSet set = null;
            try { set = conn != null ? conn.AllRefs : null; }
            catch { set = null; }
            if (set == null) yield break;
            foreach (Connector other in set)
            {
                if (other == null || other.Owner == null) continue;
                // Drops references back to the same element, so every caller sees only connections
                // to other elements.
                if (conn.Owner != null && other.Owner.Id == conn.Owner.Id) continue; // exclude self
                yield return other;
            }
        }

        private static Element SafeOwner(Connector conn)
        {
            // Owner lookup failures become null, which callers treat as a reference to skip.
            try { return conn != null ? conn.Owner : null; }
            catch { return null; }
        }

        private static bool IsConduitFitting(Element e)
        {
            return CategoryIs(e, BuiltInCategory.OST_ConduitFitting);
        }

        /// <summary>
        /// Fabrication containment, pipework and ductwork parts.
        /// </summary>
        private static bool IsFabrication(Element e)
        {
            return CategoryIs(e, BuiltInCategory.OST_FabricationContainment)
                || CategoryIs(e, BuiltInCategory.OST_FabricationPipework)
                || CategoryIs(e, BuiltInCategory.OST_FabricationDuctwork);
        }

        /// <summary>
        /// True when the element comes from a linked model (external reference).
        /// Linked-model conduit cannot be written to, so it is rejected.
        /// </summary>
        private static bool IsFromLink(Element e)
        {
            try
            {
                // Elements whose document is a linked document report true; lookup failures count
                // as not linked.
                return e != null && e.Document != null && e.Document.IsLinked;
            }
            catch { return false; }
        }

        private static bool CategoryIs(Element e, BuiltInCategory bic)
        {
            try
            {
                // Compares the category id's value with the built-in category's integer value;
                // elements without a category never match.
                return e != null && e.Category != null && e.Category.Id.Value == (int)bic;
            }
            catch { return false; }
        }

        /// <summary>Snaps a point to a 1/1000 ft grid for deterministic node keys.</summary>
        private static string SnapKey(XYZ p)
        {
            // Scaling by 1000 and rounding gives a 0.001 ft grid: (1.23456, 0, -2.0004) gives the
            // key "1235,0,-2000", so connector origins that differ only by float noise share a
            // key.
            long sx = (long)Math.Round(p.X * 1000.0);
            long sy = (long)Math.Round(p.Y * 1000.0);
            long sz = (long)Math.Round(p.Z * 1000.0);
            return sx + "," + sy + "," + sz;
        }

        /// <summary>Conduit LocationCurve length in feet, or -1 if unavailable (read-only).</summary>
        private static double LocationCurveLength(Conduit c)
        {
            try
            {
                LocationCurve lc = c != null ? c.Location as LocationCurve : null;
                if (lc != null && lc.Curve != null) return lc.Curve.Length;
            }
            catch { }
            return -1.0;
        }

        private static string Fmt(XYZ p)
        {
            // Three decimals in the invariant culture, used only for log lines.
            return "(" + p.X.ToString("0.###", CultureInfo.InvariantCulture)
                 + ", " + p.Y.ToString("0.###", CultureInfo.InvariantCulture)
                 + ", " + p.Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }

        private static Vec3 ToVec(XYZ p)
        {
            return new Vec3(p.X, p.Y, p.Z);
        }

        private static RunDiagnostic Describe(UnsupportedReason reason)
        {
            // Maps each unsupported reason to one error diagnostic with a fixed code and message.
            switch (reason)
            {
                case UnsupportedReason.Branch:
                    return RunDiagnostic.Error("BRANCH", "The run branches (a tee was found). Record a single, non-branching run.", -1, 0L);
                case UnsupportedReason.Cross:
                    return RunDiagnostic.Error("CROSS", "The run contains a cross fitting (four-way). Not supported in this version.", -1, 0L);
                case UnsupportedReason.Loop:
                    return RunDiagnostic.Error("LOOP", "The run forms a loop. Not supported in this version.", -1, 0L);
                case UnsupportedReason.Disconnected:
                    return RunDiagnostic.Error("DISCONNECTED", "The selected conduits are not all physically connected.", -1, 0L);
                case UnsupportedReason.UnsupportedFitting:
                    return RunDiagnostic.Error("FITTING", "The run contains an unsupported fitting type.", -1, 0L);
                case UnsupportedReason.FabricationPart:
                    return RunDiagnostic.Error("FABRICATION", "The run touches a fabrication part. Not supported in this version.", -1, 0L);
                case UnsupportedReason.LinkedModel:
                    return RunDiagnostic.Error("LINKED", "The run touches conduit in a linked model. Not supported in this version.", -1, 0L);
                case UnsupportedReason.NotEditable:
                    return RunDiagnostic.Error("READONLY", "The run contains an element that cannot be edited.", -1, 0L);
                default:
                    // InvalidConnector and any reason not listed above share this INVALID
                    // diagnostic.
                    return RunDiagnostic.Error("INVALID", "The run has an invalid or disconnected connector.", -1, 0L);
            }
        }
    }
}
