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
    /// Discovers complete one-click runs from a chosen set of electrical conduits — either the
    /// user's rubber-band selection (expanded to whole runs) or a linked model. Builds the connectivity
    /// graph in the SOURCE document, orders each connected chain, applies the supported-run filter, and
    /// returns <see cref="DiscoveredRun"/>s ready for one-click placement. Nothing is placed here.
    /// </summary>
    public sealed class ConduitRunDiscovery
    {
        /// <summary>The document the seeds come from (active model, or the loaded link's linked document).</summary>
        private readonly Document _sourceDoc;

        /// <summary>Map source-document coordinates into the host document (identity for the active model).</summary>
        private readonly Transform _sourceToHost;

        /// <summary>Label used in run names and progress text, e.g. "Selection" or the link title.</summary>
        private readonly string _sourceLabel;

        /// <summary>When non-null, every discovered run is recorded as Revit-link-sourced with this origin.</summary>
        private readonly RunLinkSource _linkSourceTemplate;

        /// <summary>Host Revit version, stamped on each template's metadata.</summary>
        private readonly string _revitVersion;

        public ConduitRunDiscovery(Document sourceDoc, Transform sourceToHost, string sourceLabel, RunLinkSource linkSourceTemplate, string revitVersion)
        {
            _sourceDoc = sourceDoc;
            // A null transform becomes identity, so active-model points pass through unchanged.
            _sourceToHost = sourceToHost ?? Transform.Identity;
            _sourceLabel = sourceLabel;
            _linkSourceTemplate = linkSourceTemplate;
            _revitVersion = revitVersion;
        }

        /// <summary>
        /// Discover runs from <paramref name="candidateConduits"/> (the conduits that triggered the
        /// command: user-selected source conduits, or conduits selected inside a link/the active model).
        /// Seeds are expanded to every connected conduit first, so a single-conduit selection yields the
        /// complete run. <paramref name="progress"/> is polled between units of work; it returns false
        /// to cancel — the run list built so far is returned (it is only acted on if the caller proceeds).
        /// </summary>
        public List<DiscoveredRun> Discover(ICollection<Conduit> candidateConduits, Func<string, bool> progress)
        {
            return Discover(candidateConduits, progress, restrictToVisible: false);
        }

        /// <summary>
        /// Same as <see cref="Discover(ICollection{Conduit}, Func{string, bool})"/>, but when
        /// <paramref name="restrictToVisible"/> is true the conduits handed in are the COMPLETE set of
        /// candidates for this view (the caller already filtered by the view crop / annotation crop /
        /// visible categories). Discovery then traverses the connectivity graph WITHIN that set and does
        /// NOT follow connectors into off-screen conduits to find "the rest of the run" — the
        /// documented-incomplete-in-Revit rule for In-View runs. Fittings that are themselves visible
        /// are still followed to the far-side visible conduit; anything off-screen is treated as open
        /// and reported by the preview rather than pulled in.
        /// </summary>
        public List<DiscoveredRun> Discover(ICollection<Conduit> candidateConduits, Func<string, bool> progress, bool restrictToVisible)
        {
            var runs = new List<DiscoveredRun>();
            // Null or empty input returns an empty list without calling progress.
            if (candidateConduits == null || candidateConduits.Count == 0) return runs;

            // --- 1. Expand the seed set to whole run-conduits (skipped for the In-View visible-subset
            //        path, where traversal is confined to the candidates the caller already gave us) -
            var conduits = new Dictionary<long, Conduit>();
            foreach (Conduit c in candidateConduits)
                if (c != null) conduits[c.Id.Value] = c;

            int seedCount = conduits.Count;
            if (restrictToVisible)
            {
                // Visible subset: the candidates ARE the run set. Don't walk beyond the visible
                // conduits to find the rest of the run; the preview flags any cut-off ends (so a run
                // missing its off-screen far half surfaces as open/incomplete, not silently completed).
                RunLogger.Info("[Discover] In-View scope: traversal restricted to " + seedCount + " visible conduit(s); not following connectors out of view.");
            }
            else
            {
                // Cancelling here returns an empty list, because no run has been built yet.
                if (!Report(progress, "Expanding selection to complete runs…")) return runs;
                ExpandToCompleteRuns(conduits, progress);
                RunLogger.Info("[Discover] expanded " + seedCount + " seed conduit(s) to " + conduits.Count + " connected conduit(s).");
            }

            if (!Report(progress, "Analyzing connectivity…")) return runs;

            var edges = new List<RunGraphEdge>();
            var edgeConduit = new List<Conduit>();
            var endPos = new Dictionary<long, XYZ[]>();
            var endDir = new Dictionary<long, XYZ[]>();
            var endKind = new Dictionary<long, RunEndKind[]>();
            var endNode = new Dictionary<long, int[]>();
            var fittingsById = new Dictionary<long, FamilyInstance>();
            BuildGraph(conduits, edges, edgeConduit, endPos, endDir, endKind, endNode, fittingsById);

            var components = RunTopology.Components(edges);
            int index = 0;
            foreach (List<int> comp in components)
            {
                index++;
                // Runs are numbered from 1. Cancelling returns the runs built for earlier
                // components.
                if (!Report(progress, "Reading run " + (index) + " of " + components.Count + "…")) return runs;
                runs.Add(BuildRun(comp, edges, edgeConduit, endPos, endDir, endKind, endNode, fittingsById, index));
            }
            return runs;
        }

        // =====================================================================
        // 1. Expand seeds to complete runs (chase conduit–fitting–conduit)
        // =====================================================================
        private void ExpandToCompleteRuns(Dictionary<long, Conduit> conduits, Func<string, bool> progress)
        {
            // Breadth-first walk. A conduit is added to the dictionary before it is enqueued, so
            // each is visited once and the loop ends on cyclic connections. Progress is not polled
            // inside it.
            var queue = new Queue<Conduit>(conduits.Values);
            while (queue.Count > 0)
            {
                Conduit cur = queue.Dequeue();
                foreach (Conduit nb in NeighborConduits(cur))
                {
                    if (!conduits.ContainsKey(nb.Id.Value))
                    {
                        conduits[nb.Id.Value] = nb;
                        queue.Enqueue(nb);
                    }
                }
            }
        }

        /// <summary>
        /// Conduits reachable from <paramref name="c"/> one hop: directly connected conduits, plus,
        /// through each touching conduit fitting, the conduit(s) on its far side. Connectors whose
        /// ref-owner is a fabrication part or a linked-model element are ignored (shallow: not pulled in).
        /// </summary>
        private IEnumerable<Conduit> NeighborConduits(Conduit c)
        {
            var result = new List<Conduit>();
            foreach (Connector mine in SafeConnectors(c))
            {
                foreach (Connector other in SafeRefs(mine))
                {
                    Element owner = SafeOwner(other);
                    // Owners that are neither a conduit nor a conduit fitting, such as equipment
                    // or fabrication parts, are not followed.
                    if (owner == null || owner.Id == c.Id) continue;

                    if (owner is Conduit directConduit)
                    {
                        result.Add(directConduit);
                    }
                    else if (IsConduitFitting(owner))
                    {
                        // Through this fitting, reach the conduit(s) on its far side.
                        FamilyInstance fitting = owner as FamilyInstance;
                        // The conduit we came from is excluded. Conduits already known are
                        // filtered out by the caller's dictionary check.
                        foreach (Conduit far in ConduitsThroughFitting(fitting, c))
                            result.Add(far);
                    }
                }
            }
            return result;
        }

        // =====================================================================
        // 2. Connectivity graph
        // =====================================================================
        private void BuildGraph(Dictionary<long, Conduit> conduits, List<RunGraphEdge> edges, List<Conduit> edgeConduit,
            Dictionary<long, XYZ[]> endPos, Dictionary<long, XYZ[]> endDir, Dictionary<long, RunEndKind[]> endKind,
            Dictionary<long, int[]> endNode, Dictionary<long, FamilyInstance> fittingsById)
        {
            var nodeIndex = new Dictionary<string, int>();
            var nodePos = new List<XYZ>();

            // Deterministic order so the resulting run/edge order is reproducible across reloads.
            foreach (Conduit c in conduits.Values.OrderBy(c => c.Id.Value))
            {
                // Only the first two connectors are used as the conduit's ends.
                Connector[] ends = SafeConnectors(c).ToArray();
                if (ends.Length < 2)
                {
                    RunLogger.Info("[Discover] skipped conduit id=" + c.Id.Value + " (fewer than two connectors).");
                    continue;
                }

                var nodes = new int[2];
                var pos = new XYZ[2];
                var dir = new XYZ[2];
                var kinds = new RunEndKind[2];
                for (int i = 0; i < 2; i++)
                {
                    string key; RunEndKind k; XYZ rep;
                    // The key decides node merging. Conduit ends touching the same fitting share a
                    // "fit:" node, and directly joined conduit ends share a snapped-point node.
                    ClassifyEndpoint(ends[i], conduits, fittingsById, out key, out k, out rep);
                    kinds[i] = k;
                    pos[i] = ends[i].Origin;
                    // BasisZ of the connector's coordinate system is its facing direction. A zero
                    // vector stands in when it cannot be read.
                    try { dir[i] = ends[i].CoordinateSystem.BasisZ; } catch { dir[i] = XYZ.Zero; }

                    // The first conduit end to produce a key fixes that node's representative
                    // point.
                    if (!nodeIndex.TryGetValue(key, out int idx))
                    {
                        idx = nodePos.Count;
                        nodeIndex[key] = idx;
                        nodePos.Add(rep);
                    }
                    nodes[i] = idx;
                }

                endPos[c.Id.Value] = pos;
                endDir[c.Id.Value] = dir;
                endKind[c.Id.Value] = kinds;
                endNode[c.Id.Value] = nodes;
                edges.Add(new RunGraphEdge(nodes[0], nodes[1], c.Id.Value));
                edgeConduit.Add(c);
            }

            // Renumber nodes into ascending coordinate order (X, then Y, then Z). Node indices are
            // otherwise assigned in FIRST-ENCOUNTERED order, which follows unspecified Dictionary
            // enumeration — so a repeated Discover of the same selection could label Run A ends
            // differently. The coordinate sort makes node identity (and everything derived from it:
            // Orient flip detection, Run-X/Run-Y axes, layout roles) a pure function of the geometry.
            int n = nodePos.Count;
            var order = Enumerable.Range(0, n).ToList();
            // For example, nodes first seen at (3,0,0) and then (-5,2,0) become 1 and 0
            // respectively after the sort.
            order.Sort((x, y) =>
            {
                int c = nodePos[x].X.CompareTo(nodePos[y].X);
                if (c != 0) return c;
                c = nodePos[x].Y.CompareTo(nodePos[y].Y);
                if (c != 0) return c;
                return nodePos[x].Z.CompareTo(nodePos[y].Z);
            });
            int[] remap = new int[n];
            // This inverts the sort order. If order is [2,0,1], then old node 2 becomes 0, old 0
            // becomes 1 and old 1 becomes 2.
            for (int newIx = 0; newIx < n; newIx++) remap[order[newIx]] = newIx;

            for (int e = 0; e < edges.Count; e++)
                edges[e] = new RunGraphEdge(remap[edges[e].NodeA], remap[edges[e].NodeB], edges[e].Tag);
            // The keys are copied first so the dictionary is not enumerated while it is being
            // written.
            foreach (long id in endNode.Keys.ToList())
            {
                int[] nd = endNode[id];
                endNode[id] = new[] { remap[nd[0]], remap[nd[1]] };
            }
        }

        // =====================================================================
        // 3. Components → ordered runs (with the supported-run filter)
        // =====================================================================
        private DiscoveredRun BuildRun(List<int> componentEdgeIdx, List<RunGraphEdge> allEdges, List<Conduit> edgeConduit,
            Dictionary<long, XYZ[]> endPos, Dictionary<long, XYZ[]> endDir, Dictionary<long, RunEndKind[]> endKind,
            Dictionary<long, int[]> endNode, Dictionary<long, FamilyInstance> fittingsById, int index)
        {
            var run = new DiscoveredRun { SourceLabel = _sourceLabel };

            var compEdges = new List<RunGraphEdge>();
            var compConduits = new List<Conduit>();
            foreach (int ei in componentEdgeIdx)
            {
                compEdges.Add(allEdges[ei]);
                compConduits.Add(edgeConduit[ei]);
                run.SourceElementIds.Add(edgeConduit[ei].Id.Value);
            }

            // Detect fabrication parts touching the run's conduits; any such part makes the run
            // unsupported. Fabrication is detected from the element category.
            var pieceReasons = new List<UnsupportedReason>();
            // Only parts directly connected to the run's conduits are checked, not parts behind a
            // fitting.
            foreach (Conduit c in compConduits)
            {
                foreach (Connector cn in SafeConnectors(c))
                    foreach (Connector other in SafeRefs(cn))
                    {
                        Element owner = SafeOwner(other);
                        if (owner != null && IsFabrication(owner)) pieceReasons.Add(UnsupportedReason.FabricationPart);
                    }
            }

            RunOrderResult order = RunTopology.Order(compEdges);
            // An unsupported run is returned with no Template. Only its diagnostics are filled in.
            if ((pieceReasons.Count > 0) || !order.Ok)
            {
                run.Supported = false;
                // Distinct collapses repeated fabrication hits into one diagnostic.
                foreach (UnsupportedReason r in pieceReasons.Distinct())
                    run.Diagnostics.Add(Describe(r));
                foreach (UnsupportedReason r in order.Reasons)
                    run.Diagnostics.Add(Describe(r));
                return run;
            }

            // --- Build the recording input in run order ---
            var input = new RunRecordingInput
            {
                TemplateId = Guid.NewGuid().ToString("D"),
                Name = _sourceLabel + " run " + index,
                CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                SourceRevitVersion = _revitVersion,
                // Preserve the true provenance: a run we pulled from a linked model is disambiguated in
                // the UI as a Revit Link even though it's still an "Autodesk Revit" source.
                SourceKind = _linkSourceTemplate != null ? RunSourceKind.Link : RunSourceKind.Host
            };
            // The clone carries only this run's source ids, not ids from the template.
            if (_linkSourceTemplate != null)
                input.LinkSource = CloneLink(_linkSourceTemplate, run.SourceElementIds);

            // Record, for each ordered conduit, whether its connector #0 sits at its start node.
            var orderedConduits = new List<Conduit>();
            var orderedForward = new List<bool>();
            for (int i = 0; i < order.OrderedEdges.Count; i++)
            {
                // OrderedEdges indexes compEdges, which is parallel to compConduits.
                Conduit c = compConduits[order.OrderedEdges[i]];
                int startNode = order.OrderedNodes[i];
                int[] nd = endNode[c.Id.Value];
                orderedForward.Add(nd[0] == startNode); // true = connector #0 is at the run start
                orderedConduits.Add(c);
            }

            // Run technical config comes from the FIRST conduit's type. Presence is explicit
            // (HasSourceConfig) even when a family/type name is blank.
            if (orderedConduits.Count > 0)
            {
                Conduit first = orderedConduits[0];
                input.ConduitTypeName = TypeName(first);
                // The first conduit supplies the run defaults. Each segment below still records
                // its own type, diameter and level.
                input.DiameterFeet = Diameter(first);
                input.LevelName = LevelName(first);
                CaptureSourceConfig(input, first);
            }

            for (int i = 0; i < orderedConduits.Count; i++)
            {
                Conduit c = orderedConduits[i];
                bool fwd = orderedForward[i];
                XYZ[] ep = endPos[c.Id.Value];
                // Start = whichever connector is nearer the run start node.
                XYZ start = fwd ? ep[0] : ep[1];
                XYZ end = fwd ? ep[1] : ep[0];

                // Points are stored in host coordinates. The connector ids are synthetic
                // "<id>:start" / "<id>:end" strings, not Revit connector ids.
                input.Segments.Add(new RecordedSegmentInput
                {
                    StartWorld = ToHost(start), EndWorld = ToHost(end),
                    DiameterFeet = Diameter(c), ConduitTypeName = TypeName(c), LevelName = LevelName(c),
                    ElementId = c.Id.Value, StartConnectorId = c.Id.Value + ":start", EndConnectorId = c.Id.Value + ":end"
                });
            }

            // One fitting record is made per adjacent pair even when no fitting element exists. In
            // that case family and type stay null and ElementId stays 0. Every joint is recorded
            // as an elbow with angle -1.
            for (int j = 0; j < orderedConduits.Count - 1; j++)
            {
                string fFamily = null, fType = null; long fId = 0; bool fUnion = false;
                FamilyInstance srcFit = FindSourceFittingBetween(orderedConduits[j], orderedConduits[j + 1]);
                if (srcFit != null)
                {
                    try
                    {
                        fId = srcFit.Id.Value;
                        FamilySymbol fs = srcFit.Symbol;
                        if (fs != null) { fType = fs.Name; if (fs.Family != null) fFamily = fs.Family.Name; }
                        fUnion = FittingAudit.IsUnionPartType(fs);
                    }
                    catch { }
                }
                input.Fittings.Add(new RecordedFittingInput
                {
                    FromSegmentIndex = j, ToSegmentIndex = j + 1, BendAngleDeg = -1,
                    Kind = FittingKind.Elbow, FamilyName = fFamily, TypeName = fType,
                    ElementId = fId, IsSourceUnion = fUnion
                });
            }

            // Record the end kind and connector direction at each end of the run.
            if (orderedConduits.Count > 0)
            {
                bool fwdFirst = orderedForward[0];
                RunEndKind[] sk = endKind[orderedConduits[0].Id.Value];
                XYZ[] sd = endDir[orderedConduits[0].Id.Value];
                // The run start takes the kind and direction of whichever connector of the first
                // conduit faces the start node.
                input.StartEndKind = fwdFirst ? sk[0] : sk[1];
                input.StartConnectorDirWorld = ToHostDir(fwdFirst ? sd[0] : sd[1]);

                int last = orderedConduits.Count - 1;
                bool fwdLast = orderedForward[last];
                RunEndKind[] ek = endKind[orderedConduits[last].Id.Value];
                XYZ[] ed = endDir[orderedConduits[last].Id.Value];
                // For the last conduit, forward means connector #1 sits at the run end.
                input.EndEndKind = fwdLast ? ek[1] : ek[0];
                input.EndConnectorDirWorld = ToHostDir(fwdLast ? ed[1] : ed[0]);
            }

            run.Template = RunTemplateBuilder.Build(input);
            run.Supported = true;
            // Audit errors are only logged. The run stays supported with its template already
            // built.
            try
            {
                // Per-joint audit of the existing source fitting, written to the diagnostic log.
                for (int j = 0; j < orderedConduits.Count - 1; j++)
                {
                    Conduit ca = orderedConduits[j], cb = orderedConduits[j + 1];
                    FamilyInstance fit = FindSourceFittingBetween(ca, cb);
                    string at = "'" + _sourceLabel + " run " + index + "' joint " + (j + 1);
                    if (fit != null)
                    {
                        // Physical size: conduit connector A→B tip gap.
                        XYZ ga = ConduitConnectorTouching(ca, fit), gb = ConduitConnectorTouching(cb, fit);
                        // Feet to inches: a 0.25 ft tip gap prints as "3". "?" means one side's
                        // connector was not found.
                        string gapIn = (ga != null && gb != null) ? (ga.DistanceTo(gb) * 12.0).ToString("0.####") : "?";
                        RunLogger.Info(FittingAudit.Audit(_sourceDoc, fit, "SOURCE " + at)
                            + "  isUnion=" + FittingAudit.IsUnionPartType(fit.Symbol) + "  conduitEndGap(in)=" + gapIn);
                    }
                    else RunLogger.Info("[FittingAudit] SOURCE " + at + ": NO fitting element between conduits " + ca.Id.Value + " and " + cb.Id.Value + " (direct connection in source — the rebuild will direct-connect, not invent a coupling).");
                }
            }
            catch (Exception ex) { RunLogger.Warn("Source fitting audit failed: " + ex.Message); }
            return run;
        }

        // ----- helpers to obtain tip gaps for the fitting audit -----
        private static XYZ ConduitConnectorTouching(Conduit c, Element other)
        {
            try
            {
                foreach (Connector my in SafeConnectors(c))
                    foreach (Connector rf in SafeRefs(my))
                    {
                        Element o = SafeOwner(rf);
                        // This returns the conduit's own connector origin, not the fitting's.
                        if (o != null && other != null && o.Id == other.Id) return my.Origin;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>The conduit fitting connecting two conduits (from either connector side).</summary>
        private FamilyInstance FindSourceFittingBetween(Conduit a, Conduit b)
        {
            try
            {
                foreach (Connector mine in SafeConnectors(a))
                    foreach (Connector other in SafeRefs(mine))
                    {
                        Element owner = SafeOwner(other);
                        if (owner == null || !IsConduitFitting(owner)) continue;
                        if (!(owner is FamilyInstance fi)) continue;
                        ConnectorManager cm = fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
                        if (cm == null) continue;
                        foreach (Connector fc in cm.Connectors)
                            foreach (Connector fr in SafeRefs(fc))
                            {
                                // The first conduit fitting on a that also touches b is returned.
                                // Any exception yields null, which the caller treats as a direct
                                // connection.
                                if (SafeOwner(fr) is Conduit sib && sib.Id == b.Id) return fi;
                            }
                    }
            }
            catch { }
            return null;
        }

        private Vec3 ToHost(XYZ pSource)
        {
            // OfPoint applies rotation and translation, unlike OfVector below.
            XYZ p = _sourceToHost.OfPoint(pSource);
            return new Vec3(p.X, p.Y, p.Z);
        }

        /// <summary>Direction/basis vectors transform like vectors (no translation).</summary>
        private Vec3 ToHostDir(XYZ dSource)
        {
            XYZ v = _sourceToHost.OfVector(dSource);
            return new Vec3(v.X, v.Y, v.Z);
        }

        private static RunLinkSource CloneLink(RunLinkSource src, List<long> linkedIds)
        {
            var c = new RunLinkSource
            {
                LinkInstanceName = src.LinkInstanceName,
                LinkedDocumentTitle = src.LinkedDocumentTitle,
                LinkedDocumentPath = src.LinkedDocumentPath,
                LinkInstanceId = src.LinkInstanceId,
                BasisXX = src.BasisXX, BasisXY = src.BasisXY, BasisXZ = src.BasisXZ,
                BasisYX = src.BasisYX, BasisYY = src.BasisYY, BasisYZ = src.BasisYZ,
                BasisZX = src.BasisZX, BasisZY = src.BasisZY, BasisZZ = src.BasisZZ,
                OriginX = src.OriginX, OriginY = src.OriginY, OriginZ = src.OriginZ
            };
            c.LinkedElementIds.AddRange(linkedIds);
            return c;
        }

        private void ClassifyEndpoint(Connector conn, Dictionary<long, Conduit> conduits, Dictionary<long, FamilyInstance> fittingsById,
            out string key, out RunEndKind kind, out XYZ rep)
        {
            // Only the first ref with another owner decides the result. With no such ref, the end
            // is classified as open.
            rep = conn.Origin;
            kind = RunEndKind.Open;
            foreach (Connector other in SafeRefs(conn))
            {
                Element owner = SafeOwner(other);
                if (owner == null || owner.Id == conn.Owner.Id) continue;

                if (IsConduitFitting(owner))
                {
                    FamilyInstance fi = owner as FamilyInstance;
                    if (fi != null && !fittingsById.ContainsKey(fi.Id.Value))
                        fittingsById[fi.Id.Value] = fi;
                    // Every conduit end touching this fitting maps to the same node, so the
                    // fitting acts as a graph vertex.
                    key = "fit:" + owner.Id.Value;
                    rep = FittingRep(fi) ?? conn.Origin;
                    return; // fitting (kind Open)
                }
                else if (owner is Conduit)
                {
                    // Directly joined conduits merge only if both ends round to the same 0.001 ft
                    // grid cell. Otherwise they become separate nodes.
                    key = "pt:" + SnapKey(conn.Origin);
                    return; // run–run connection (kind Open)
                }
                else
                {
                    // Any other owner, including a fabrication part, classifies the end as
                    // Equipment.
                    kind = RunEndKind.Equipment; // equipment / host connector
                    key = "equip:" + SnapKey(conn.Origin);
                    return;
                }
            }
            key = "open:" + SnapKey(conn.Origin);
        }

        private IEnumerable<Conduit> ConduitsThroughFitting(FamilyInstance fitting, Conduit exclude)
        {
            var result = new List<Conduit>();
            if (fitting == null) return result;
            try
            {
                // Collect every conduit attached to the fitting's connectors, except the one we came from.
                ConnectorManager cm = fitting.MEPModel != null ? fitting.MEPModel.ConnectorManager : null;
                if (cm == null) return result;
                foreach (Connector fc in cm.Connectors)
                    foreach (Connector other in SafeRefs(fc))
                    {
                        if (SafeOwner(other) is Conduit far && (exclude == null || far.Id != exclude.Id))
                            result.Add(far);
                    }
            }
            catch { }
            return result;
        }

        private string TypeName(Conduit c)
        {
            // Returns null when the type is missing or not a ConduitType.
            try { return (_sourceDoc.GetElement(c.GetTypeId()) as ConduitType)?.Name; } catch { return null; }
        }

        // Stamps the source conduit type's fitting configuration (system family, bend and union
        // family/type) on the recording input; HasSourceConfig marks that a configuration was read.
        private void CaptureSourceConfig(RunRecordingInput input, Conduit c)
        {
            try
            {
                ConduitType ct = c != null ? _sourceDoc.GetElement(c.GetTypeId()) as ConduitType : null;
                ConduitFittingConfig cfg = ConduitTypeFittingReader.Read(ct);
                if (cfg == null) return;
                input.HasSourceConfig = true;
                input.SourceSystemFamily = cfg.SystemFamily;
                input.SourceBendFamily = cfg.BendFamily; input.SourceBendType = cfg.BendType;
                input.SourceUnionFamily = cfg.UnionFamily; input.SourceUnionType = cfg.UnionType;
            }
            catch (Exception ex) { RunLogger.Warn("Capture source config failed: " + ex.Message); }
        }
        private static double Diameter(Conduit c)
        {
            // The value is in feet (internal units). 0.0 means the parameter is missing or
            // unreadable.
            try { Parameter p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM); return p != null ? p.AsDouble() : 0.0; }
            catch { return 0.0; }
        }
        private string LevelName(Conduit c)
        {
            try { return (_sourceDoc.GetElement(c.LevelId) as Level)?.Name; } catch { return null; }
        }

        /// <summary>Best-effort world representative point of a fitting (for snap/grouping only).</summary>
        private XYZ FittingRep(FamilyInstance fi)
        {
            try
            {
                LocationPoint lp = fi != null ? fi.Location as LocationPoint : null;
                if (lp != null) return lp.Point;
                BoundingBoxXYZ bb = fi != null ? fi.get_BoundingBox(null) : null;
                // The bounding-box centre is used when the fitting has no point location.
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>Connectors of a conduit, or an empty sequence (never null; safe to iterate).</summary>
        private static IEnumerable<Connector> SafeConnectors(MEPCurve c)
        {
            ConnectorSet set = null;
            // A null conduit or connector manager yields an empty sequence rather than throwing.
            try { set = c?.ConnectorManager?.Connectors; } catch { }
            if (set == null) yield break;
            foreach (Connector conn in set)
                if (conn != null) yield return conn;
        }

        /// <summary>
        /// Connectors it refs = the fitting/conduit attached there.
        ///
        /// Important: <c>Connector.AllRefs</c> INCLUDES the connector it was queried from. So for
        /// the fitting at a conduit's end it returns {its own conduit connector, the conduit it's
        /// attached to} — not usefully "the fitting". We must exclude any ref that belongs to the
        /// connector we queried FROM, and key off the fitting/conduit that OWNS a remaining ref.
        /// </summary>
        private static IEnumerable<Connector> SafeRefs(Connector conn)
        {
            ConnectorSet set = null;
            try { set = conn?.AllRefs; } catch { }
            if (set == null) yield break;
            foreach (Connector rc in set)
            {
                if (rc == null || rc.Owner == null) continue;
                // Skip refs that are the connector we came from (or belong to its owner) — otherwise
                // we'd "resolve" a fitting by finding our own conduit again.
                if (conn?.Owner != null && rc.Owner.Id == conn.Owner.Id) continue;
                yield return rc;
            }
        }

        private static Element SafeOwner(Connector conn)
        {
            try { return conn?.Owner; } catch { return null; }
        }

        /// <summary>True for an electrical conduit fitting (elbow / transition / union).</summary>
        private static bool IsConduitFitting(Element e)
        {
            return CategoryIs(e, BuiltInCategory.OST_ConduitFitting);
        }

        /// <summary>True for fabrication parts (containment, pipework or ductwork).</summary>
        private static bool IsFabrication(Element e)
        {
            return CategoryIs(e, BuiltInCategory.OST_FabricationContainment)
                || CategoryIs(e, BuiltInCategory.OST_FabricationPipework)
                || CategoryIs(e, BuiltInCategory.OST_FabricationDuctwork);
        }

        private static bool CategoryIs(Element e, BuiltInCategory bic)
        {
            // Compares the raw category id value with the enum's numeric value.
            try { return e != null && e.Category != null && e.Category.Id.Value == (long)bic; }
            catch { return false; }
        }

        private static string SnapKey(XYZ p)
        {
            // 0.001 ft grid (~0.3 mm)
            long x = (long)Math.Round(p.X * 1000.0), y = (long)Math.Round(p.Y * 1000.0), z = (long)Math.Round(p.Z * 1000.0);
            return x + "," + y + "," + z;
        }

        private bool Report(Func<string, bool> progress, string msg)
        {
            // A null callback means "continue", and so does a callback that throws.
            try { return progress == null || progress(msg); } catch { return true; }
        }

        private static RunDiagnostic Describe(UnsupportedReason r)
        {
            switch (r)
            {
                case UnsupportedReason.Branch: return RunDiagnostic.Error("BRANCH", "Branches (a tee). Single, non-branching runs only.");
                case UnsupportedReason.Cross: return RunDiagnostic.Error("CROSS", "Contains a cross (four-way) fitting.");
                case UnsupportedReason.Loop: return RunDiagnostic.Error("LOOP", "Forms a loop.");
                case UnsupportedReason.Disconnected: return RunDiagnostic.Error("DISCONNECTED", "Not fully connected.");
                case UnsupportedReason.FabricationPart: return RunDiagnostic.Error("FABRICATION", "Touches a fabrication part.");
                case UnsupportedReason.LinkedModel: return RunDiagnostic.Error("LINKED", "Touches nested linked conduit.");
                // Any reason not listed above gets the generic review message.
                default: return RunDiagnostic.Error("REVIEW", "More than two open ends / ambiguous connectivity.");
            }
        }
    }
}
