/*
 * Builds the list of circuit records for a length report from a Revit document, drawing on three
 * sources in a fixed order: panel-to-device relationships, then the host model's ElectricalSystem
 * elements, then the ElectricalSystem elements of loaded links. All sources write into one shared
 * circuit list and one shared set of "panel||circuit" keys. Whichever source records a key first
 * owns that row, and later sources can only fill an empty length or description on it. Element
 * reads are wrapped so that unreadable values fall back to null, zero or a label instead of
 * stopping the run. Diagnostics counters, stage timings and QA findings are filled along the way
 * for the caller's report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ConduitRouteIQ.Core.LengthReporting
{
    /// <summary>
    /// Reads Revit's own electrical model to build the circuit records.
    ///
    /// Discovery is layered:
    ///
    ///   1. RELATIONSHIP FIRST. PanelDeviceRelationshipService pairs panels with devices
    ///      through their circuit references, independent of whether Revit's
    ///      ElectricalSystem elements exist. Where an electrical system happens to sit on
    ///      the same panel and circuit, it still enriches that circuit with Revit's own
    ///      computed system length.
    ///   2. ELECTRICAL-SYSTEM STAGE. Local MEPModel.GetAssignedElectricalSystems discovery
    ///      plus a whole-document ElectricalSystem class sweep. Its results merge with the
    ///      relationship circuits by panel||circuit key.
    ///   3. LINKED. When linked sources are enabled, each loaded link's ElectricalSystem
    ///      elements enrich matching circuits or are appended as linked circuit rows.
    ///
    /// Panels are electrical equipment accepted by their family's Part Type (panelboard,
    /// switchboard, other panel) or by circuits assigned to them.
    /// </summary>
    public sealed class CircuitLengthCalculator
    {
        // Rejection reasons (diagnostics vocabulary)
        private const string RejectPanelItself = "Panel itself";
        /// <summary>
        /// These labels are the reasons ReadSystem passes to diagnostics.RejectDevice when it skips
        /// a system member: an item that is not an Element, the panel appearing in its own system,
        /// or an id already seen in the same system.
        /// </summary>
        private const string RejectDuplicateId = "Duplicate ElementId";
        private const string RejectUnreadable = "Unreadable member";

        // Shared mapping used by the RELATIONSHIP path.
        private readonly ParameterMappingService _relationshipMapping =
            new ParameterMappingService(ParameterMapMode.CompanyShared);

        /// <summary>Collect circuits. <paramref name="qaSink"/> receives the circuit-level
        /// findings (systems that cannot resolve a panel, reads that fail).</summary>
        public List<CircuitInfo> Collect(Document doc, LengthReportOptions options,
            ICollection<ElementId> scopeIds, List<QaFinding> qaSink)
        {
            // Delegates with a null diagnostics object, so the overload below creates its own
            // instance and the counters it fills never reach this caller.
            return Collect(doc, options, scopeIds, qaSink, null);
        }

        /// <summary>Diagnostics-threaded variant. A null <paramref name="diagnostics"/>
        /// substitutes an internal instance so counters always exist; callers pass their
        /// own so counters and rejection summaries reach the report.</summary>
        public List<CircuitInfo> Collect(Document doc, LengthReportOptions options,
            ICollection<ElementId> scopeIds, List<QaFinding> qaSink, LengthIQDiagnostics diagnostics)
        {
            List<CircuitInfo> circuits = new List<CircuitInfo>();
            // A null document or null options returns an empty list before any diagnostics are
            // written, including DocumentTitle.
            if (doc == null || options == null) { return circuits; }
            // A null sink is replaced by a local list so every stage can add findings without
            // checks; findings added to it are then dropped with it.
            if (qaSink == null) { qaSink = new List<QaFinding>(); }
            if (diagnostics == null) { diagnostics = new LengthIQDiagnostics(); }
            // SafeTitle yields null when the title cannot be read, so DocumentTitle may be null.
            diagnostics.DocumentTitle = SafeTitle(doc);

            // Scope filtering by ElementId value; members are also matched by their own
            // id (see ReadSystem), so a selection needs no panel.
            HashSet<long> scope = null;
            // Scope applies only when the option is not EntireModel and ids were supplied.
            // Otherwise scope stays null and every later scope test lets all circuits through.
            // Null ids are dropped, and ids are compared by their numeric value only.
            if (options.Scope != LengthReportScope.EntireModel && scopeIds != null)
            {
                scope = new HashSet<long>();
                foreach (ElementId id in scopeIds)
                {
                    if (id != null) { scope.Add(ValueOf(id)); }
                }
            }

            // Deterministic de-duplication across discovery paths: the same electrical
            // system can surface both as an assigned member of a panel and in the
            // whole-document class sweep.
            HashSet<long> processedSystemIds = new HashSet<long>();

            // RELATIONSHIP FIRST, then the electrical-system stage. The relationship pass
            // fills the shared recordedKeys set; the electrical stage then merges its
            // systems through the same keys.
            Stopwatch stage = Stopwatch.StartNew();
            // Keys compare under the current culture and ignore case, so "LP-1||3a" and "lp-1||3A"
            // count as one circuit in every stage that shares this set.
            HashSet<string> recordedKeys = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            // ------------------------------------------------------------------
            // STAGE 1 — RELATIONSHIP DISCOVERY (the primary route). Pairs panels with
            // devices through their circuit references and does not require Revit to
            // have built ElectricalSystem elements at all.
            // ------------------------------------------------------------------
            CollectFromRelationshipProvider(doc, options, scope, circuits, recordedKeys, diagnostics);
            // Each later stage restarts the stopwatch, so the recorded times are per stage and not
            // cumulative.
            diagnostics.RecordStage("Relationship collection", stage.ElapsedMilliseconds);

            // ------------------------------------------------------------------
            // STAGE 2 — ELECTRICAL SYSTEM DISCOVERY (cross-check / enricher).
            // Systems assigned to discovered panels first, then a direct
            // whole-document ElectricalSystem class sweep.
            // ------------------------------------------------------------------
            stage.Restart();
            // Panel discovery runs only when host circuits are included. With that option off, the
            // panel loop has nothing to do and the document sweep below is skipped too, leaving
            // only relationship and linked results.
            List<PanelIdentity> panels = options.IncludeHostCircuits
                ? DiscoverPanels(doc, diagnostics)
                : new List<PanelIdentity>();

            foreach (PanelIdentity panel in panels)
            {
                ISet<ElectricalSystem> assigned = null;
                try
                {
                    // An exception or a null set skips this panel and does not abort the stage.
                    assigned = panel.Instance.MEPModel.GetAssignedElectricalSystems();
                }
                catch
                {
                    assigned = null;
                }

                if (assigned == null) { continue; }
                // Counts only panels feeding at least one system; an empty set falls through to a
                // loop that does nothing.
                if (assigned.Count > 0) { diagnostics.PanelsWithAssignedSystems++; }

                foreach (ElectricalSystem sys in assigned)
                {
                    if (sys == null) { continue; }
                    long sysId = ValueOf(sys.Id);
                    // Add returns false for an id already read, so a system assigned to two
                    // discovered panels is read only under the first one.
                    if (!processedSystemIds.Add(sysId)) { continue; }

                    // Panel known up front (assigned-path): stamped onto the circuit.
                    ReadOneSystem(sys, panel.Instance, panel.Name, scope, circuits,
                        recordedKeys, "ElectricalSystem", null, qaSink, diagnostics);
                }
            }

            if (options.IncludeHostCircuits)
            {
                // The sweep finds systems that no accepted panel listed as assigned, such as
                // systems fed by equipment that DiscoverPanels rejected.
                FilteredElementCollector systemCollector = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .WhereElementIsNotElementType();

                foreach (Element element in systemCollector)
                {
                    ElectricalSystem sys = element as ElectricalSystem;
                    if (sys == null) { continue; }
                    // SystemsFound rises before the duplicate test, so it counts every swept
                    // system, including those already read through their panel.
                    diagnostics.SystemsFound++;
                    long sysId = ValueOf(sys.Id);
                    if (processedSystemIds.Contains(sysId)) { continue; }   // already read via its panel
                    processedSystemIds.Add(sysId);

                    FamilyInstance basePanel = null;
                    try { basePanel = sys.BaseEquipment; }
                    catch { basePanel = null; }

                    // A system with no readable base equipment becomes a QA finding that carries
                    // its circuit number (or null) and its id, and it yields no circuit row.
                    if (basePanel == null)
                    {
                        diagnostics.CircuitsWithoutPanel++;
                        string circuitNoForNote = null;
                        try { circuitNoForNote = sys.CircuitNumber; } catch { circuitNoForNote = null; }
                        qaSink.Add(new QaFinding("Circuit without panel", null, circuitNoForNote,
                            sysId, "Electrical system has no base equipment (panel); excluded from the Circuit Summary."));
                        continue;
                    }

                    // The sweep has no PanelIdentity to take a name from, so the name is resolved
                    // here from the base equipment.
                    string panelName = ResolvePanelName(basePanel);
                    ReadOneSystem(sys, basePanel, panelName, scope, circuits,
                        recordedKeys, "ElectricalSystem", null, qaSink, diagnostics);
                }
            }
            // The host stage time covers both panel discovery and the document sweep.
            diagnostics.RecordStage("Host ElectricalSystem stage", stage.ElapsedMilliseconds);
            stage.Restart();

            // ------------------------------------------------------------------
            // STAGE 3 — LINKED SYSTEMS, only when linked sources are enabled.
            // ------------------------------------------------------------------
            if (options.IncludeLinkedCircuits)
            {
                // Linked systems are read after both host stages, so they can merge into circuits
                // that are already recorded.
                CollectLinkedSystems(doc, options, circuits, recordedKeys, qaSink, diagnostics);
            }
            else
            {
                RunLogger.Info("LengthIQ: linked sources OFF — links not scanned (host-only run).");
            }
            diagnostics.RecordStage("Linked ElectricalSystem stage", stage.ElapsedMilliseconds);

            // Systems read through their panels count as found too.
            if (diagnostics.SystemsFound < processedSystemIds.Count)
            {
                diagnostics.SystemsFound = processedSystemIds.Count;
            }

            // These counts run whatever the include options are, because they describe the model
            // rather than the collected rows.
            FillObjectModelCrossChecks(doc, diagnostics);

            foreach (CircuitInfo circuit in circuits)
            {
                // Rows are tallied by their DiscoverySource text. Relationship and linked rows put
                // the link name in that text, so each link forms its own tally.
                if (circuit != null) { diagnostics.CountCircuitSource(circuit.DiscoverySource); }
            }

            return circuits;
        }

        /// <summary>Object-model counts shown beside the results so an empty report can be
        /// told apart from a model without electrical content.</summary>
        private static void FillObjectModelCrossChecks(Document doc, LengthIQDiagnostics diagnostics)
        {
            // Each count has its own try, so one failing collector leaves the others filled. A
            // failure here leaves SystemsByCategory at its previous value.
            try
            {
                diagnostics.SystemsByCategory = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalCircuit)
                    .WhereElementIsNotElementType()
                    .GetElementCount();
            }
            catch { }

            // CountCategory returns zero on failure, so zero can mean either no elements or an
            // unreadable category.
            diagnostics.ElectricalFixtureCount = CountCategory(doc, BuiltInCategory.OST_ElectricalFixtures);
            diagnostics.LightingFixtureCount = CountCategory(doc, BuiltInCategory.OST_LightingFixtures);
            diagnostics.LightingDeviceCount = CountCategory(doc, BuiltInCategory.OST_LightingDevices);

            try
            {
                FilteredElementCollector links = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .WhereElementIsNotElementType();

                foreach (Element element in links)
                {
                    RevitLinkInstance link = element as RevitLinkInstance;
                    if (link == null) { continue; }
                    try
                    {
                        // The per-link try means a failing link only loses its own line.
                        Document linkDoc = link.GetLinkDocument();
                        if (linkDoc == null) { continue; }   // unloaded link

                        int systemCount = new FilteredElementCollector(linkDoc)
                            .OfClass(typeof(ElectricalSystem))
                            .WhereElementIsNotElementType()
                            .GetElementCount();
                        // Only links that own at least one system get a line, in the form "<link
                        // name>: <n> system(s)". Each loaded link instance is listed separately.
                        if (systemCount > 0)
                        {
                            diagnostics.LinkedModelSystems.Add(SafeName(link) + ": " + systemCount + " system(s)");
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts the non-type elements of one category. Any exception is reported as zero.
        /// </summary>
        private static int CountCategory(Document doc, BuiltInCategory category)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(category)
                    .WhereElementIsNotElementType()
                    .GetElementCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Walks every relationship source that the service resolves for the host and link options.
        /// Each panel's devices become one row per distinct circuit value, and each row's key is
        /// recorded before the electrical-system stages run.
        /// </summary>
        private void CollectFromRelationshipProvider(Document doc,
            LengthReportOptions options, HashSet<long> scope,
            List<CircuitInfo> circuits, HashSet<string> recordedKeys,
            LengthIQDiagnostics diagnostics)
        {
            PanelDeviceRelationshipService relationshipService = new PanelDeviceRelationshipService(
                _relationshipMapping);

            foreach (PanelDeviceRelationshipService.RelationshipSource source in
                relationshipService.ResolveSources(doc, options.IncludeHostCircuits, options.IncludeLinkedCircuits))
            {
                List<PanelDeviceRelationshipService.PanelRelation> sourcePanels = relationshipService.GetPanels(source);
                // Sources without panels are skipped before their device map is built.
                if (sourcePanels.Count == 0) { continue; }

                // Panel-centric device map for this source.
                Dictionary<string, List<PanelDeviceRelationshipService.DeviceRelation>> devicesByPanel =
                    relationshipService.GetDevicesByPanel(source, null);

                diagnostics.RelationshipPanels += sourcePanels.Count;

                foreach (PanelDeviceRelationshipService.PanelRelation panel in sourcePanels)
                {
                    List<PanelDeviceRelationshipService.DeviceRelation> devices;
                    // Panels are matched to the device map by name. A name absent from the map, or
                    // mapped to an empty list, yields no rows and is not counted as a panel with
                    // devices.
                    if (!devicesByPanel.TryGetValue(panel.Name, out devices) || devices == null || devices.Count == 0)
                    {
                        continue;
                    }

                    diagnostics.RelationshipPanelsWithDevices++;

                    // Scope gate is host-only — linked rows carry ids in a different
                    // document space.
                    bool applyScope = scope != null && source.LinkName == null;

                    // Group devices by their exact circuit value so one physical panel
                    // can produce one circuit row per CircuitNumber.
                    Dictionary<string, List<PanelDeviceRelationshipService.DeviceRelation>> byCircuit =
                        new Dictionary<string, List<PanelDeviceRelationshipService.DeviceRelation>>(
                            StringComparer.OrdinalIgnoreCase);

                    foreach (PanelDeviceRelationshipService.DeviceRelation device in devices)
                    {
                        // A device whose location could not be read AND whose mapped
                        // circuit reads empty carries no usable signal: log the reason,
                        // no circuit record.
                        if (device.RejectionReason != null && !device.HasLocation
                            && device.CircuitNumber == null)
                        {
                            diagnostics.RejectDevice(device.RejectionReason);
                            continue;
                        }

                        string cn = device.CircuitNumber;   // already trimmed by the service
                        // A blank circuit value is logged as a rejection tagged with the panel
                        // name.
                        if (string.IsNullOrWhiteSpace(cn))
                        {
                            diagnostics.RejectDevice("No circuit value (panel " + panel.Name + ")");
                            continue;
                        }

                        List<PanelDeviceRelationshipService.DeviceRelation> bucket;
                        // Because comparison is ordinal and ignores case, "A1" and "a1" share one
                        // bucket. The bucket is labelled with the spelling of whichever device
                        // arrived first.
                        if (!byCircuit.TryGetValue(cn, out bucket))
                        {
                            bucket = new List<PanelDeviceRelationshipService.DeviceRelation>();
                            byCircuit[cn] = bucket;
                        }
                        bucket.Add(device);
                    }

                    foreach (KeyValuePair<string, List<PanelDeviceRelationshipService.DeviceRelation>> circuit in byCircuit)
                    {
                        // Linked sources pass a null scope, so their rows are never filtered out.
                        CircuitInfo record = BuildRelationshipCircuit(panel, circuit.Key, circuit.Value, source.LinkName,
                            applyScope ? scope : null, diagnostics);
                        // Null here means a host scope is set and no device of this circuit is in
                        // it.
                        if (record == null) { continue; }

                        // De-dup key
                        string dedupKey = panel.Name + "||" + circuit.Key;
                        // The key joins the panel name and the circuit label without trimming; for
                        // example, panel "LP-1" with circuit "3" gives "LP-1||3". If an earlier
                        // source already recorded the key, this row is dropped and the duplicate
                        // is logged as a device rejection.
                        if (!recordedKeys.Add(dedupKey))
                        {
                            diagnostics.RejectDevice("Duplicate circuit key across sources: " + dedupKey);
                            continue;
                        }

                        diagnostics.CircuitsWithPanel++;
                        // A linked relationship row counts toward both the with-panel tally and
                        // the linked tally.
                        if (source.LinkName != null) { diagnostics.LinkedCircuitsCollected++; }
                        circuits.Add(record);
                    }
                }
            }
        }

        /// <summary>Builds one circuit record from a single panel||circuit key's accepted
        /// devices. Returns null only when a host scope is set and no member device sits
        /// in that scope — the same gate the electrical-system path applies per system.</summary>
        private static CircuitInfo BuildRelationshipCircuit(
            PanelDeviceRelationshipService.PanelRelation panel,
            string circuitLabel,
            List<PanelDeviceRelationshipService.DeviceRelation> devices,
            string sourceLinkName,
            HashSet<long> scope,
            LengthIQDiagnostics diagnostics)
        {
            // PanelElementIdValue takes the first of the panel's ids, or 0 when it has none.
            // Description starts empty, which lets the electrical-system or linked stages fill it
            // later.
            CircuitInfo circuit = new CircuitInfo
            {
                PanelName = panel.Name,
                CircuitNumber = circuitLabel,
                Description = string.Empty,
                HasPanel = true,
                PanelElementIdValue = panel.ElementIdValues.Count > 0 ? panel.ElementIdValues[0] : 0L,
                SourceLinkName = sourceLinkName,
                DiscoverySource = "RouteConduit parameters"
                                  + (sourceLinkName != null ? " (link: " + sourceLinkName + ")" : "")
            };

            // Panel coordinates are copied only when the relation has a location. Without them,
            // every device goes to the "No panel location" branch below.
            if (panel.HasLocation)
            {
                circuit.HasPanelLocation = true;
                circuit.PanelX = panel.X;
                circuit.PanelY = panel.Y;
                circuit.PanelZ = panel.Z;
            }

            // With no scope, everything passes; with a scope, a member on this panel
            // must genuinely sit in it.
            bool inScope = (scope == null);
            // Starting at -1 lets the first located device win the comparison even at zero
            // distance.
            double farthestSq = -1;

            foreach (PanelDeviceRelationshipService.DeviceRelation device in devices)
            {
                // Every device in the bucket is counted, located or not. DevicesFound rises even
                // if the row is later dropped for scope or as a duplicate key.
                circuit.DeviceCount++;
                diagnostics.DevicesFound++;

                // Only device ids are tested here. Unlike ReadSystem, the panel's own id does not
                // bring the circuit into scope.
                if (scope != null && scope.Contains(device.ElementIdValue))
                {
                    inScope = true;   // any member device in scope qualifies the circuit
                }

                DeviceDetailRecord detail = new DeviceDetailRecord
                {
                    PanelName = panel.Name,
                    CircuitNumber = circuitLabel,
                    DeviceName = device.DeviceName,
                    ElementIdValue = device.ElementIdValue
                };

                // A device without a location still gets a detail line, labelled with its
                // rejection reason when it has one.
                if (!device.HasLocation)
                {
                    circuit.DevicesMissingLocation++;   // diagnostic counter only
                    detail.CalculationMethod = device.RejectionReason ?? "No device location";
                    circuit.Devices.Add(detail);
                    continue;
                }

                // Farthest member device from the panel: its distance becomes the straight-line distance.
                if (circuit.HasPanelLocation)
                {
                    // Example: a panel at (0,0,0) and devices at (3,4,0) and (6,8,0) give squared
                    // distances 25 and 100 and detail distances 5 and 10. The circuit's device
                    // point ends at (6,8,0).
                    double dx = device.X - circuit.PanelX;
                    double dy = device.Y - circuit.PanelY;
                    double dz = device.Z - circuit.PanelZ;
                    double sq = dx * dx + dy * dy + dz * dz;
                    detail.DistanceFt = Math.Sqrt(sq);
                    detail.CalculationMethod = device.MatchMethod;

                    // Strict greater-than keeps the earlier device when two are equally far.
                    if (sq > farthestSq)
                    {
                        farthestSq = sq;
                        circuit.HasDeviceLocation = true;
                        circuit.DeviceX = device.X;
                        circuit.DeviceY = device.Y;
                        circuit.DeviceZ = device.Z;
                    }
                }
                else
                {
                    // With no panel point there is no distance. The first located device becomes
                    // the circuit's device point, and DistanceFt keeps its default.
                    detail.CalculationMethod = "No panel location";
                    if (!circuit.HasDeviceLocation)
                    {
                        circuit.HasDeviceLocation = true;
                        circuit.DeviceX = device.X;
                        circuit.DeviceY = device.Y;
                        circuit.DeviceZ = device.Z;
                    }
                }

                circuit.Devices.Add(detail);
            }

            // Only a positive farthest distance sets StraightLineFt; in the example above it
            // becomes √100 = 10. If no device had a distance, or all devices sat exactly on the
            // panel point, it keeps its default.
            if (farthestSq > 0)
            {
                circuit.StraightLineFt = Math.Sqrt(farthestSq);
            }

            // The scope test runs after the loop, so device details are built before a row is
            // discarded.
            if (scope != null && !inScope)
            {
                return null;
            }

            return circuit;
        }

        /// <summary>
        /// Walks each loaded Revit link and reads the link's own ElectricalSystem elements.
        /// A linked system whose PanelName + CircuitNumber matches an existing circuit only
        /// enriches it (length when the circuit has none, description when empty); any
        /// other linked system is appended as its own linked circuit row.
        /// </summary>
        private void CollectLinkedSystems(Document doc, LengthReportOptions options,
            List<CircuitInfo> circuits, HashSet<string> recordedKeys,
            List<QaFinding> qaSink, LengthIQDiagnostics diagnostics)
        {
            // Index existing circuits by PanelName + CircuitNumber for enrichment lookups.
            Dictionary<string, CircuitInfo> circuitIndex =
                new Dictionary<string, CircuitInfo>(StringComparer.CurrentCultureIgnoreCase);
            // The index covers rows produced by the host stages. When two rows share a trimmed
            // key, the first one is kept.
            foreach (CircuitInfo c in circuits)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.PanelName) || string.IsNullOrWhiteSpace(c.CircuitNumber)) { continue; }
                // Names are trimmed here and the dictionary ignores case, so a linked "LP-1 " with
                // circuit "3" finds a host row "lp-1" with circuit "3".
                string key = c.PanelName.Trim() + "||" + c.CircuitNumber.Trim();
                if (!circuitIndex.ContainsKey(key))
                {
                    circuitIndex[key] = c;
                }
            }

            // Guard against the same linked model being loaded more than once.
            HashSet<string> seenLinkDocs = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            FilteredElementCollector linkCollector;
            try
            {
                // If the link collector cannot be created, linked discovery ends with no rows
                // added.
                linkCollector = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .WhereElementIsNotElementType();
            }
            catch
            {
                return;   // Linked-circuit discovery is optional and never fatal.
            }

            foreach (Element element in linkCollector)
            {
                RevitLinkInstance link = element as RevitLinkInstance;
                if (link == null) { continue; }

                Document linkDoc = null;
                try { linkDoc = link.GetLinkDocument(); }
                catch { linkDoc = null; }
                if (linkDoc == null) { continue; }   // unloaded link

                // Links are de-duplicated by document title, falling back to the instance name
                // when the title is unreadable. Two instances of the same linked model are
                // therefore read once.
                string docKey = SafeTitle(linkDoc) ?? SafeName(link);
                if (!seenLinkDocs.Add(docKey)) { continue; }   // same linked model loaded twice

                string linkDisplayName = SafeName(link);

                // Skip links that own no ElectricalSystem.
                int linkSystemCount = 0;
                try
                {
                    // Counting first lets a link with no systems be logged and skipped before any
                    // iteration.
                    linkSystemCount = new FilteredElementCollector(linkDoc)
                        .OfClass(typeof(ElectricalSystem)).WhereElementIsNotElementType().GetElementCount();
                }
                catch { linkSystemCount = 0; }

                if (linkSystemCount == 0)
                {
                    RunLogger.Info("LengthIQ: link \"" + linkDisplayName + "\" skipped — no ElectricalSystems.");
                    continue;
                }

                Stopwatch linkClock = Stopwatch.StartNew();
                int enrichedCount = 0;
                int appendedCount = 0;

                // One try covers the whole loop for this link. An exception stops reading that
                // link's remaining systems but keeps rows already added, and the summary line is
                // still written.
                try
                {
                    FilteredElementCollector systemCollector = new FilteredElementCollector(linkDoc)
                        .OfClass(typeof(ElectricalSystem))
                        .WhereElementIsNotElementType();

                    foreach (Element systemElement in systemCollector)
                    {
                        ElectricalSystem linkSys = systemElement as ElectricalSystem;
                        if (linkSys == null) { continue; }

                        string panelName = null;
                        string circuitNumber = null;
                        try { panelName = linkSys.PanelName; } catch { panelName = null; }
                        try { circuitNumber = linkSys.CircuitNumber; } catch { circuitNumber = null; }

                        // Here a missing panel name or circuit number only raises a counter; no QA
                        // finding is added, unlike the host sweep.
                        if (string.IsNullOrWhiteSpace(panelName) || string.IsNullOrWhiteSpace(circuitNumber))
                        {
                            diagnostics.CircuitsWithoutPanel++;
                            continue;
                        }

                        double lengthFt = 0;
                        try { lengthFt = linkSys.Length; } catch { lengthFt = 0; }
                        // NaN, infinite and negative lengths are stored as 0, so 0 means "no
                        // usable length" in the enrichment test below.
                        if (double.IsNaN(lengthFt) || double.IsInfinity(lengthFt) || lengthFt < 0)
                        {
                            lengthFt = 0;
                        }

                        string key = panelName.Trim() + "||" + circuitNumber.Trim();
                        CircuitInfo existing;
                        if (circuitIndex.TryGetValue(key, out existing))
                        {
                            // Length-only enrichment: never overrides what the circuit already has.
                            if (existing.ElectricalLengthFt <= 0 && lengthFt > 0)
                            {
                                existing.ElectricalLengthFt = lengthFt;
                                enrichedCount++;
                            }
                            if (string.IsNullOrEmpty(existing.Description))
                            {
                                try { existing.Description = linkSys.LoadName ?? string.Empty; }
                                catch { }
                            }
                            continue;
                        }

                        // A key already recorded but absent from the index produces no row.
                        if (!recordedKeys.Add(key)) { continue; }

                        // New linked circuit row.
                        CircuitInfo linked = new CircuitInfo
                        {
                            PanelName = panelName.Trim(),
                            CircuitNumber = circuitNumber.Trim(),
                            HasPanel = true,
                            SystemElementIdValue = ValueOf(linkSys.Id),
                            ElectricalLengthFt = lengthFt,
                            SourceLinkName = linkDisplayName,
                            DiscoverySource = "Linked ElectricalSystem (" + linkDisplayName + ")"
                        };

                        try { linked.Description = linkSys.LoadName ?? string.Empty; }
                        catch { linked.Description = string.Empty; }

                        try
                        {
                            ElementSet members = linkSys.Elements;
                            if (members != null)
                            {
                                // The system's element set includes its panel.
                                linked.DeviceCount = Math.Max(0, members.Size - 1);
                            }
                        }
                        catch { }

                        // Indexing the new row means a later link with the same key enriches this
                        // row instead of adding a second one.
                        circuitIndex[key] = linked;
                        circuits.Add(linked);
                        diagnostics.CircuitsWithPanel++;
                        diagnostics.LinkedCircuitsCollected++;
                        appendedCount++;
                    }
                }
                catch (Exception ex)
                {
                    RunLogger.Warn("LengthIQ: linked system read failed for \"" + linkDisplayName + "\". " + ex.Message);
                }

                RunLogger.Info("LengthIQ: link \"" + linkDisplayName + "\" scanned — " + linkSystemCount
                    + " system(s), " + enrichedCount + " circuit(s) enriched, " + appendedCount
                    + " added, in " + linkClock.ElapsedMilliseconds + " ms.");
            }
        }

        /// <summary>Electrical equipment accepted as panels: by Part Type (panelboard,
        /// switchboard, other panel) or, failing that, by assigned circuits.</summary>
        private static List<PanelIdentity> DiscoverPanels(Document doc, LengthIQDiagnostics diagnostics)
        {
            // Filters the host's electrical equipment down to panels, recording each rejection
            // reason and an inspection line for each accepted panel.
            List<PanelIdentity> panels = new List<PanelIdentity>();

            FilteredElementCollector equipment = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType();

            foreach (Element element in equipment)
            {
                // Both counters rise once per equipment instance before any filtering, so in this
                // pass they always advance together.
                diagnostics.ElectricalEquipmentCount++;
                diagnostics.PanelCandidates++;
                long elementId = ValueOf(element.Id);

                try
                {
                    FamilyInstance instance = element as FamilyInstance;
                    if (instance == null)
                    {
                        diagnostics.RejectPanel(elementId, "Not a FamilyInstance");
                        continue;
                    }

                    MEPModel mep = null;
                    try { mep = instance.MEPModel; }
                    catch { mep = null; }
                    if (mep == null)
                    {
                        diagnostics.RejectPanel(elementId, "No MEP connectivity model");
                        continue;
                    }

                    PartType partType = ReadPartType(instance);
                    // The assigned count is read for every candidate, because it serves both as
                    // the fallback acceptance test and as part of the inspection line.
                    int assignedCount = CountAssignedSystems(mep);

                    string acceptedBy = null;
                    // Part Type wins first. Equipment of any other Part Type is accepted only if
                    // it feeds at least one assigned system; for example, Undefined equipment
                    // feeding two systems is accepted as "Feeds 2 assigned circuit(s) (Part Type:
                    // Undefined)".
                    if (partType == PartType.PanelBoard
                        || partType == PartType.SwitchBoard
                        || partType == PartType.OtherPanel)
                    {
                        acceptedBy = "Part Type: " + partType;
                    }
                    else if (assignedCount > 0)
                    {
                        acceptedBy = "Feeds " + assignedCount + " assigned circuit(s) (Part Type: " + partType + ")";
                    }

                    if (acceptedBy == null)
                    {
                        // The rejection text carries the Part Type and family/type names, so
                        // misclassified families can be found from the diagnostics.
                        diagnostics.RejectPanel(elementId, "Part Type: " + partType
                            + ", no assigned circuits — " + DescribeFamilyType(instance));
                        continue;
                    }

                    diagnostics.AcceptedPanels++;
                    diagnostics.SampleEquipmentType(SafeName(instance));
                    string panelName = ResolvePanelName(instance);
                    // The inspection line is pipe-separated: id, category, family/type, MEPModel
                    // class, panel name, assigned count and acceptance reason.
                    diagnostics.InspectAcceptedPanel(elementId + " | " + SafeCategoryName(instance)
                        + " | " + DescribeFamilyType(instance)
                        + " | MEPModel: " + mep.GetType().Name
                        + " | Panel Name: \"" + panelName + "\""
                        + " | Assigned systems: " + assignedCount
                        + " | Accepted: " + acceptedBy);

                    panels.Add(new PanelIdentity { Instance = instance, Name = panelName });
                }
                catch (Exception ex)
                {
                    // An exception while evaluating one element rejects only that element;
                    // discovery continues with the next.
                    diagnostics.RejectPanel(elementId, "Read failure: " + ex.Message);
                }
            }

            return panels;
        }

        /// <summary>Part Type from the family's own parameter; Undefined when unreadable.</summary>
        private static PartType ReadPartType(FamilyInstance instance)
        {
            try
            {
                FamilySymbol symbol = instance.Symbol;
                Family family = symbol != null ? symbol.Family : null;
                if (family == null) { return PartType.Undefined; }

                // The Part Type is read from the Family, not from the instance or its type. Its
                // integer is cast straight to PartType.
                Parameter partTypeParam = family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                if (partTypeParam == null) { return PartType.Undefined; }

                return (PartType)partTypeParam.AsInteger();
            }
            catch
            {
                return PartType.Undefined;
            }
        }

        private static int CountAssignedSystems(MEPModel mep)
        {
            try
            {
                ISet<ElectricalSystem> assigned = mep.GetAssignedElectricalSystems();
                // A null set and a failed read both count as zero, so such equipment is judged on
                // Part Type alone.
                return assigned != null ? assigned.Count : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static string DescribeFamilyType(FamilyInstance instance)
        {
            string familyName = null;
            string typeName = null;
            try
            {
                FamilySymbol symbol = instance.Symbol;
                if (symbol != null)
                {
                    try { typeName = symbol.Name; }
                    catch { typeName = null; }

                    try { familyName = symbol.Family != null ? symbol.Family.Name : null; }
                    catch { familyName = null; }
                }
            }
            catch { }

            // Unreadable names appear as "?", giving Family: "?" Type: "?" when the symbol cannot
            // be read.
            return "Family: \"" + (familyName ?? "?") + "\" Type: \"" + (typeName ?? "?") + "\"";
        }

        private static string SafeCategoryName(Element e)
        {
            try
            {
                return e.Category != null ? e.Category.Name : "(no category)";
            }
            catch
            {
                return "(no category)";
            }
        }

        /// <summary>Panel name parameter first, then the element name, then an id label.</summary>
        private static string ResolvePanelName(Element equipment)
        {
            // A null element yields an empty name, which ReadSystem treats as blank and replaces
            // with the system's own panel name.
            if (equipment == null) { return string.Empty; }

            try
            {
                // The Panel Name parameter comes first; a blank or whitespace value falls through
                // to the element name.
                Parameter panelNameParam = equipment.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                if (panelNameParam != null)
                {
                    string value = panelNameParam.AsString();
                    if (!string.IsNullOrWhiteSpace(value)) { return value.Trim(); }
                }
            }
            catch { }

            try
            {
                string name = equipment.Name;
                if (!string.IsNullOrWhiteSpace(name)) { return name.Trim(); }
            }
            catch { }

            // Last resort is a label built from the numeric id, for example "Equipment 12345".
            return "Equipment " + ValueOf(equipment.Id);
        }

        /// <summary>Reads one electrical system into a circuit. A system whose
        /// panel||circuit key was already recorded only enriches the existing circuit
        /// (length when it has none, description when empty).</summary>
        private static void ReadOneSystem(ElectricalSystem system, FamilyInstance panel, string panelName,
            HashSet<long> scope, List<CircuitInfo> circuits, HashSet<string> recordedKeys,
            string discoverySource, string sourceLinkName, List<QaFinding> qaSink,
            LengthIQDiagnostics diagnostics)
        {
            try
            {
                // Null means out of scope: nothing is recorded and the key is not added.
                CircuitInfo circuit = ReadSystem(system, panel, panelName, scope, diagnostics);
                if (circuit == null) { return; }

                circuit.DiscoverySource = discoverySource;
                circuit.SourceLinkName = sourceLinkName;

                // Trimmed values are used, with null treated as empty, so a system with no circuit
                // number on panel "LP-1" gives "LP-1||".
                string key = (circuit.PanelName ?? string.Empty).Trim() + "||" + (circuit.CircuitNumber ?? string.Empty).Trim();
                if (recordedKeys != null && !recordedKeys.Add(key))
                {
                    // When the key is already taken, the first existing row whose trimmed key
                    // matches (ignoring case) receives a missing length and an empty description,
                    // then the method returns without counting this system or its devices.
                    foreach (CircuitInfo existing in circuits)
                    {
                        if (existing == null) { continue; }
                        string existingKey = (existing.PanelName ?? "").Trim() + "||" + (existing.CircuitNumber ?? "").Trim();
                        if (!string.Equals(existingKey, key, StringComparison.CurrentCultureIgnoreCase)) { continue; }

                        if (existing.ElectricalLengthFt <= 0 && circuit.ElectricalLengthFt > 0)
                        {
                            existing.ElectricalLengthFt = circuit.ElectricalLengthFt;
                        }
                        if (string.IsNullOrEmpty(existing.Description))
                        {
                            existing.Description = circuit.Description;
                        }
                        break;
                    }
                    return;
                }

                // Counters rise only for rows actually added.
                diagnostics.CircuitsWithPanel++;
                diagnostics.DevicesFound += circuit.DeviceCount;   // past the merge above: a merged system's devices count with the circuit it joined
                circuits.Add(circuit);
            }
            catch (Exception ex)
            {
                // A read failure becomes a warning plus a QA finding with the panel name and
                // system id; the circuit list is left unchanged.
                RunLogger.Warn("LengthIQ: circuit skipped (id " + ValueOf(system.Id) + "). " + ex.Message);
                qaSink.Add(new QaFinding("Unassigned circuit", panelName, null, ValueOf(system.Id),
                    "Electrical system could not be read: " + ex.Message));
            }
        }

        /// <summary>Builds the circuit record of one electrical system. Returns null when a
        /// scope is set and neither the system, its panel nor any member sits in it.</summary>
        private static CircuitInfo ReadSystem(ElectricalSystem system, FamilyInstance panel, string panelName,
            HashSet<long> scope, LengthIQDiagnostics diagnostics)
        {
            // HasPanel follows whether a panel instance was passed, not whether a name could be
            // resolved.
            CircuitInfo circuit = new CircuitInfo
            {
                PanelElementIdValue = panel != null ? ValueOf(panel.Id) : 0L,
                SystemElementIdValue = ValueOf(system.Id),
                HasPanel = panel != null
            };

            try { circuit.CircuitNumber = system.CircuitNumber; }
            catch { circuit.CircuitNumber = null; }

            try { circuit.Description = system.LoadName; }
            catch { circuit.Description = null; }

            // The name passed in wins; the system's own PanelName is used only when that name is
            // blank.
            circuit.PanelName = panelName;
            if (string.IsNullOrWhiteSpace(circuit.PanelName))
            {
                try { circuit.PanelName = system.PanelName; }
                catch { circuit.PanelName = null; }
            }
            if (circuit.PanelName != null) { circuit.PanelName = circuit.PanelName.Trim(); }

            // The system's computed length is normalized the same way as on the linked path, so 0
            // stands for unreadable or invalid.
            try { circuit.ElectricalLengthFt = system.Length; }
            catch { circuit.ElectricalLengthFt = 0; }
            if (double.IsNaN(circuit.ElectricalLengthFt) || double.IsInfinity(circuit.ElectricalLengthFt)
                || circuit.ElectricalLengthFt < 0)
            {
                circuit.ElectricalLengthFt = 0;
            }

            // The system id or panel id can qualify the circuit up front; member ids are tested in
            // the loop below.
            bool inScope = scope == null
                || scope.Contains(ValueOf(system.Id))
                || (panel != null && scope != null && scope.Contains(ValueOf(panel.Id)));

            XYZ panelPoint = panel != null ? GetPoint(panel) : null;
            if (panelPoint != null)
            {
                circuit.HasPanelLocation = true;
                circuit.PanelX = panelPoint.X;
                circuit.PanelY = panelPoint.Y;
                circuit.PanelZ = panelPoint.Z;
            }

            // long.MinValue stands for "no panel", so no member id can match it; ValueOf yields 0,
            // not MinValue, for unreadable ids.
            long panelId = panel != null ? ValueOf(panel.Id) : long.MinValue;
            HashSet<long> seenMembers = new HashSet<long>();
            double farthestSq = -1;

            try
            {
                ElementSet members = system.Elements;
                if (members != null)
                {
                    // ElementSet enumerates as object, so each item is cast, and non-elements are
                    // logged and skipped.
                    foreach (object item in members)
                    {
                        Element member = item as Element;
                        if (member == null)
                        {
                            diagnostics.RejectDevice(RejectUnreadable);
                            continue;
                        }

                        long memberId = ValueOf(member.Id);
                        // The panel is excluded from DeviceCount, which matches the minus-one
                        // count on the linked path.
                        if (memberId == panelId)
                        {
                            diagnostics.RejectDevice(RejectPanelItself);
                            continue;
                        }
                        if (!seenMembers.Add(memberId))
                        {
                            diagnostics.RejectDevice(RejectDuplicateId);
                            continue;
                        }

                        circuit.DeviceCount++;

                        if (scope != null && scope.Contains(memberId)) { inScope = true; }

                        // Any member in the electrical equipment category marks the circuit as a
                        // likely feeder. The category test is skipped once the flag is set.
                        if (!circuit.IsLikelyFeeder && IsElectricalEquipment(member))
                        {
                            circuit.IsLikelyFeeder = true;
                        }

                        DeviceDetailRecord detail = new DeviceDetailRecord
                        {
                            PanelName = circuit.PanelName,
                            CircuitNumber = circuit.CircuitNumber,
                            DeviceName = SafeName(member),
                            ElementIdValue = memberId
                        };

                        XYZ devicePoint = GetPoint(member);
                        // An unlocated member still gets a detail line with distance 0.
                        if (devicePoint == null)
                        {
                            circuit.DevicesMissingLocation++;
                            detail.DistanceFt = 0;
                            detail.CalculationMethod = "No device location";
                            circuit.Devices.Add(detail);
                            continue;
                        }

                        if (panelPoint != null)
                        {
                            double dx = devicePoint.X - panelPoint.X;
                            double dy = devicePoint.Y - panelPoint.Y;
                            double dz = devicePoint.Z - panelPoint.Z;
                            double sq = dx * dx + dy * dy + dz * dz;
                            detail.DistanceFt = Math.Sqrt(sq);
                            detail.CalculationMethod = "3D point distance";

                            // As in BuildRelationshipCircuit, the farthest located member defines
                            // the device point, and ties keep the earlier member.
                            if (sq > farthestSq)
                            {
                                farthestSq = sq;
                                circuit.HasDeviceLocation = true;
                                circuit.DeviceX = devicePoint.X;
                                circuit.DeviceY = devicePoint.Y;
                                circuit.DeviceZ = devicePoint.Z;
                            }
                        }
                        else
                        {
                            // Without a panel point, distance is set to 0 explicitly and the first
                            // located member stands as the device point.
                            detail.DistanceFt = 0;
                            detail.CalculationMethod = "No panel location";
                            if (!circuit.HasDeviceLocation)
                            {
                                circuit.HasDeviceLocation = true;
                                circuit.DeviceX = devicePoint.X;
                                circuit.DeviceY = devicePoint.Y;
                                circuit.DeviceZ = devicePoint.Z;
                            }
                        }

                        circuit.Devices.Add(detail);
                    }
                }
            }
            catch { }

            // An exception inside the member loop is swallowed, keeping the members read before
            // it. StraightLineFt is set only from a positive farthest distance.
            if (farthestSq > 0)
            {
                circuit.StraightLineFt = Math.Sqrt(farthestSq);
            }

            // The scope test comes last, so details are built before an out-of-scope circuit is
            // discarded.
            if (scope != null && !inScope)
            {
                return null;
            }

            return circuit;
        }

        /// <summary>Location point, else curve midpoint, else bounding-box centre.</summary>
        private static XYZ GetPoint(Element e)
        {
            // Tries a location point, then the midpoint of a location curve, then the centre of
            // the model bounding box, returning null if none is readable or any read throws.
            try
            {
                LocationPoint locationPoint = e.Location as LocationPoint;
                if (locationPoint != null && locationPoint.Point != null)
                {
                    return locationPoint.Point;
                }

                LocationCurve locationCurve = e.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve != null)
                {
                    // With normalized parameters, 0.5 is halfway along the curve's parameter
                    // range.
                    return locationCurve.Curve.Evaluate(0.5, true);
                }

                BoundingBoxXYZ box = e.get_BoundingBox(null);
                if (box != null && box.Min != null && box.Max != null)
                {
                    // Example: a box from (0,0,0) to (2,4,6) gives the centre (1,2,3).
                    return (box.Min + box.Max) * 0.5;
                }
            }
            catch { }

            return null;
        }

        private static bool IsElectricalEquipment(Element e)
        {
            try
            {
                Category category = e.Category;
                // Tests the category's BuiltInCategory, so a null or unreadable category counts as
                // not equipment.
                return category != null && category.BuiltInCategory == BuiltInCategory.OST_ElectricalEquipment;
            }
            catch
            {
                return false;
            }
        }

        private static string SafeName(Element e)
        {
            try
            {
                string name = e.Name;
                // Blank names fall back to "Element <id>", and so does a failed read.
                return string.IsNullOrWhiteSpace(name) ? "Element " + ValueOf(e.Id) : name;
            }
            catch
            {
                return "Element " + ValueOf(e.Id);
            }
        }

        private static string SafeTitle(Document doc)
        {
            try
            {
                // Returns null on failure; callers supply their own fallback with ??.
                return doc.Title;
            }
            catch
            {
                return null;
            }
        }

        private static long ValueOf(ElementId id)
        {
            try
            {
                // A null id or a failed read gives 0, which is also what scope and key tests then
                // see.
                return id != null ? id.Value : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Pairs an accepted panel with the name resolved once during discovery, so the panel loop
        /// does not resolve it again.
        /// </summary>
        private struct PanelIdentity
        {
            public FamilyInstance Instance;
            public string Name;
        }
    }
}
