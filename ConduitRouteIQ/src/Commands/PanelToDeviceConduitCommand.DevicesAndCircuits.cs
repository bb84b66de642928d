/*
 * Supports the panel-to-device conduit command by choosing device categories, seeding circuit
 * detection, reading panel and circuit values, and doing small geometry lookups. Device categories
 * come either from the routing form's flags and index, or from scanning the document for instances
 * fed by given panel names. Circuit detection reads the current selection, resolves a common
 * circuit through CircuitResolutionCore and hands the result to the form. Panel, Supply From and
 * circuit values are read through ParameterMappingService, and the circuit numbers drive segment
 * estimates and phase colors. Token parsing and matching are forwarded to RoutingLogicCore.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConduitRouteIQ.Core;
using ConduitRouteIQ.Core.CircuitRouting;
using ConduitRouteIQ.Services;
using ConduitRouteIQ.Shared;
using ConduitRouteIQ.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConduitRouteIQ.Commands
{
    public partial class PanelToDeviceConduitCommand : IExternalCommand
    {
        // Proximity nearest-neighbor chain: repeatedly take the nearest remaining point to the last one chained.
        private static List<DevPt> NearestNeighbor(XYZ startHostPt, List<DevPt> devPts)
        {
            // Works on a copy, so the caller's list is left unchanged while this one shrinks by
            // one point per pick.
            var remaining = new List<DevPt>(devPts);
            var chained = new List<DevPt>();
            int nearestIdx = -1;
            double nearestDist = double.MaxValue;
            // The first pick is measured from startHostPt; the strict less-than keeps the earliest
            // index on ties. devPts must hold at least one point, or nearestIdx stays -1 and the
            // indexer below throws.
            for (int i = 0; i < remaining.Count; i++)
            {
                double d = startHostPt.DistanceTo(remaining[i].HostPt);
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearestIdx = i;
                }
            }

            var last = remaining[nearestIdx];
            chained.Add(last);
            remaining.RemoveAt(nearestIdx);

            // Each later pick is measured from the last chained point, giving quadratic cost.
            // Example: start (0,0,0) and points at x = 5, 1 and 3 give the chain 1, 3, 5.
            while (remaining.Count > 0)
            {
                nearestIdx = -1;
                nearestDist = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double d = last.HostPt.DistanceTo(remaining[i].HostPt);
                    if (d < nearestDist)
                    {
                        nearestDist = d;
                        nearestIdx = i;
                    }
                }

                last = remaining[nearestIdx];
                chained.Add(last);
                remaining.RemoveAt(nearestIdx);
            }

            return chained;
        }

        private static string CategoryDisplayName(BuiltInCategory cat)
        {
            return SupportedEndpointCategoryCatalog.DisplayName(cat);
        }

        /// <summary>
        /// Builds the default catalog on every call and returns the names of the first definition
        /// whose semantic matches. nativeNames picks NativeNames over CompanySharedNames, and an
        /// empty array is returned when no definition matches.
        /// </summary>
        private static IReadOnlyList<string> GetCatalogNames(ParameterSemantic semantic, bool nativeNames)
        {
            foreach (ParameterMapDefinition candidate in ParameterMappingCatalog.CreateDefault())
            {
                if (candidate.Semantic == semantic)
                {
                    return nativeNames ? candidate.NativeNames : candidate.CompanySharedNames;
                }
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// The checks run in a fixed priority, so the first true flag wins. With both lighting and
        /// mechanical set, lighting devices are returned; with no flag set, electrical fixtures are
        /// returned.
        /// </summary>
        private static BuiltInCategory ResolveDeviceCategory(PanelToDeviceRoutingForm form)
        {
            if (form.UseLightingDevices) return BuiltInCategory.OST_LightingDevices;
            if (form.UseElectricalEquipment) return BuiltInCategory.OST_ElectricalEquipment;
            if (form.UseMechanicalEquipment) return BuiltInCategory.OST_MechanicalEquipment;
            if (form.UsePlumbingEquipment) return BuiltInCategory.OST_PlumbingFixtures;
            return BuiltInCategory.OST_ElectricalFixtures;
        }

        private static BuiltInCategory ResolveEffectiveCategory(PanelToDeviceRoutingForm form)
        {
            int idx = form.EffectiveDeviceCategoryIndex;
            // An in-range index overrides the flags. A negative or too-large index, such as -1,
            // falls back to the flag order in ResolveDeviceCategory.
            if (idx >= 0 && idx < SupportedDeviceCategoriesByIndex.Length)
            {
                return SupportedDeviceCategoriesByIndex[idx];
            }
            return ResolveDeviceCategory(form);
        }

        /// <summary>
        /// Finds which supported categories have at least one instance fed from one of panelNames
        /// and leaves the final choice to DeviceCategoryDetector.Detect. A null document or an
        /// empty name list reports NotDetected without scanning.
        /// </summary>
        private static DeviceCategoryResult ResolvePanelDeviceCategoryFromConnectedDevices(
            Document sourceDoc,
            ParameterMappingService mapping,
            ICollection<string> panelNames)
        {
            if (sourceDoc == null || panelNames == null || panelNames.Count == 0)
            {
                return new DeviceCategoryResult { Outcome = DeviceCategoryOutcome.NotDetected };
            }

            // Names are trimmed, blanks are dropped and matching ignores case under the current
            // culture. Device values are trimmed as well, so " lp1 " and "LP1" match.
            var panels = new HashSet<string>(
                panelNames.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()),
                StringComparer.CurrentCultureIgnoreCase);
            if (panels.Count == 0)
            {
                return new DeviceCategoryResult { Outcome = DeviceCategoryOutcome.NotDetected };
            }

            var foundDisplays = new List<string>();
            foreach (BuiltInCategory cat in SupportedDeviceCategoriesByIndex)
            {
                // Some categories carry their panel in the Supply From mapping instead of the
                // Panel mapping, so the value read depends on the category.
                bool useSupplyFrom = UseSupplyFrom(cat);
                bool found = false;

                try
                {
                    foreach (FamilyInstance fi in new FilteredElementCollector(sourceDoc)
                                 .OfCategory(cat)
                                 .WhereElementIsNotElementType()
                                 .OfClass(typeof(FamilyInstance))
                                 .Cast<FamilyInstance>())
                    {
                        string panel = useSupplyFrom
                            ? SafeGetSupplyFromParam(fi, mapping)
                            : SafeGetPanelParam(fi, mapping);

                        // Only presence matters, so the scan of a category stops at its first
                        // matching instance.
                        if (!string.IsNullOrWhiteSpace(panel) && panels.Contains(panel))
                        {
                            found = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed scan is logged and the category counts as not found, while the
                    // remaining categories are still scanned.
                    RunLogger.Warn("[DeviceCategory] scan of " + cat + " failed: " + ex.Message);
                }

                // The enum name, not the display name, is what the detector receives.
                if (found) foundDisplays.Add(cat.ToString());
            }

            return DeviceCategoryDetector.Detect(foundDisplays);
        }

        /// <summary>
        /// A null result yields a view that carries only AutoDetectEnabled. FoundDisplays is copied
        /// into a new list, and a null source becomes empty.
        /// </summary>
        private static DeviceCategoryView ToDeviceCategoryView(DeviceCategoryResult r, bool autoEnabled)
        {
            var view = new DeviceCategoryView { AutoDetectEnabled = autoEnabled };
            if (r != null)
            {
                view.Outcome = r.Outcome;
                view.DeviceCategoryIndex = r.DeviceCategoryIndex;
                view.DetectedDisplay = r.DetectedDisplay;
                view.FoundDisplays = new List<string>(r.FoundDisplays ?? Array.Empty<string>());
            }
            return view;
        }

        /// <summary>
        /// Always ends with form.SetCircuitDetection, even when the selection cannot be read or
        /// resolution throws. Both of those cases show the "No assigned circuit found." message.
        /// </summary>
        private static void SeedCircuitDetection(UIDocument uidoc, Document hostDoc, PanelToDeviceRoutingForm form)
        {
            // Snapshot the selection (read-only).
            ICollection<ElementId> selectedIds = null;
            try
            {
                selectedIds = uidoc != null && uidoc.Selection != null
                    ? uidoc.Selection.GetElementIds()
                    : null;
            }
            catch
            {
                selectedIds = null;
            }

            // The auto-detect state comes from the class-level _lastAutoDetectCircuit field, not
            // from the form.
            var view = new CircuitDetectionView { AutoDetectEnabled = _lastAutoDetectCircuit };

            try
            {
                if (selectedIds == null || selectedIds.Count == 0)
                {
                    view.Status = CircuitDetectionStatus.None;
                    view.Message = "No assigned circuit found.";
                }
                else
                {
                    var source = new RevitCircuitSource(hostDoc);
                    var longIds = new List<long>();
                    // Element ids are converted to raw long values because the core resolver works
                    // on those and not on Revit ids.
                    foreach (ElementId eid in selectedIds) longIds.Add(eid.Value);

                    IReadOnlyList<EndpointCircuits> endpoints = CircuitResolutionCore.Gather(longIds, source);
                    CircuitResolution resolution = CircuitResolutionCore.ResolveCommonCircuit(endpoints);
                    FillDetectionView(view, resolution);
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("[Circuit] detection failed: " + ex.Message);
                view.Status = CircuitDetectionStatus.None;
                view.Message = "No assigned circuit found.";
            }

            form.SetCircuitDetection(view);
        }

        /// <summary>
        /// Maps a resolution outcome onto the view. Resolved gives a single preselected row, and
        /// Ambiguous lists every candidate with the first one applied to the header fields. Any
        /// outcome other than Resolved or Ambiguous leaves the list empty and sets status None with
        /// a message.
        /// </summary>
        private static void FillDetectionView(CircuitDetectionView view, CircuitResolution resolution)
        {
            switch (resolution.Outcome)
            {
                case ResolutionOutcome.Resolved:
                {
                    CircuitCandidateRow row = ToCandidateRow(resolution.Circuit);
                    view.Candidates.Add(row);
                    view.SelectedIndex = 0;
                    ApplyRowToView(view, row);
                    view.Status = CircuitDetectionStatus.Detected;
                    break;
                }
                case ResolutionOutcome.Ambiguous:
                {
                    foreach (CircuitRef c in resolution.Candidates)
                        view.Candidates.Add(ToCandidateRow(c));
                    // SelectedIndex is set to 0 even when the candidate list is empty, and the
                    // header fields are then left unset.
                    view.SelectedIndex = 0;
                    if (view.Candidates.Count > 0)
                        ApplyRowToView(view, view.Candidates[0]);
                    view.Status = CircuitDetectionStatus.Multiple;
                    break;
                }
                case ResolutionOutcome.NoCommonCircuit:
                {
                    view.Status = CircuitDetectionStatus.None;
                    view.Message = "Selected devices are on different circuits.";
                    break;
                }
                default:
                {
                    view.Status = CircuitDetectionStatus.None;
                    view.Message = "No assigned circuit found.";
                    break;
                }
            }
        }

        /// <summary>
        /// Name and the proposed category fields are left null here. Poles becomes text, or null
        /// when the pole count is unknown.
        /// </summary>
        private static CircuitCandidateRow ToCandidateRow(CircuitRef c)
        {
            return new CircuitCandidateRow
            {
                Identity = c.Identity,
                Panel = c.PanelName,
                CircuitNumber = c.CircuitNumber,
                Name = null,
                SystemType = c.SystemType,
                LoadClassification = c.LoadClassification,
                Voltage = c.Voltage,
                Poles = c.Poles.HasValue ? c.Poles.Value.ToString() : null,
                ProposedCategoryIndex = null,
                ProposedCategoryDisplay = null
            };
        }

        /// <summary>
        /// Only panel, circuit number, system type and load classification reach the header;
        /// voltage and poles stay on the row.
        /// </summary>
        private static void ApplyRowToView(CircuitDetectionView view, CircuitCandidateRow row)
        {
            view.PanelName = row.Panel;
            view.CircuitNumber = row.CircuitNumber;
            view.SystemTypeDisplay = row.SystemType;
            view.LoadClassification = row.LoadClassification;
        }

        internal static bool TokenMatchesCircuit(string token, string deviceLabel)
        {
            return RoutingLogicCore.TokenMatchesCircuit(token, deviceLabel);
        }

        /// <summary>
        /// Returns every placed room instance in the document.
        /// </summary>
        private static List<Room> CollectRooms(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>()
                .ToList();
        }

        // Element center in plan, at the height of the connector nearest to that center in plan.
        private static XYZ GetDeviceAnchorPoint(FamilyInstance fi)
        {
            // A null instance maps to the origin. Otherwise the bounding-box center from BbCenter
            // serves as both the plan position and the fallback.
            if (fi == null) return XYZ.Zero;
            XYZ fallback = BbCenter(fi);
            try
            {
                var mep = fi.MEPModel;
                ConnectorSet cons = mep?.ConnectorManager?.Connectors;
                if (cons == null) return fallback;

                // Connectors are compared by plan distance only, ignoring Z. Example: center
                // (10,4,0) with connectors at (10,4.5,3) and (12,4,1) picks the first one and
                // returns (10,4,3).
                Connector bestConn = null;
                double best = double.MaxValue;
                foreach (Connector c in cons)
                {
                    if (c == null) continue;
                    var o = c.Origin;
                    if (o == null) continue;
                    double dx = o.X - fallback.X;
                    double dy = o.Y - fallback.Y;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d < best)
                    {
                        best = d;
                        bestConn = c;
                    }
                }

                // A missing MEP model, no connectors, or any exception gives the unadjusted
                // fallback point.
                if (bestConn == null || bestConn.Origin == null) return fallback;

                return new XYZ(fallback.X, fallback.Y, bestConn.Origin.Z);
            }
            catch { return fallback; }
        }

        // LocationPoint if available, otherwise the center of the element's bounding box.
        private static XYZ BbCenter(Element e)
        {
            // A LocationPoint wins over the box. The box is taken in model space (null view), and
            // an element with neither gives XYZ.Zero.
            if (e == null) return XYZ.Zero;
            if (e.Location is LocationPoint lp)
            {
                return lp.Point;
            }
            var bb = e.get_BoundingBox(null);
            if (bb == null) return XYZ.Zero;
            return (bb.Min + bb.Max) * 0.5;
        }

        private static Dictionary<string, List<ElementId>> BuildPanelNameMap(
            IList<Element> panels, ParameterMappingService mapping)
        {
            // Several panels can share a name, so each name maps to a list of ids. Lookup ignores
            // case, and elements without a usable name are skipped.
            var map = new Dictionary<string, List<ElementId>>(StringComparer.CurrentCultureIgnoreCase);
            foreach (Element e in panels)
            {
                string name = GetPanelName(e, mapping);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    if (!map.TryGetValue(name, out List<ElementId> list))
                        map.Add(name, list = new List<ElementId>());
                    list.Add(e.Id);
                }
            }
            return map;
        }

        private static string GetPanelName(Element e, ParameterMappingService mapping)
        {
            // The mapped Panel value is preferred, and the element's own name is the fallback; the
            // result may be null.
            string v = SafeGetPanelParam(e, mapping);
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();

            return e?.Name?.Trim();
        }

        // Categories whose panel is read from the Supply From mapping instead of the Panel mapping.
        private static bool UseSupplyFrom(BuiltInCategory cat)
        {
            return SupportedEndpointCategoryCatalog.UsesSupplyFrom(cat);
        }

        private static string SafeGetPanelParam(Element e, ParameterMappingService mapping)
        {
            // Returns the trimmed mapped value, or null when the mapping is null or the value is
            // blank. The two methods below follow the same rule for their own semantic.
            string v = mapping?.GetString(e, ParameterSemantic.Panel);
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();

            return null;
        }

        private static string SafeGetSupplyFromParam(Element e, ParameterMappingService mapping)
        {
            string v = mapping?.GetString(e, ParameterSemantic.SupplyFrom);
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();

            return null;
        }

        private static string SafeGetCircuitParam(Element e, ParameterMappingService mapping)
        {
            string v = mapping?.GetString(e, ParameterSemantic.Circuit);
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();

            return null;
        }

        /// <summary>
        /// Takes the first run of digits in the circuit value. "2,4,6" gives 2 and "L-12A" gives
        /// 12, while no digits or a run too long for int gives null.
        /// </summary>
        private static int? CircuitNum(Element e, ParameterMappingService mapping)
        {
            string v = SafeGetCircuitParam(e, mapping);
            if (string.IsNullOrWhiteSpace(v)) return null;
            var m = Regex.Match(v, @"\d+");
            if (!m.Success) return null;
            if (int.TryParse(m.Value, out int n)) return n;
            return null;
        }

        private static string BuildComment(string panel, string labelOrNull)
        {
            // Two spaces separate the parts, as in "Panel: LP1  Ckts: 1,3"; a blank label leaves
            // only the panel part.
            return string.IsNullOrWhiteSpace(labelOrNull)
                ? "Panel: " + panel
                : "Panel: " + panel + "  Ckts: " + labelOrNull;
        }

        internal static int PhaseForCircuit(int n)
        {
            return RoutingLogicCore.PhaseForCircuit(n);
        }

        /// <summary>
        /// Counts one segment per device plus one link to the previous device while a group stays
        /// open. A group closes after three distinct phases, and it restarts on a repeated phase or
        /// an unknown circuit, which stands alone. Example: phases 1, 2, 3, 1 give 1, 3, 5, then 6.
        /// An empty list still returns 1.
        /// </summary>
        private static int EstimateFullBoatSegments(List<FamilyInstance> ordered, ParameterMappingService mapping)
        {
            int count = 0;
            var phasesSeen = new HashSet<int>();
            FamilyInstance prev = null;

            foreach (FamilyInstance dev in ordered)
            {
                int? circNum = CircuitNum(dev, mapping);
                int phase = circNum.HasValue ? PhaseForCircuit(circNum.Value) : -1;

                if (prev == null || phase < 0 || phasesSeen.Contains(phase) || phasesSeen.Count == 3)
                {
                    phasesSeen.Clear();
                    prev = null;
                }

                if (phase >= 0)
                {
                    phasesSeen.Add(phase);
                }

                count += 1;
                if (prev != null) count += 1;
                prev = dev;

                if (phasesSeen.Count == 3)
                {
                    prev = null;
                    phasesSeen.Clear();
                }
            }

            return Math.Max(count, 1);
        }

        /// <summary>
        /// Looks the parameter up by name and takes its string value first, then its display
        /// string; a blank result gives null.
        /// </summary>
        private static string GetParamString(Element e, string paramName)
        {
            if (string.IsNullOrWhiteSpace(paramName)) return null;
            Parameter p = e.LookupParameter(paramName);
            if (p == null) return null;
            string v = p.AsString();
            if (!string.IsNullOrWhiteSpace(v)) return v;
            v = p.AsValueString();
            if (!string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        // Returns the name of the first Revit room containing point `p`, or null if none/unavailable.
        private static string GetRoomNameAtPoint(XYZ p, List<Room> rooms)
        {
            if (rooms == null || rooms.Count == 0 || p == null) return null;
            // Rooms are tested in list order, so the first room containing the point wins.
            foreach (Room r in rooms)
            {
                try
                {
                    if (r.IsPointInRoom(p)) return r.Name;
                }
                catch
                {
                    // Skip rooms we can't query.
                }
            }
            return null;
        }

        /// <summary>
        /// Writes only to writable string parameters and turns null into an empty string. As with
        /// any Revit parameter write, it must run inside an open transaction.
        /// </summary>
        private static void SetStringParam(Element e, BuiltInParameter bip, string val)
        {
            if (e == null) return;
            Parameter p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                p.Set(val ?? string.Empty);
        }

        /// <summary>
        /// Does nothing when the mapping or the element is null; otherwise the mapping decides
        /// which parameter receives the value.
        /// </summary>
        private static void SetStringParam(Element e, ParameterMappingService mapping, ParameterSemantic semantic, string val)
        {
            if (mapping == null || e == null)
            {
                return;
            }

            mapping.SetString(e, semantic, val);
        }

        private static Color ColorForDevice(Element e, bool use277Palette, ParameterMappingService mapping)
        {
            // Elements without a readable circuit number are drawn black.
            int? circNum = CircuitNum(e, mapping);
            if (circNum == null) return new Color(0, 0, 0);
            return ColorForCircuit(circNum.Value, use277Palette);
        }

        private static Color ColorForCircuit(int n, bool use277Palette)
        {
            // Folds any integer into positions 1 to 6, with the double modulo handling zero and
            // negatives. Example: n = 0 gives ((-1 % 6) + 6) % 6 + 1 = 6, and n = 7 gives 1.
            int phase = ((n - 1) % 6 + 6) % 6 + 1;

            // The standard palette pairs positions 1-2, 3-4 and 5-6 with black, red and blue.
            if (!use277Palette)
            {
                if (phase == 1 || phase == 2) return new Color(0, 0, 0);
                if (phase == 3 || phase == 4) return new Color(255, 0, 0);
                return new Color(0, 0, 255);
            }

            // The 277 palette uses brown, orange and yellow for the same pairs.
            if (phase == 1 || phase == 2) return new Color(165, 42, 42);
            if (phase == 3 || phase == 4) return new Color(255, 165, 0);
            return new Color(255, 255, 0);
        }

        /// <summary>
        /// Picks the level whose elevation is closest to p.Z, keeping the earlier level on ties. p
        /// must be non-null whenever levels is non-empty.
        /// </summary>
        private static Level GetNearestLevel(IList<Level> levels, XYZ p)
        {
            if (levels == null || levels.Count == 0) return null;
            Level best = levels[0];
            double bestDz = Math.Abs(best.Elevation - p.Z);
            foreach (Level lv in levels)
            {
                double dz = Math.Abs(lv.Elevation - p.Z);
                if (dz < bestDz) { bestDz = dz; best = lv; }
            }
            return best;
        }

        private static List<string> ParseGroupNumbers(string token)
        {
            return RoutingLogicCore.ParseGroupNumbers(token);
        }

        internal static List<BoatGroup> ParseBoatGroups(IEnumerable<string> selectedTokens)
        {
            return RoutingLogicCore.ParseBoatGroups(selectedTokens);
        }

        internal static void PartitionByBoatGroups(
            IList<string> orderedDeviceLabels,
            IList<BoatGroup> groups,
            out List<List<int>> groupIndexLists,
            out List<int> ungroupedIndices)
        {
            RoutingLogicCore.PartitionByBoatGroups(orderedDeviceLabels, groups, out groupIndexLists, out ungroupedIndices);
        }

        internal static bool GroupTokenIntersects(string groupToken, string deviceLabel)
        {
            return RoutingLogicCore.GroupTokenIntersects(groupToken, deviceLabel);
        }

        /// <summary>
        /// In full-boat mode, a token containing a comma is treated as a group and matched by
        /// intersection. Any other token goes through the single-circuit match, with a null label
        /// treated as empty.
        /// </summary>
        private static bool TokenMatchesForMode(string token, string deviceLabel, bool fullBoat)
        {
            if (fullBoat && !string.IsNullOrWhiteSpace(token) && token.IndexOf(',') >= 0)
                return GroupTokenIntersects(token, deviceLabel);
            return TokenMatchesCircuit(token, deviceLabel ?? string.Empty);
        }

        /// <summary>
        /// Returns the label stored for this device, or null when there are no usable tokens or
        /// nothing matches.
        /// </summary>
        private static string ComputeCircuitLabelFor(Element el, IEnumerable<string> selectedTokens, bool fullBoat, ParameterMappingService mapping)
        {
            List<string> toks = (selectedTokens ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();
            if (toks.Count == 0) return null;

            string deviceLabel = SafeGetCircuitParam(el, mapping) ?? string.Empty;
            bool anyMulti = toks.Any(t => t.Contains(","));

            // When full-boat mode has any comma token, only comma tokens are considered. The first
            // one that intersects the device label is returned as its parsed numbers in brackets,
            // for example "[1,3,5]".
            if (fullBoat && anyMulti)
            {
                foreach (string tok in toks)
                {
                    if (tok.IndexOf(',') < 0) continue;
                    var nums = ParseGroupNumbers(tok);
                    if (nums.Count > 0 && GroupTokenIntersects(tok, deviceLabel))
                        return "[" + string.Join(",", nums) + "]";
                }
                return null;
            }

            // Otherwise a token must equal the device label exactly, ignoring case after trimming,
            // and the trimmed label is returned.
            if (!string.IsNullOrWhiteSpace(deviceLabel) &&
                toks.Any(t => string.Equals(t.Trim(), deviceLabel.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                return deviceLabel.Trim();

            return null;
        }

        /// <summary>
        /// Returns the connector closest to point among those within tol, or null when none is that
        /// close or the curve has no connectors.
        /// </summary>
        private static Connector FindConnectorAt(MEPCurve curve, XYZ point, double tol)
        {
            if (curve == null || point == null) return null;
            Connector best = null;
            double bestDist = double.MaxValue;

            ConnectorSet cons = curve.ConnectorManager?.Connectors;
            if (cons == null) return null;

            foreach (Connector c in cons)
            {
                if (c == null) continue;
                var o = c.Origin;
                double d = o.DistanceTo(point);
                if (d < bestDist && d <= tol)
                {
                    bestDist = d;
                    best = c;
                }
            }

            return best;
        }
    }
}
