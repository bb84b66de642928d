/*
 * Gathers electrical panels, and the devices that name them, from the host model and its loaded
 * links, with every point mapped into host coordinates. ResolveSources builds the
 * RelationshipSource list that GetPanels and GetDevicesByPanel take one at a time. Both of those
 * read parameters through the same ParameterMappingService. Panels are grouped by name and devices
 * are bucketed by the panel value they carry. Both use case-insensitive comparison, so device
 * buckets can be matched against panel names. Errors on a single link or element are caught, and
 * that item is skipped.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Shared;

namespace ConduitRouteIQ.Services
{
    public sealed class PanelDeviceRelationshipService
    {
        /// <summary>
        /// One document to scan. The host has an identity transform and a null LinkName. A loaded
        /// link has its total transform into host coordinates.
        /// </summary>
        public sealed class RelationshipSource
        {
            public Document SourceDoc;
            public Transform LinkToHost;
            public string LinkName;
        }

        /// <summary>
        /// One entry per distinct panel name within a source. ElementIdValues gathers every
        /// equipment element sharing that name. The location comes from the first of those elements
        /// that yields a point.
        /// </summary>
        public sealed class PanelRelation
        {
            public string Name;
            public string SourceLinkName;
            public bool HasLocation;
            public double X;
            public double Y;
            public double Z;
            public readonly List<long> ElementIdValues = new List<long>();
        }

        /// <summary>
        /// RejectionReason stays null only for a device that has both a panel value and a
        /// host-space location. A missing panel value is reported in preference to a missing
        /// location.
        /// </summary>
        public sealed class DeviceRelation
        {
            public long ElementIdValue;
            public string DeviceName;
            public string PanelValue;
            public string CircuitNumber;
            public string SourceLinkName;
            public bool HasLocation;
            public double X;
            public double Y;
            public double Z;
            public string MatchMethod;
            public string RejectionReason;
        }

        /// <summary>
        /// Used by GetDevicesByPanel when no categories are passed. Equipment is included, so
        /// panels themselves can also appear as devices.
        /// </summary>
        public static readonly BuiltInCategory[] DefaultDeviceCategories =
        {
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment,
        };

        private readonly ParameterMappingService _mapping;

        public PanelDeviceRelationshipService(ParameterMappingService mapping)
        {
            // A null mapping falls back to a service in CompanyShared mode built from the default
            // catalog.
            _mapping = mapping ?? new ParameterMappingService(ParameterMapMode.CompanyShared);
        }

        public List<RelationshipSource> ResolveSources(Document hostDoc, bool includeHost, bool includeLinks)
        {
            var sources = new List<RelationshipSource>();
            if (hostDoc == null) return sources;

            if (includeHost)
            {
                sources.Add(new RelationshipSource
                {
                    SourceDoc = hostDoc,
                    LinkToHost = Transform.Identity,
                    LinkName = null,
                });
            }

            if (!includeLinks) return sources;

            // Links are deduplicated by document title, ignoring case. When one model is placed
            // several times, only the first instance and its transform are kept.
            var seenTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                var links = new FilteredElementCollector(hostDoc)
                    .OfClass(typeof(RevitLinkInstance))
                    .WhereElementIsNotElementType();

                foreach (var le in links)
                {
                    var link = le as RevitLinkInstance;
                    if (link == null) continue;

                    try
                    {
                        var linkDoc = link.GetLinkDocument();
                        // Unloaded links have no document and are skipped.
                        if (linkDoc == null) continue;

                        // If the title cannot be read, the link instance's name is used instead.
                        var title = SafeTitle(linkDoc) ?? SafeName(link);
                        if (!seenTitles.Add(title)) continue;

                        sources.Add(new RelationshipSource
                        {
                            SourceDoc = linkDoc,
                            LinkToHost = SafeTransform(link),
                            LinkName = SafeName(link),
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failing link is logged and skipped, and the loop continues with the
                        // rest.
                        RunLogger.Warn("RelationshipService: link skipped. " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the enumeration itself fails, the sources gathered so far are still returned,
                // possibly just the host.
                RunLogger.Warn("RelationshipService: link enumeration failed. " + ex.Message);
            }

            return sources;
        }

        public List<PanelRelation> GetPanels(RelationshipSource source)
        {
            // Names are merged ignoring case, so "LP-1" and "lp-1" become one PanelRelation.
            var dict = new Dictionary<string, PanelRelation>(StringComparer.CurrentCultureIgnoreCase);
            if (source == null || source.SourceDoc == null)
                return new List<PanelRelation>(dict.Values);

            var panels = new FilteredElementCollector(source.SourceDoc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType();

            foreach (var e in panels)
            {
                try
                {
                    var name = ResolvePanelName(e);
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    PanelRelation p;
                    if (!dict.TryGetValue(name, out p))
                    {
                        p = new PanelRelation { Name = name, SourceLinkName = source.LinkName };
                        dict[name] = p;
                    }
                    p.ElementIdValues.Add(ValueOf(e.Id));

                    // The first usable location wins. Later elements with the same name only add
                    // their ids.
                    if (!p.HasLocation)
                    {
                        // The panel position is the bounding-box centre, or the location point,
                        // mapped into host coordinates.
                        var host = ToHost(BbCenter(e), source.LinkToHost);
                        if (host != null)
                        {
                            p.HasLocation = true;
                            p.X = host.X; p.Y = host.Y; p.Z = host.Z;
                        }
                    }
                }
                catch { /* skip */ }
            }

            var list = new List<PanelRelation>(dict.Values);
            // The result is ordered by name in the current culture, ignoring case.
            list.Sort(delegate(PanelRelation a, PanelRelation b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        public Dictionary<string, List<DeviceRelation>> GetDevicesByPanel(
            RelationshipSource source,
            IList<BuiltInCategory> deviceCategories)
        {
            // Keys use the same case-insensitive comparison as panel names, so a device's
            // PanelValue can be looked up directly against PanelRelation.Name.
            var dict = new Dictionary<string, List<DeviceRelation>>(StringComparer.CurrentCultureIgnoreCase);
            if (source == null || source.SourceDoc == null) return dict;
            if (deviceCategories == null || deviceCategories.Count == 0)
                deviceCategories = DefaultDeviceCategories;

            foreach (var cat in deviceCategories)
            {
                // Categories flagged by the catalog are read through the Supply From semantic and
                // all others through Panel. The label records which one was used on each device.
                var useSupplyFrom = UseSupplyFrom(cat);
                var semantic = useSupplyFrom ? ParameterSemantic.SupplyFrom : ParameterSemantic.Panel;
                var fieldLabel = useSupplyFrom ? "Supply From" : "Panel";
                var matchMethod = "RouteConduit parameter match (" + fieldLabel + ")";

                FilteredElementCollector col;
                try
                {
                    col = new FilteredElementCollector(source.SourceDoc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType();
                    // Adds a class filter to the same collector, so only family instances of the
                    // category are enumerated.
                    col.OfClass(typeof(FamilyInstance));
                }
                catch { continue; }

                foreach (var fe in col)
                {
                    var fi = fe as FamilyInstance;
                    if (fi == null) continue;

                    try
                    {
                        // A missing value becomes an empty string rather than null, so it can
                        // still serve as a dictionary key.
                        var panel = (_mapping.GetString(fi, semantic) ?? string.Empty).Trim();

                        var dev = new DeviceRelation
                        {
                            ElementIdValue = ValueOf(fi.Id),
                            DeviceName = SafeName(fi),
                            PanelValue = panel,
                            CircuitNumber = TrimOrNull(_mapping.GetString(fi, ParameterSemantic.Circuit)),
                            SourceLinkName = source.LinkName,
                            MatchMethod = matchMethod,
                        };

                        // Devices without a panel value are kept, under the empty-string key, and
                        // marked with a rejection reason.
                        if (panel.Length == 0)
                            dev.RejectionReason = "No readable " + fieldLabel + " value";

                        var raw = GetDeviceAnchorPoint(fi);
                        var host = ToHost(raw, source.LinkToHost);
                        if (host != null)
                        {
                            dev.HasLocation = true;
                            dev.X = host.X; dev.Y = host.Y; dev.Z = host.Z;
                        }
                        else if (dev.RejectionReason == null)
                        {
                            dev.RejectionReason = "No usable location";
                        }

                        List<DeviceRelation> bucket;
                        // Every device that gets this far, rejected or not, is added to exactly
                        // one bucket, keyed by its trimmed panel value.
                        if (!dict.TryGetValue(panel, out bucket))
                        {
                            bucket = new List<DeviceRelation>();
                            dict[panel] = bucket;
                        }
                        bucket.Add(dev);
                    }
                    catch { /* skip device */ }
                }
            }
            return dict;
        }

        public string ResolvePanelName(Element equipment)
        {
            if (equipment == null) return null;

            // The mapped Panel parameter wins. The element's own name is only a fallback, and null
            // means neither is usable.
            var panel = _mapping.GetString(equipment, ParameterSemantic.Panel);
            if (!string.IsNullOrWhiteSpace(panel)) return panel.Trim();

            try
            {
                var n = equipment.Name;
                return string.IsNullOrWhiteSpace(n) ? null : n.Trim();
            }
            catch { return null; }
        }

        public static bool UseSupplyFrom(BuiltInCategory category)
        {
            return SupportedEndpointCategoryCatalog.UsesSupplyFrom(category);
        }

        public static XYZ GetDeviceAnchorPoint(FamilyInstance instance)
        {
            if (instance == null) return null;

            // The plan position is the bounding-box centre. At most the height is taken from a
            // connector.
            var bbCenter = BbCenter(instance);

            try
            {
                var connectorManager = instance.MEPModel != null ? instance.MEPModel.ConnectorManager : null;
                var set = connectorManager != null ? connectorManager.Connectors : null;
                // With no connector set, or no centre, the centre is returned as it is, which may
                // be null.
                if (set == null || bbCenter == null) return bbCenter;

                Connector best = null;
                double bestDist = double.MaxValue;

                foreach (var o in set)
                {
                    var c = o as Connector;
                    if (c == null) continue;

                    XYZ origin = null;
                    try { origin = c.Origin; } catch { origin = null; }
                    if (origin == null) continue;

                    var dx = origin.X - bbCenter.X;
                    var dy = origin.Y - bbCenter.Y;
                    // Uses the squared plan distance, so height is ignored when picking the
                    // connector.
                    var dist = dx * dx + dy * dy;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = c;
                    }
                }

                if (best != null)
                {
                    var p = best.Origin;
                    // Example: centre (10,5,4) with connectors at (10.2,5,3) and (12,5,6). The
                    // squared distances are 0.04 and 4, so the result is (10,5,3).
                    if (p != null) return new XYZ(bbCenter.X, bbCenter.Y, p.Z);
                }
            }
            catch { }

            return bbCenter;
        }

        public static XYZ BbCenter(Element e)
        {
            try
            {
                // Passing null asks for the model bounding box rather than a view-specific one.
                var bb = e.get_BoundingBox(null);
                if (bb != null && bb.Min != null && bb.Max != null)
                    return (bb.Min + bb.Max) * 0.5;

                var lp = e.Location as LocationPoint;
                // Elements without a box fall back to their location point. Anything else yields
                // null.
                if (lp != null) return lp.Point;
            }
            catch { }
            return null;
        }

        public static XYZ ToHost(XYZ point, Transform linkToHost)
        {
            if (point == null) return null;
            try
            {
                // Points from the host, or with no transform, are returned unchanged. A transform
                // that throws also leaves the point untransformed.
                if (linkToHost == null || linkToHost.IsIdentity) return point;
                return linkToHost.OfPoint(point);
            }
            catch { return point; }
        }

        private static Transform SafeTransform(RevitLinkInstance link)
        {
            try
            {
                var t = link.GetTotalTransform();
                // The identity fallback treats link coordinates as host coordinates.
                return t != null ? t : Transform.Identity;
            }
            catch { return Transform.Identity; }
        }

        private static string TrimOrNull(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static string SafeName(Element e)
        {
            try
            {
                var n = e.Name;
                // Blank or unreadable names become "Element " followed by the id value, e.g.
                // "Element 12345".
                return string.IsNullOrWhiteSpace(n) ? ("Element " + ValueOf(e.Id)) : n;
            }
            catch { return "Element " + ValueOf(e.Id); }
        }

        private static string SafeTitle(Document doc)
        {
            try { return doc.Title; } catch { return null; }
        }

        private static long ValueOf(ElementId id)
        {
            // Null or unreadable ids give 0.
            try { return id != null ? id.Value : 0L; }
            catch { return 0L; }
        }
    }
}
