/*
 * Builds the data for a run-lookup table from a Revit document: it turns seed element ids into a
 * graph of conduit, fitting and boundary members, then into groups and aggregated rows. Collect
 * resolves the columns first, because each member reads its parameter values for those columns
 * when it is added. It then dispatches on the scope to one of three collectors, and each collector
 * fills the shared data.Graph through AddMemberFor, which adds each element id only once. Groups
 * are then resolved from the graph, host data is read from each group's run element, and rows are
 * built. It also lists parameters and fitting types for the settings pickers.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.RunLookup;
using ConduitRouteIQ.Core.ParamTransfer;
using ZoneRouting = ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Revit-API bridge for the Run Lookup feature. Resolves the scoped
    /// graph (selected / entire-run / all-connected) into a LookupGraph +
    /// RunLookupData in Revit internal units, using ParamResolver /
    /// ConduitParameterCatalog.
    /// </summary>
    public static class RunLookupCollector
    {
        /// <summary>
        /// Cap for the AllConnected walk. It is checked only before each dequeue, so the visited
        /// set can grow past 20000 by the neighbors of the last element processed; those neighbors
        /// are then never dequeued or added as members.
        /// </summary>
        private const int MaxVisited = 20000;

        /// <summary>
        /// The returned object is never null. An exception in the main block is logged, and
        /// whatever had been filled in by then is returned.
        /// </summary>
        public static RunLookupData Collect(Document doc, ICollection<ElementId> seedIds,
            LookupScope scope, RunLookupConfig config)
        {
            var data = new RunLookupData
            {
                Graph = new LookupGraph(),
                Groups = new List<LookupGroup>(),
                Rows = new List<LookupRow>(),
                Columns = new List<LookupColumn>(),
                Scope = scope
            };
            // A null document or a null or empty seed set gives empty, non-null lists with only
            // Scope set; Units is left unset.
            if (doc == null || seedIds == null || seedIds.Count == 0) return data;

            // When units cannot be read, Units is null and conduit sizes are formatted with null
            // units.
            try { data.Units = doc.GetUnits(); } catch { data.Units = null; }

            try
            {
                var seeds = new List<Element>();
                // Ids that resolve to no element are dropped here but still go into seedList
                // below, so scope resolution sees them even though no member exists for them.
                foreach (var id in seedIds)
                {
                    Element e = doc.GetElement(id);
                    if (e != null) seeds.Add(e);
                }

                // The same config supplies the columns, the pull-point type ids and the bend
                // limit, so a null config uses the defaults for all three.
                var cfg = config ?? RunLookupConfig.CreateDefault();
                // This must run before any collector, since AddMemberFor reads parameter values
                // through data.Columns.
                data.Columns = ResolveColumns(doc, cfg, seeds);

                // Discovery for the Settings configurator value pickers.
                data.AvailableParams = DiscoverAvailableParams(doc);
                data.PullPointCandidates = DiscoverPullPointCandidates(doc);

                // Rules that are null or have SymbolId 0 are ignored. The set holds fitting type
                // ids that IsDesignatedPullPoint checks against.
                var pullIds = new HashSet<long>();
                foreach (var pr in cfg.PullPoints)
                    if (pr != null && pr.SymbolId != 0) pullIds.Add(pr.SymbolId);

                var seedList = new List<long>();
                foreach (var id in seedIds) seedList.Add(IdValue(id));

                // A scope value not listed here adds no members, but group resolution and row
                // building still run on the empty graph.
                switch (scope)
                {
                    case LookupScope.SelectedElements:
                        CollectSelected(doc, seeds, data, pullIds);
                        break;
                    case LookupScope.EntireRuns:
                        CollectEntireRuns(doc, seeds, data, pullIds);
                        break;
                    case LookupScope.AllConnected:
                        CollectAllConnected(doc, seeds, data, pullIds);
                        break;
                }

                data.Groups = RunLookupScope.Resolve(data.Graph, seedList, scope);

                // Host data is keyed by group key and feeds the aggregator alongside the graph,
                // which carries the per-member values.
                var hostData = BuildHostData(doc, data.Groups, data.Columns);
                data.Rows = LookupAggregator.BuildRows(data.Graph, data.Groups, data.Columns,
                    hostData, cfg.BendLimitDeg);
            }
            catch (Exception ex)
            {
                RunLogger.Error("RunLookupCollector.Collect failed", ex);
            }
            return data;
        }

        /* ----- scope collectors ----- */

        private static void CollectSelected(Document doc, List<Element> seeds,
            RunLookupData data, HashSet<long> pullIds)
        {
            // Each seed becomes a member without a forced run id. No edges are added in this
            // scope, so the graph has no connections.
            foreach (var e in seeds)
                AddMemberFor(doc, e, data, null, pullIds);
        }

        /// <summary>
        /// Gathers run ids from conduit seeds directly, and from fitting seeds through their
        /// one-hop conduit neighbors. Seeds of other kinds contribute no run ids and are never
        /// added as members here.
        /// </summary>
        private static void CollectEntireRuns(Document doc, List<Element> seeds,
            RunLookupData data, HashSet<long> pullIds)
        {
            var runIds = new HashSet<long>();
            foreach (var sel in seeds)
            {
                var c = sel as Conduit;
                if (c != null)
                {
                    long? rid = RunIdOf(c);
                    if (rid.HasValue) runIds.Add(rid.Value);
                }
                else if (sel is FamilyInstance fi)
                {
                    foreach (long rid in ConnectedConduitRunIds(doc, fi))
                        runIds.Add(rid);
                }
            }

            // A conduit with no run id cannot be found by the run scan below. Without this loop, a
            // selected conduit of that kind would be missing from the graph.
            foreach (var sel in seeds)
            {
                if (sel is Conduit cSel && RunIdOf(cSel) == null)
                    AddMemberFor(doc, sel, data, null, pullIds);
            }

            if (runIds.Count == 0) return;

            var conduitsByRun = new Dictionary<long, List<Conduit>>();
            // This scans every conduit instance in the document, so the cost follows the model's
            // conduit count, not the size of the runs.
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Conduit)
                         .WhereElementIsNotElementType())
            {
                var c = e as Conduit;
                if (c == null) continue;
                long? rid = RunIdOf(c);
                if (!rid.HasValue || !runIds.Contains(rid.Value)) continue;

                AddMemberFor(doc, c, data, rid, pullIds);
                List<Conduit> list;
                if (!conduitsByRun.TryGetValue(rid.Value, out list))
                {
                    list = new List<Conduit>();
                    conduitsByRun[rid.Value] = list;
                }
                list.Add(c);
            }

            // Linking is a second pass so that every conduit of the chosen runs is already a
            // member when the conduit-to-conduit check below runs.
            foreach (var kv in conduitsByRun)
            {
                long rid = kv.Key;
                foreach (var c in kv.Value)
                {
                    long cid = IdValue(c.Id);
                    foreach (var other in ConnectedElements(doc, c))
                    {
                        long oid = IdValue(other.Id);
                        // A fitting next to a run conduit joins that run. If it touches two chosen
                        // runs, it keeps the first run id it receives, because AddMemberFor only
                        // fills a missing RunId.
                        if (IsConduitFitting(other))
                        {
                            AddMemberFor(doc, other, data, rid, pullIds);
                            data.Graph.Connect(cid, oid);
                        }
                        else if (other is Conduit)
                        {
                            LookupMember t;
                            if (data.Graph.TryGetMember(oid, out t) && t.IsRunMember)
                                data.Graph.Connect(cid, oid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A breadth-first walk from all seeds at once. Elements that are not conduits or fittings
        /// become boundary members but are not expanded, so the walk stops at them.
        /// </summary>
        private static void CollectAllConnected(Document doc, List<Element> seeds,
            RunLookupData data, HashSet<long> pullIds)
        {
            var visitedElem = new HashSet<long>();
            var queue = new Queue<Element>();
            foreach (var s in seeds)
            {
                long id = IdValue(s.Id);
                // A duplicate seed is enqueued only once, because visitedElem.Add returns false
                // the second time.
                if (visitedElem.Add(id)) queue.Enqueue(s);
            }

            while (queue.Count > 0 && visitedElem.Count <= MaxVisited)
            {
                var cur = queue.Dequeue();
                bool isMep = IsConduit(cur) || IsConduitFitting(cur);
                long? rid = null;
                var curC = cur as Conduit;
                if (curC != null) rid = RunIdOf(curC);

                // Only conduits pass a run id, so fittings reached in this scope have no RunId.
                // Non-route elements take the boundary branch in AddMemberFor.
                AddMemberFor(doc, cur, data, isMep && curC != null ? rid : (long?)null, pullIds);

                if (!isMep) continue;

                foreach (var other in ConnectedElements(doc, cur))
                {
                    long oid = IdValue(other.Id);
                    // An edge is recorded for every neighbor, including ones already visited. An
                    // edge can therefore point at an id that never becomes a member if the cap
                    // ends the loop.
                    data.Graph.Connect(IdValue(cur.Id), oid);
                    if (visitedElem.Add(oid)) queue.Enqueue(other);
                }
            }
        }

        /// <summary>
        /// The first call for an id decides the member; later calls can only fill a RunId that is
        /// still null, never replace one. Example: a fitting added with run 12 and later reached
        /// with run 40 keeps 12.
        /// </summary>
        private static void AddMemberFor(Document doc, Element e, RunLookupData data,
            long? forcedRunId, HashSet<long> pullIds)
        {
            if (e == null) return;
            long id = IdValue(e.Id);

            LookupMember existing;
            if (data.Graph.TryGetMember(id, out existing))
            {
                if (forcedRunId.HasValue && !existing.RunId.HasValue)
                    existing.RunId = forcedRunId;
                return;
            }

            var c = e as Conduit;
            if (c != null)
            {
                // A forced run id takes precedence over the conduit's own run id. Length is kept
                // in Revit internal feet, and size is the diameter formatted with the document
                // units.
                var m = new LookupMember(id, MemberKind.Conduit)
                {
                    RunId = forcedRunId ?? RunIdOf(c),
                    Size = FormatConduitSize(data.Units, c),
                    SegmentLengthFeet = ConduitLengthFeet(c)
                };
                ReadParams(e, data.Columns, m);
                data.Graph.AddMember(m);
                return;
            }

            if (IsConduitFitting(e))
            {
                var kind = ClassifyFitting(e);
                // A fitting gets a run id only from the caller; its own connections are not
                // consulted here.
                var m = new LookupMember(id, kind) { RunId = forcedRunId };
                // An angle is computed only for elbows; unions and other fittings leave
                // ElbowAngleDeg unset.
                if (kind == MemberKind.Elbow)
                    m.ElbowAngleDeg = ElbowDeflectionDeg(e);
                m.IsPullPoint = IsDesignatedPullPoint(e, pullIds);
                ReadParams(e, data.Columns, m);
                data.Graph.AddMember(m);
                return;
            }

            // Non-route member: added as a boundary node only.
            data.Graph.AddMember(new LookupMember(id, MemberKind.Boundary));
        }

        private static void ReadParams(Element e, List<LookupColumn> columns, LookupMember m)
        {
            // Columns with no key or no identity are skipped. A parameter that cannot be read
            // leaves its key absent, while a present but empty parameter is stored as a Blank
            // value.
            if (columns == null) return;
            foreach (var col in columns)
            {
                if (col == null || string.IsNullOrEmpty(col.Key)) continue;
                if (col.Identity == null || col.Identity.IsNone) continue;
                var res = ParamResolver.Resolve(e, col.Identity);
                var val = ReadValue(res);
                if (val != null)
                    m.ParamValues[col.Key] = val;
            }
        }

        /// <summary>Builds GroupHostData per group: native Conduit Run length +
        /// parameter values read from the run element.</summary>
        private static Dictionary<string, GroupHostData> BuildHostData(Document doc,
            List<LookupGroup> groups, List<LookupColumn> columns)
        {
            var hostData = new Dictionary<string, GroupHostData>();
            if (groups == null) return hostData;
            foreach (var g in groups)
            {
                // Groups without a run id get no entry, so consumers must handle a missing key.
                if (g.RunId.HasValue && !g.Key.StartsWith("elem:", StringComparison.Ordinal)) // a selected element is not its whole run
                {
                    Element runElem = null;
                    // An exception or a run id that resolves to no element produces no entry for
                    // the group.
                    try { runElem = doc.GetElement(new ElementId(g.RunId.Value)); }
                    catch { runElem = null; }
                    if (runElem != null)
                    {
                        var gd = new GroupHostData();
                        // If the run element is not a ConduitRun, only parameter values are
                        // recorded and the native length stays unset.
                        var run = runElem as ConduitRun;
                        if (run != null)
                        {
                            double len = NativeRunLength(run);
                            // A zero length, including the 0 returned when reading fails, leaves
                            // NativeRunLengthFeet unset rather than storing 0.
                            if (len > 0) gd.NativeRunLengthFeet = len;
                        }
                        if (columns != null)
                        {
                            foreach (var col in columns)
                            {
                                if (col == null || col.Identity == null || col.Identity.IsNone) continue;
                                var res = ParamResolver.Resolve(runElem, col.Identity);
                                var val = ReadValue(res);
                                if (val != null)
                                    gd.NativeParamValues[col.Key] = val;
                            }
                        }
                        hostData[g.Key] = gd;
                    }
                }
            }
            return hostData;
        }

        /* ----- element helpers ----- */

        private static long IdValue(ElementId id)
        {
            // -1 stands for a null or unreadable id. That value can collide between two failing
            // ids, for example when deduplicating neighbors.
            if (id == null) return -1;
            try { return id.Value; } catch { return -1; }
        }

        private static long? RunIdOf(Conduit c)
        {
            try
            {
                var rid = c.RunId;
                // Returns null for a missing, invalid or non-positive run id, so callers only ever
                // see positive run ids.
                if (rid == null || rid == ElementId.InvalidElementId) return null;
                long v = rid.Value;
                return v > 0 ? (long?)v : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers the curve length parameter and falls back to the location curve's length.
        /// Returns null when neither is available.
        /// </summary>
        private static double? ConduitLengthFeet(Conduit c)
        {
            try
            {
                var p = c.get_Parameter(BuiltInParameter.RBS_CURVE_LENGTH_PARAM);
                if (p != null && p.HasValue)
                    return p.AsDouble();
            }
            catch { }
            try
            {
                var lc = c.Location as LocationCurve;
                if (lc != null && lc.Curve != null) return lc.Curve.Length;
            }
            catch { }
            return null;
        }

        private static double NativeRunLength(ConduitRun run)
        {
            try { return run.Length; }
            catch { return 0; }
        }

        private static string FormatConduitSize(Units units, Conduit c)
        {
            // Returns an empty string when formatting fails, never null.
            try { return LookupFormat.FormatSize(units, c.Diameter); }
            catch { return ""; }
        }

        private static bool IsConduit(Element e) { return e is Conduit; }

        private static bool IsConduitFitting(Element e)
        {
            try
            {
                // Only family instances whose category id equals the conduit fitting category
                // count as fittings.
                if (!(e is FamilyInstance)) return false;
                var cat = e.Category;
                return cat != null && cat.Id.Value == (long)BuiltInCategory.OST_ConduitFitting;
            }
            catch { return false; }
        }

        private static MemberKind ClassifyFitting(Element e)
        {
            try
            {
                var fi = e as FamilyInstance;
                if (fi == null || fi.Symbol == null || fi.Symbol.Family == null) return MemberKind.OtherFitting;
                var fam = fi.Symbol.Family;
                var pt = fam.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                if (pt == null || !pt.HasValue) return MemberKind.OtherFitting;
                // The part type is read from the family. Elbow and Union map to their own kinds;
                // any other part type, a missing parameter or an exception gives OtherFitting.
                var pv = (PartType)pt.AsInteger();
                if (pv == PartType.Elbow) return MemberKind.Elbow;
                if (pv == PartType.Union) return MemberKind.Union;
            }
            catch { }
            return MemberKind.OtherFitting;
        }

        /// <summary>Deflection from the two end connectors' BasisZ
        /// directions.</summary>
        private static double? ElbowDeflectionDeg(Element e)
        {
            try
            {
                var fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) return null;
                var dirs = new List<XYZ>();
                foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                {
                    if (c == null) continue;
                    // Only End connectors are counted, and exactly two are required; a third
                    // returns null at once, and fewer than two also give null.
                    if (c.ConnectorType != ConnectorType.End) continue;
                    var cs = c.CoordinateSystem;
                    if (cs == null) continue;
                    dirs.Add(cs.BasisZ);
                    if (dirs.Count > 2) return null;
                }
                if (dirs.Count != 2) return null;
                var u = new ZoneRouting.Vec3(dirs[0].X, dirs[0].Y, dirs[0].Z);
                var v = new ZoneRouting.Vec3(dirs[1].X, dirs[1].Y, dirs[1].Z);
                // The two BasisZ vectors are copied into the routing vector type so the angle math
                // stays free of Revit types.
                return LookupMetrics.DeflectionFromConnectorDirections(u, v);
            }
            catch { return null; }
        }

        /// <summary>Owners of connected End connectors, each returned
        /// once; the element itself is excluded.</summary>
        private static IEnumerable<Element> ConnectedElements(Document doc, Element e)
        {
            // Returns each neighbor once, in the order first met. An exception partway through is
            // logged, and the neighbors found so far are returned.
            var seen = new HashSet<long>();
            var result = new List<Element>();
            var mgr = ConnectorManagerOf(e);
            if (mgr == null) return result;
            try
            {
                foreach (Connector c in mgr.Connectors)
                {
                    if (c == null) continue;
                    if (c.ConnectorType != ConnectorType.End) continue;
                    if (!c.IsConnected) continue;
                    // AllRefs can include connectors owned by the element itself; the id check
                    // below removes them.
                    foreach (Connector refC in c.AllRefs)
                    {
                        if (refC == null) continue;
                        Element owner = null;
                        try { owner = refC.Owner; } catch { owner = null; }
                        if (owner == null) continue;
                        long oid = IdValue(owner.Id);
                        if (oid == IdValue(e.Id)) continue;
                        if (seen.Add(oid)) result.Add(owner);
                    }
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunLookupCollector.ConnectedElements failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>Conduit run ids reachable from a fitting via its one-hop
        /// neighbors (used by EntireRuns when the seed is that fitting).</summary>
        private static IEnumerable<long> ConnectedConduitRunIds(Document doc, FamilyInstance fi)
        {
            // The list may repeat a run id when two neighbors share a run; the caller collects the
            // ids into a HashSet. A fitting with only fitting neighbors yields no run ids.
            var list = new List<long>();
            foreach (var other in ConnectedElements(doc, fi))
            {
                var c = other as Conduit;
                if (c == null) continue;
                long? rid = RunIdOf(c);
                if (rid.HasValue) list.Add(rid.Value);
            }
            return list;
        }

        private static ConnectorManager ConnectorManagerOf(Element e)
        {
            try
            {
                // Covers curves such as conduits and family instances that have an MEP model. Any
                // other element, or an exception, gives null, so it has no neighbors.
                var mep = e as MEPCurve;
                if (mep != null) return mep.ConnectorManager;
                var fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null) return fi.MEPModel.ConnectorManager;
            }
            catch { }
            return null;
        }

        /// <summary>Reads a resolved parameter into a CapturedValue; null when
        /// the element has no such parameter or it cannot be read.</summary>
        private static CapturedValue ReadValue(Parameter p)
        {
            // String storage skips the HasValue check and returns AsString directly. The other
            // storage types give a typed Blank when there is no value. Storage type None and any
            // exception return null, which callers treat as no value.
            if (p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return CapturedValue.FromString(p.AsString());
                    case StorageType.Integer:
                        return p.HasValue ? CapturedValue.FromInteger(p.AsInteger())
                            : CapturedValue.Blank(MirrorStorageType.Integer);
                    case StorageType.Double:
                        return p.HasValue ? CapturedValue.FromDouble(p.AsDouble())
                            : CapturedValue.Blank(MirrorStorageType.Double);
                    case StorageType.ElementId:
                        if (!p.HasValue) return CapturedValue.Blank(MirrorStorageType.ElementId);
                        var eid = p.AsElementId();
                        // A null element id is stored as 0.
                        return CapturedValue.FromElementId(eid != null ? eid.Value : 0L);
                }
            }
            catch { }
            return null;
        }

        /* ----- discovery (configurator value pickers) ----- */

        private static List<LookupColumn> DiscoverAvailableParams(Document doc)
        {
            // Identities from the conduit, fitting and run categories are merged and deduplicated
            // by StableKey. A parameter bound to several of these categories therefore appears
            // once, labeled from its first occurrence in the order conduit, fitting, run.
            var list = new List<LookupColumn>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var ids = new List<ParamIdentity>();

            ids.AddRange(ConduitParameterCatalog.DiscoverForCategory(doc, BuiltInCategory.OST_Conduit));
            ids.AddRange(ConduitParameterCatalog.DiscoverForCategory(doc, BuiltInCategory.OST_ConduitFitting));
            ids.AddRange(ConduitParameterCatalog.DiscoverForCategory(doc, BuiltInCategory.OST_ConduitRun));

            foreach (var id in ids)
            {
                if (id == null || id.IsNone) continue;
                string key = StableKey(id);
                if (!seen.Add(key)) continue;
                list.Add(new LookupColumn
                {
                    Key = key,
                    Label = id.DisplayLabel(),
                    FullName = id.DisplayName,
                    Semantic = SemanticField.None,
                    Identity = id
                });
            }
            // Sorted by label, ignoring case, with a null label sorted as empty.
            list.Sort(delegate (LookupColumn a, LookupColumn b)
            {
                return string.Compare(a.Label ?? "", b.Label ?? "", StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        /// <summary>Stable dedupe / config key for a parameter.
        /// Shared -> "S:" + guid, BuiltIn -> "B:" + enumInt,
        /// Project -> "P:" + elementId, otherwise "?:" + displayName.</summary>
        public static string StableKey(ParamIdentity id)
        {
            // The different prefixes keep keys of different kinds apart. Two fallback-kind
            // parameters with the same display name do share one key. A null id is not checked.
            switch (id.Kind)
            {
                case ParamIdentityKind.Shared: return "S:" + id.SharedGuid;
                case ParamIdentityKind.BuiltIn: return "B:" + id.BuiltInId;
                case ParamIdentityKind.Project: return "P:" + id.ParamElementId;
                default: return "?:" + (id.DisplayName ?? "");
            }
        }

        /// <summary>
        /// Lists each conduit fitting type once, sorted by family name and then type name. A name
        /// that cannot be read stays an empty string. SymbolId is the same type id that
        /// IsDesignatedPullPoint compares against an instance's Symbol.Id.
        /// </summary>
        private static List<PullPointRule> DiscoverPullPointCandidates(Document doc)
        {
            var list = new List<PullPointRule>();
            var seen = new HashSet<long>();
            try
            {
                foreach (var e in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ConduitFitting).WhereElementIsElementType())
                {
                    var fs = e as FamilySymbol;
                    if (fs == null) continue;
                    long id = IdValue(fs.Id);
                    if (!seen.Add(id)) continue;
                    string fam = "", type = "";
                    try { fam = fs.FamilyName; } catch { }
                    try { type = fs.Name; } catch { }
                    list.Add(new PullPointRule { SymbolId = id, Family = fam, Type = type });
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("DiscoverPullPointCandidates failed: " + ex.Message);
            }
            list.Sort(delegate (PullPointRule a, PullPointRule b)
            {
                int c = string.Compare(a.Family ?? "", b.Family ?? "", StringComparison.OrdinalIgnoreCase);
                if (c == 0) c = string.Compare(a.Type ?? "", b.Type ?? "", StringComparison.OrdinalIgnoreCase);
                return c;
            });
            return list;
        }

        private static bool IsDesignatedPullPoint(Element e, HashSet<long> pullIds)
        {
            // An empty rule set means nothing is a pull point. Elements that are not family
            // instances, or have no type, are never pull points.
            if (pullIds == null || pullIds.Count == 0) return false;
            var fi = e as FamilyInstance;
            if (fi == null || fi.Symbol == null) return false;
            return pullIds.Contains(IdValue(fi.Symbol.Id));
        }

        private static List<LookupColumn> ResolveColumns(Document doc,
            RunLookupConfig config, List<Element> seedElements)
        {
            // Parameters are discovered from the seed elements first, and from the whole conduit
            // category only when the seeds yield none.
            var columns = config.ToLookupColumns();

            var discovered = ConduitParameterCatalog.DiscoverForElements(seedElements);
            if (discovered.Count == 0)
                discovered = ConduitParameterCatalog.DiscoverForCategory(doc, BuiltInCategory.OST_Conduit);

            // displayNames is index-aligned with discovered, so a suggestion's Index maps straight
            // back to a parameter identity.
            var displayNames = new List<string>();
            foreach (var id in discovered)
                displayNames.Add(id.DisplayName ?? "");

            foreach (var col in columns)
            {
                // Columns that already have an identity are kept as configured.
                if (col.Identity != null && !col.Identity.IsNone) continue;
                if (col.IsSemantic)
                {
                    var fs = ParamSemanticMatcher.SuggestForField(col.Semantic, displayNames);
                    // An identity is assigned only for a single unambiguous suggestion whose index
                    // is in range. Non-semantic columns without an identity stay unresolved, and
                    // ReadParams skips them.
                    if (fs.HasSuggestion && !fs.Ambiguous && fs.Index >= 0 && fs.Index < discovered.Count)
                    {
                        col.Identity = discovered[fs.Index];
                        if (string.IsNullOrEmpty(col.FullName))
                            col.FullName = col.Identity.DisplayName;
                    }
                }
            }

            return columns;
        }
    }
}
