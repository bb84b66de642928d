using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.CircuitRouting;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// The Revit-backed <see cref="IEndpointCircuitProvider"/>: reads the electrical
    /// circuits of an endpoint element from its <c>MEPModel</c>.
    ///
    ///   • Both the system-side view (GetElectricalSystems) and the assigned view
    ///     (GetAssignedElectricalSystems, reported as feeder) are read; systems are
    ///     deduped by element id.
    ///   • One endpoint may carry multiple circuits — every system is returned, never
    ///     collapsed to the first.
    ///   • Demolished, inaccessible, disconnected and uncircuited are distinct states
    ///     the caller formats differently.
    /// </summary>
    public sealed class RevitCircuitSource : IEndpointCircuitProvider
    {
        // Raw BuiltInParameter ids. A failed lookup leaves the corresponding field empty.
        private const int Bip_ELEC_CIRCUIT_VOLTAGE = -1140002;
        /// <summary>
        /// These ids are cast to BuiltInParameter where they are used. A system without the
        /// parameter yields null and leaves its field empty.
        /// </summary>
        private const int Bip_ELEC_NUMBER_OF_POLES = -1140001;
        private const int Bip_ELEC_LOAD_CLASSIFICATION = -1140014;

        private readonly Document _doc;

        public RevitCircuitSource(Document doc)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            _doc = doc;
        }

        public EndpointCircuits GetCircuits(long endpointId)
        {
            try
            {
                // A null here covers both an id with no element and a lookup that threw.
                Element element = ResolveElement(endpointId);
                if (element == null)
                    return EndpointCircuits.WithStatus(endpointId, EndpointStatus.Inaccessible);

                // Demolished endpoints are excluded.
                if (IsDemolished(element))
                    return EndpointCircuits.WithStatus(endpointId, EndpointStatus.Excluded);

                // This check runs after the demolition check, so a demolished element reports
                // Excluded even when it is not a family instance.
                FamilyInstance fi = element as FamilyInstance;
                if (fi == null)
                    return EndpointCircuits.WithStatus(endpointId, EndpointStatus.Inaccessible);
                MEPModel mep = null;
                try { mep = fi.MEPModel; } catch { mep = null; }
                if (mep == null)
                    return EndpointCircuits.WithStatus(endpointId, EndpointStatus.Inaccessible);

                var refs = new List<CircuitRef>();
                var seen = new HashSet<long>(); // per-endpoint dedupe (multi-circuit union)

                // Order matters. The system-side view is read first, so a system present in both
                // views is recorded with IsFeeder false. Only systems seen solely in the assigned
                // view are marked as feeders.
                AddSystems(SafeReadSystems(mep, false), false, refs, seen); // system-side
                AddSystems(SafeReadSystems(mep, true), true, refs, seen);   // assigned

                // Any captured system counts here, including spare or placeholder ones.
                if (refs.Count > 0)
                    return EndpointCircuits.Mapped(endpointId, refs);

                // Nothing found. An electrical connector that is NOT connected means the
                // circuit chain was broken — a distinct state from an endpoint that was
                // simply never circuited.
                if (HasUnconnectedElectricalConnector(mep))
                    return EndpointCircuits.WithStatus(endpointId, EndpointStatus.Disconnected);

                // This is reached only when no system was found and no electrical connector
                // reported being unconnected.
                return EndpointCircuits.WithStatus(endpointId, EndpointStatus.Uncircuited);
            }
            catch
            {
                // Arbitrary element data can throw anywhere.
                return EndpointCircuits.WithStatus(endpointId, EndpointStatus.Inaccessible);
            }
        }

        private Element ResolveElement(long endpointId)
        {
            try { return _doc.GetElement(new ElementId(endpointId)); }
            catch { return null; }
        }

        /// <summary>Maps each electrical system to a CircuitRef, deduped by identity.</summary>
        private void AddSystems(ISet<ElectricalSystem> systems, bool isFeeder,
            List<CircuitRef> refs, HashSet<long> seen)
        {
            if (systems == null) return;
            foreach (ElectricalSystem system in systems)
            {
                if (system == null) continue;
                // A system whose id cannot be read gets 0. Several such systems share that key, so
                // only the first one is kept.
                long id = ValueOf(system.Id);
                if (!seen.Add(id)) continue; // already captured via the other side
                CircuitRef r = BuildCircuitRef(system, id, isFeeder);
                if (r != null) refs.Add(r);
            }
        }

        private static CircuitRef BuildCircuitRef(ElectricalSystem system, long identity, bool isFeeder)
        {
            // Systems are read from this document only, so SourceLinkName is always null here.
            var r = new CircuitRef { Identity = identity, IsFeeder = isFeeder, SourceLinkName = null };

            try { r.SystemUniqueId = system.UniqueId; } catch { r.SystemUniqueId = null; }
            try { r.CircuitNumber = system.CircuitNumber; } catch { r.CircuitNumber = null; }
            try { r.SystemType = system.SystemType.ToString(); } catch { r.SystemType = null; }

            FamilyInstance panel = null;
            try { panel = system.BaseEquipment; } catch { panel = null; }

            // The system's PanelName first; the panel element's own name is the fallback.
            string panelName = null;
            try { panelName = system.PanelName; } catch { panelName = null; }
            // A whitespace-only PanelName counts as missing and triggers the panel-element
            // fallback.
            if (string.IsNullOrWhiteSpace(panelName) && panel != null)
                panelName = ResolvePanelName(panel);
            r.PanelName = string.IsNullOrWhiteSpace(panelName) ? null : panelName.Trim();
            // 0 stands for "no base equipment".
            r.PanelId = panel != null ? ValueOf(panel.Id) : 0L;

            r.Voltage = ReadValueString(system, (BuiltInParameter)Bip_ELEC_CIRCUIT_VOLTAGE);
            // Null when the parameter is missing, is not integer-typed, or holds 0.
            r.Poles = ReadInteger(system, (BuiltInParameter)Bip_ELEC_NUMBER_OF_POLES);
            r.LoadClassification = ReadLoadClassification(system);

            // Spare/space: no panel assigned, or no elements on the system.
            bool hasElements = false;
            try
            {
                ElementSet members = system.Elements;
                hasElements = members != null && members.Size > 0;
            }
            catch { hasElements = false; }
            // Example: a panel is assigned but the system has no member elements, giving spare. A
            // system with members but no panel is also spare.
            r.IsSpareOrPlaceholder = panel == null || !hasElements;

            return r;
        }

        /// <summary>
        /// Reads either the assigned or the system-side electrical systems; any failure
        /// yields null.
        /// </summary>
        private static ISet<ElectricalSystem> SafeReadSystems(MEPModel mep, bool assignedSourceSide)
        {
            try
            {
                return assignedSourceSide
                    ? mep.GetAssignedElectricalSystems()
                    : mep.GetElectricalSystems();
            }
            catch { return null; }
        }

        /// <summary>
        /// True when some electrical connector on the element is not connected.
        /// </summary>
        private static bool HasUnconnectedElectricalConnector(MEPModel mep)
        {
            try
            {
                ConnectorManager cm = mep.ConnectorManager;
                if (cm == null || cm.Connectors == null) return false;
                foreach (object o in cm.Connectors)
                {
                    Connector c = o as Connector;
                    if (c == null) continue;
                    bool isElectrical;
                    // A connector whose domain cannot be read is skipped. It does not count as
                    // evidence of a broken chain.
                    try { isElectrical = c.Domain == Domain.DomainElectrical; }
                    catch { isElectrical = false; }
                    if (!isElectrical) continue;
                    bool connected;
                    // Defaulting to connected on a read failure means an unreadable connector
                    // never turns the result into Disconnected.
                    try { connected = c.IsConnected; } catch { connected = true; }
                    if (!connected) return true;
                }
            }
            catch { /* treat as no evidence of a broken chain */ }
            return false;
        }

        private static bool IsDemolished(Element element)
        {
            try
            {
                Parameter p = element.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                if (p == null) return false;
                ElementId phase = p.AsElementId();
                // Only a real phase with a positive id counts as demolished. A missing parameter,
                // an invalid id or a read failure all mean not demolished.
                return phase != null && phase != ElementId.InvalidElementId && ValueOf(phase) > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Panel name: the equipment's panel-name parameter, with the element Name as
        /// the fallback.
        /// </summary>
        private static string ResolvePanelName(Element equipment)
        {
            if (equipment == null) return null;

            try
            {
                Parameter p = equipment.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                if (p != null)
                {
                    string name = p.AsString();
                    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                }
            }
            catch { /* no such param — fall through */ }

            try
            {
                // Fallback when the panel-name parameter is absent, blank or throws.
                string itemName = equipment.Name;
                if (!string.IsNullOrWhiteSpace(itemName)) return itemName.Trim();
            }
            catch { }

            return null;
        }

        private static string ReadLoadClassification(ElectricalSystem system)
        {
            return ReadValueString(system, (BuiltInParameter)Bip_ELEC_LOAD_CLASSIFICATION);
        }

        /// <summary>AsValueString preferred (unit-formatted), then raw AsString.</summary>
        private static string ReadValueString(Element element, BuiltInParameter bip)
        {
            if (element == null) return null;
            Parameter p = null;
            try { p = element.get_Parameter(bip); } catch { p = null; }
            if (p == null) return null;

            string s = null;
            // Unit-formatted text is tried first. The raw string covers parameters that have no
            // value string.
            try { s = p.AsValueString(); } catch { s = null; }
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();

            try { s = p.AsString(); } catch { s = null; }
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static int? ReadInteger(Element element, BuiltInParameter bip)
        {
            if (element == null) return null;
            Parameter p = null;
            try { p = element.get_Parameter(bip); } catch { p = null; }
            if (p == null) return null;
            try
            {
                if (p.StorageType != StorageType.Integer) return null;
                int v = p.AsInteger();
                return v > 0 ? (int?)v : null; // 0 means unset
            }
            catch { return null; }
        }

        private static long ValueOf(ElementId id)
        {
            // Null or unreadable ids become 0, which callers treat as "no id".
            try { return id != null ? id.Value : 0; } catch { return 0; }
        }
    }
}
