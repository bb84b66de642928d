/*
 * Collects conduit, conduit-fitting and fabrication-containment segments from a Revit document,
 * and optionally from its loaded linked models, as ConduitSegmentInfo records for the later length
 * calculation. Collect walks the host first, then each distinct linked document, and feeds every
 * candidate element through TryAddElement. TryAddElement applies the category, phase and duplicate
 * checks, reads a length and size, and for straight conduit records endpoints. Elements that
 * cannot be measured become "Missing geometry" QA findings instead of being dropped silently. The
 * only mutable state is _linkTransform, which CollectFromLinks sets around each link's pass so
 * that TryAddElement can move linked endpoints into host coordinates.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.Shared;

namespace ConduitRouteIQ.Core.LengthReporting
{
    /// <summary>
    /// Pulls raw conduit/fitting/fabrication data from the host model and, when the
    /// user opted in, from every loaded linked model.
    /// Collection-time filters (view mode, selection, demolished phases) live here so the
    /// downstream calculation/aggregation layers stay pure.
    /// </summary>
    public sealed class PhysicalLengthCalculator
    {
        /// <summary>
        /// Resolves the panel and circuit values written onto each segment and onto QA findings.
        /// </summary>
        private readonly ParameterMappingService _mapping;
        /// <summary>
        /// Holds the current link's total transform only while that link is being collected; it is
        /// null during the host pass, so host endpoints are never transformed.
        /// </summary>
        private Transform _linkTransform;

        /// <summary>
        /// A null mapping service falls back to a default CompanyShared mapping, so _mapping is
        /// never null afterwards.
        /// </summary>
        public PhysicalLengthCalculator(ParameterMappingService mapping)
        {
            _mapping = mapping ?? new ParameterMappingService(ParameterMapMode.CompanyShared);
        }

        public List<ConduitSegmentInfo> Collect(Document doc,
                                                LengthReportOptions options,
                                                ICollection<ElementId> selectionIds,
                                                ElementId activeViewId,
                                                List<QaFinding> qaSink)
        {
            // A null document or null options yields an empty list rather than an exception.
            var segments = new List<ConduitSegmentInfo>();
            if (doc == null || options == null) return segments;
            // With no sink supplied, findings go to a throwaway list, so the caller never sees
            // them.
            if (qaSink == null) qaSink = new List<QaFinding>();

            // Element ids are unique only within one document, so this set covers the host alone;
            // each link gets its own set in CollectFromLinks.
            var visited = new HashSet<long>();
            CollectFromDocument(doc, options, selectionIds, activeViewId, segments, visited, qaSink, false, null);

            // Link collection runs after the host pass and ignores the selection and view scope.
            if (options.IncludeLinkedModels)
            {
                CollectFromLinks(doc, options, segments, qaSink);
            }

            return segments;
        }

        // ---- host (and loaded link) collection ----------------------------------------

        private void CollectFromDocument(Document doc,
                                         LengthReportOptions options,
                                         ICollection<ElementId> selectionIds,
                                         ElementId activeViewId,
                                         List<ConduitSegmentInfo> segments,
                                         HashSet<long> visited,
                                         List<QaFinding> qaSink,
                                         bool fromLink,
                                         string linkName)
        {
            // Selection scope applies only to the host and bypasses the category collector.
            // TryAddElement therefore repeats the category checks for hand-picked elements.
            if (!fromLink && options.Scope == LengthReportScope.CurrentSelection)
            {
                if (selectionIds != null)
                {
                    foreach (ElementId id in selectionIds)
                    {
                        Element e = SafeGetElement(doc, id);
                        if (e != null) TryAddElement(e, options, segments, visited, qaSink, fromLink, linkName);
                    }
                }
                // Returns even when selectionIds is null, so an empty selection collects nothing
                // from the host rather than the whole model.
                return;
            }

            // View scoping is skipped for links and when no view id is given; both cases fall
            // through to a whole-document collector.
            bool useViewScope = !fromLink && options.Scope == LengthReportScope.ActiveView
                                && activeViewId != null;

            // Conduit is always collected; fittings and fabrication parts are added only when
            // their options are on, matching the checks in TryAddElement.
            var categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Conduit
            };
            if (options.IncludeFittings) categories.Add(BuiltInCategory.OST_ConduitFitting);
            if (options.IncludeFabricationParts) categories.Add(BuiltInCategory.OST_FabricationContainment);

            FilteredElementCollector collector = useViewScope
                ? new FilteredElementCollector(doc, activeViewId)
                : new FilteredElementCollector(doc);

            collector.WherePasses(new ElementMulticategoryFilter(categories))
                     .WhereElementIsNotElementType();

            foreach (Element e in collector)
            {
                TryAddElement(e, options, segments, visited, qaSink, fromLink, linkName);
            }
        }

        /// <summary>
        /// Visits every link instance in the host. It records a QA finding for each unloaded link
        /// and collects each loaded linked document at most once.
        /// </summary>
        private void CollectFromLinks(Document hostDoc,
                                      LengthReportOptions options,
                                      List<ConduitSegmentInfo> segments,
                                      List<QaFinding> qaSink)
        {
            var links = new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance))
                .WhereElementIsNotElementType();

            // Keyed by path (or title) rather than by instance, so a model linked several times is
            // counted once, using the first instance's transform.
            var seenLinkedDocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element le in links)
            {
                var link = le as RevitLinkInstance;
                if (link == null) continue;

                Document linkDoc = null;
                try { linkDoc = link.GetLinkDocument(); }
                catch (Exception ex) { RunLogger.Warn("LengthIQ: link document read failed. " + ex.Message); }

                // The instance name labels QA messages and segments. It is also the last-resort
                // dedupe key when the document has neither path nor title.
                string name = SafeName(link);
                if (linkDoc == null)
                {
                    // Unloaded link -- conduit inside it cannot be read. Flag, don't guess.
                    qaSink.Add(new QaFinding("Missing geometry", null, null, ValueOf(link.Id),
                        "Linked model \"" + name + "\" is unloaded; its conduit was skipped."));
                    continue;
                }

                string key = linkDoc.PathName;
                if (string.IsNullOrEmpty(key)) key = linkDoc.Title;
                if (!seenLinkedDocs.Add(key ?? name)) continue;

                // A fresh visited set per linked document stops ids from one document from
                // suppressing equal ids in another.
                var linkVisited = new HashSet<long>();
                try
                {
                    // Set before collecting so TryAddElement can map this link's conduit endpoints
                    // into host coordinates.
                    _linkTransform = link.GetTotalTransform();
                    CollectFromDocument(linkDoc, options, null, null, segments, linkVisited, qaSink, true, name);
                }
                catch (Exception ex)
                {
                    // A failure in one link is logged and the loop moves on to the next link;
                    // segments already added from that link stay in the list.
                    RunLogger.Issue("LengthIQ: failed reading link \"" + name + "\".", ex);
                }
                finally
                {
                    // Cleared in finally so a later host-side call never applies a stale link
                    // transform.
                    _linkTransform = null;
                }
            }
        }

        // ---- per-element read ----------------------------------------------------------

        private void TryAddElement(Element e,
                                   LengthReportOptions options,
                                   List<ConduitSegmentInfo> segments,
                                   HashSet<long> visited,
                                   List<QaFinding> qaSink,
                                   bool fromLink,
                                   string linkName)
        {
            try
            {
                if (e == null || e.Category == null) return;
                long value = ValueOf(e.Id);
                // Duplicate guard: an element reached twice, for example listed twice in a
                // selection, is added once.
                if (!visited.Add(value)) return;

                // An unreadable category gives 0, which matches none of the three categories, so
                // the element is skipped.
                int catId = SafeCategoryId(e);
                bool isConduit = catId == (int)BuiltInCategory.OST_Conduit;
                bool isFitting = catId == (int)BuiltInCategory.OST_ConduitFitting;
                bool isFabrication = catId == (int)BuiltInCategory.OST_FabricationContainment;
                if (!isConduit && !isFitting && !isFabrication) return;
                if (isFitting && !options.IncludeFittings) return;
                if (isFabrication && !options.IncludeFabricationParts) return;
                // Phase rejection happens before any length read, so excluded elements produce no
                // QA finding.
                if (!PassesPhaseFilter(e, options)) return;

                double length;
                string size;
                // A failed length read for an accepted element is reported with whatever panel and
                // circuit values the mapping can still read from it.
                if (!TryGetLength(e, isConduit, isFitting, isFabrication, out length, out size))
                {
                    qaSink.Add(new QaFinding("Missing geometry",
                        _mapping.GetString(e, ParameterSemantic.Panel),
                        _mapping.GetString(e, ParameterSemantic.Circuit),
                        value, "Length could not be read for element " + value
                               + (fromLink ? " in link \"" + linkName + "\"" : "") + "."));
                    return;
                }
                if (length <= 0d) return;

                var info = new ConduitSegmentInfo
                {
                    ElementIdValue = value,
                    PanelName = _mapping.GetString(e, ParameterSemantic.Panel),
                    CircuitNumber = _mapping.GetString(e, ParameterSemantic.Circuit),
                    TypeName = ResolveTypeName(e),
                    SizeDisplay = size,
                    LengthFt = length,
                    IsFitting = isFitting,
                    IsFabrication = isFabrication,
                    FromLinkedModel = fromLink,
                    LinkName = linkName,
                    InNonPrimaryDesignOption = IsInNonPrimaryDesignOption(e)
                };

                // Only straight conduit carries endpoints; fittings and fabrication parts keep
                // HasEndpoints false and rely on proximity downstream.
                if (isConduit)
                {
                    try
                    {
                        var lc = e.Location as LocationCurve;
                        Curve crv = lc != null ? lc.Curve : null;
                        if (crv != null)
                        {
                            XYZ a = crv.GetEndPoint(0);
                            XYZ b = crv.GetEndPoint(1);
                            if (a != null && b != null)
                            {
                                // Link geometry is in the linked model's coordinates; the total
                                // transform moves both ends into host space so they line up with
                                // host panels and devices.
                                if (fromLink && _linkTransform != null)
                                {
                                    a = _linkTransform.OfPoint(a);
                                    b = _linkTransform.OfPoint(b);
                                }
                                info.HasEndpoints = true;
                                info.StartX = a.X; info.StartY = a.Y; info.StartZ = a.Z;
                                info.EndX = b.X; info.EndY = b.Y; info.EndZ = b.Z;
                            }
                        }
                    }
                    catch { /* no endpoint geometry -- proximity only, fine */ }
                }

                segments.Add(info);
            }
            catch (Exception ex)
            {
                // Any other failure drops just this element after logging, so one bad element
                // cannot stop the collection.
                RunLogger.Warn("LengthIQ: element skipped. " + ex.Message);
            }
        }

        // Works on host AND link documents.
        private static bool IsInNonPrimaryDesignOption(Element e)
        {
            // An element outside any design option counts as main model (false), and so does one
            // whose option cannot be read.
            try
            {
                DesignOption option = e.DesignOption;
                return option != null && !option.IsPrimary;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only with a positive length. Values are Revit internal units, which are
        /// feet, and sizeDisplay stays null when no size is found.
        /// </summary>
        private static bool TryGetLength(Element e, bool isConduit, bool isFitting, bool isFabrication,
                                         out double lengthFt, out string sizeDisplay)
        {
            lengthFt = 0d;
            sizeDisplay = null;

            if (isConduit)
            {
                var lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    try { lengthFt = lc.Curve.Length; }
                    catch { lengthFt = 0d; }
                }
                // A missing or zero curve length falls back to the built-in curve length
                // parameter.
                if (lengthFt <= 0d)
                {
                    Parameter p = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (p != null && p.HasValue) lengthFt = p.AsDouble();
                }
                Parameter size = e.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                // AsValueString gives the diameter formatted in the project's display units, not a
                // raw number.
                if (size != null && size.HasValue) sizeDisplay = size.AsValueString();
                return lengthFt > 0d;
            }

            if (isFabrication)
            {
                var part = e as FabricationPart;
                if (part != null)
                {
                    // CenterlineLength is the confirmed accessor on this API version.
                    try { lengthFt = part.CenterlineLength; }
                    catch { lengthFt = 0d; }
                }
                // Fallback chain for fabrication parts: centerline length, then the built-in part
                // length parameter, then a "Length" parameter by name, each accepted only if it is
                // a double.
                if (lengthFt <= 0d)
                {
                    Parameter p = e.get_Parameter(BuiltInParameter.FABRICATION_PART_LENGTH);
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                        lengthFt = p.AsDouble();
                }
                if (lengthFt <= 0d)
                {
                    Parameter p = e.LookupParameter("Length");
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                        lengthFt = p.AsDouble();
                }
                Parameter size = e.LookupParameter("Size");
                // The text value is preferred; the formatted value is used when "Size" is not
                // stored as text.
                if (size != null && size.HasValue) sizeDisplay = size.AsString() ?? size.AsValueString();
                return lengthFt > 0d;
            }

            if (isFitting)
            {
                // Approximate the fitting's own length from its conduit connectors.
                lengthFt = ApproximateFittingLength(e);
                // For fittings the family type name serves as the size label.
                var fi = e as FamilyInstance;
                sizeDisplay = fi != null && fi.Symbol != null ? SafeName(fi.Symbol) : null;
                return lengthFt > 0d;
            }

            return false;
        }

        // With a placement point, the fitting length is the sum of the distances from that
        // point to each conduit connector (the path through the fitting body). Without one,
        // the widest connector-to-connector distance is used.
        private static double ApproximateFittingLength(Element e)
        {
            // Non-family elements, or elements without an MEP model or readable connectors, give
            // 0, which becomes a "Missing geometry" finding upstream.
            var fi = e as FamilyInstance;
            if (fi == null || fi.MEPModel == null) return 0d;

            ConnectorManager cm = null;
            try { cm = fi.MEPModel.ConnectorManager; }
            catch { cm = null; }
            if (cm == null || cm.Connectors == null) return 0d;

            var points = new List<XYZ>();
            foreach (object conn in cm.Connectors)
            {
                var c = conn as Connector;
                if (c == null) continue;
                try
                {
                    // Only conduit/cable-tray domain connectors count, so connectors of other
                    // domains do not stretch the estimate.
                    if (c.Domain != Domain.DomainCableTrayConduit) continue;
                    if (c.Origin != null) points.Add(c.Origin);
                }
                catch { /* unreadable connector -- skip */ }
            }
            // Fewer than two conduit connectors leave no path through the fitting, so the length
            // is 0.
            if (points.Count < 2) return 0d;

            XYZ anchor = null;
            var lp = e.Location as LocationPoint;
            if (lp != null)
            {
                try { anchor = lp.Point; }
                catch { anchor = null; }
            }

            // Example: an elbow placed at its bend with connectors 0.5 ft and 0.5 ft away gives
            // 1.0 ft, the path along both legs.
            if (anchor != null)
            {
                double total = 0d;
                foreach (XYZ p in points)
                {
                    total += anchor.DistanceTo(p);
                }
                return total;
            }

            // Example: connectors with pairwise distances 1.0, 1.2 and 0.7 ft give 1.2 ft, the
            // widest span.
            double widest = 0d;
            for (int i = 0; i < points.Count; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    double d = points[i].DistanceTo(points[j]);
                    if (d > widest) widest = d;
                }
            }
            return widest;
        }

        // ---- filters -------------------------------------------------------------------

        private static bool PassesPhaseFilter(Element e, LengthReportOptions options)
        {
            // An exception anywhere in the phase checks leaves the element included.
            try
            {
                if (options.ExcludeDemolished)
                {
                    Parameter demo = e.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                    if (demo != null && demo.HasValue)
                    {
                        ElementId phaseId = demo.AsElementId();
                        // Any valid demolished phase excludes the element, whichever phase it is.
                        if (phaseId != null && phaseId != ElementId.InvalidElementId) return false;
                    }
                }
                // When a phase name is set, only elements whose created phase has that name pass;
                // a missing or unreadable created phase excludes the element.
                if (!string.IsNullOrWhiteSpace(options.PhaseName))
                {
                    Parameter created = e.get_Parameter(BuiltInParameter.PHASE_CREATED);
                    if (created == null || !created.HasValue) return false;
                    ElementId phaseId = created.AsElementId();
                    if (phaseId == null || phaseId == ElementId.InvalidElementId) return false;
                    Element phase = e.Document != null ? e.Document.GetElement(phaseId) : null;
                    // Compared after trimming the option, ignoring case under the current culture;
                    // an unnamed phase compares as null and fails.
                    return string.Equals(phase != null ? SafeName(phase) : null,
                                         options.PhaseName.Trim(),
                                         StringComparison.CurrentCultureIgnoreCase);
                }
            }
            catch { /* phases unavailable -- do not exclude */ }
            return true;
        }

        // ---- helpers -------------------------------------------------------------------

        private static string ResolveTypeName(Element e)
        {
            try
            {
                // Conduit and other elements are named by their type element, family instances by
                // their symbol; the element's own name is the last fallback.
                if (e is Conduit)
                {
                    Element type = e.Document != null ? e.Document.GetElement(e.GetTypeId()) : null;
                    if (type != null) return SafeName(type);
                }
                var familyInstance = e as FamilyInstance;
                if (familyInstance != null && familyInstance.Symbol != null)
                    return SafeName(familyInstance.Symbol);
                Element t = e.Document != null ? e.Document.GetElement(e.GetTypeId()) : null;
                if (t != null) return SafeName(t);
            }
            catch { /* fall back to the element's own name below */ }
            return e == null ? null : SafeName(e);
        }

        private static int SafeCategoryId(Element e)
        {
            // The long id value is narrowed to int to compare with BuiltInCategory values, which
            // are negative integers in that range.
            try { return (int)ValueOf(e.Category.Id); }
            catch { return 0; }
        }

        private static Element SafeGetElement(Document doc, ElementId id)
        {
            try { return doc.GetElement(id); }
            catch { return null; }
        }

        private static string SafeName(Element e)
        {
            try { return e.Name; }
            catch { return null; }
        }

        /// <summary>
        /// A null or unreadable id maps to 0, the same value QaFinding uses for "not
        /// element-specific".
        /// </summary>
        private static long ValueOf(ElementId id)
        {
            try { return id != null ? id.Value : 0L; }
            catch { return 0L; }
        }
    }
}
