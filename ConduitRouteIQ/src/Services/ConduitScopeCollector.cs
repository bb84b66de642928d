using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Services;

/// <summary>
/// Collector for the Revit environment context.
///
/// Answers one question for the current view (plan or 3D) of the host
/// project document and of its linked models: "which conduits are visible
/// right now".
///
/// CONTRACTS:
///   * Host conduits are collected BY THE ACTIVE VIEW ID. A collector without
///     the view parameter captures the whole project and feeds the resolver
///     routes it should exclude.
///   * Linked-model conduits are collected per link against the active host
///     view, skipped when the link is hidden in that view, and then FILTERED
///     by the view's own spatial extent (crop box, section box, plan view
///     range) compared in HOST coordinates. A conduit cut out of the view is
///     not "in the current view" and must not be treated as an obstruction.
///   * The full in-model link population is available SEPARATELY as a
///     cross-reference count.
/// </summary>
public static class ConduitScopeCollector
{
    /// <summary>Diagnostics for the link-in-view collection (audit, not routing).</summary>
    public sealed class LinkInViewResult
    {
        public List<Conduit> Conduits = new List<Conduit>();
        public int AllInLinkedModel;
        public int CollectorReturned;
        public int AfterCropSectionBox;
        public int AfterViewRange;
        public string LinkLabel;
        public bool LinkHidden;
    }

    /// <summary>All loaded Revit links in the host document.</summary>
    public static List<RevitLinkInstance> LoadedLinks(Document host)
    {
        var result = new List<RevitLinkInstance>();
        if (host == null) return result;
        try
        {
            foreach (RevitLinkInstance link in new FilteredElementCollector(host)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linkedDoc = null;
                // GetLinkDocument can throw. A failure is treated like an unloaded link, and the
                // instance is left out.
                try { linkedDoc = link.GetLinkDocument(); } catch { }
                if (linkedDoc != null) result.Add(link);   // unloaded links have no document
            }
        }
        catch (Exception ex) { RunLogger.Warn("LoadedLinks failed: " + ex.Message); }
        return result;
    }

    /// <summary>Host-document conduits visible in a specific host view.</summary>
    public static List<Conduit> HostConduitsInView(Document doc, View view)
    {
        var result = new List<Conduit>();
        if (doc == null || view == null) return result;
        try
        {
            result.AddRange(new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Conduit)).WhereElementIsNotElementType().Cast<Conduit>());
        }
        catch (Exception ex) { RunLogger.Warn("HostConduitsInView failed: " + ex.Message); }
        return result;
    }

    /// <summary>Project-wide host conduits (collect-everything-with-labels only).</summary>
    public static List<Conduit> ConduitsInProject(Document doc)
    {
        var result = new List<Conduit>();
        if (doc == null) return result;
        try
        {
            result.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(Conduit)).WhereElementIsNotElementType().Cast<Conduit>());
        }
        catch (Exception ex) { RunLogger.Warn("ConduitsInProject failed: " + ex.Message); }
        return result;
    }

    /// <summary>
    /// All conduits physically present INSIDE the linked model (cross-reference
    /// population, reported but NOT routed around).
    /// </summary>
    public static List<Conduit> LinkConduitsAllInModel(Document linkedDoc)
    {
        return ConduitsInProject(linkedDoc);
    }

    /// <summary>
    /// Conduits of a link VISIBLE IN THE ACTIVE HOST VIEW. Collected with the
    /// host-view / link overload; if that overload fails, every conduit of the
    /// linked model is taken instead. The candidates are then filtered by the
    /// view's crop / section box and, on plans, by the view range. The result
    /// records the counts after each stage as an audit signal: a conduit cut
    /// off by a crop box, plan depth or section box is not actually present in
    /// the current view and must not harden as an obstruction.
    /// </summary>
    public static LinkInViewResult LinkConduitsInViewDetailed(
        Document hostDoc,
        View hostView,
        RevitLinkInstance link)
    {
        var result = new LinkInViewResult();
        if (hostDoc == null || hostView == null || link == null) return result;

        Document linkedDoc = null;
        try { linkedDoc = link.GetLinkDocument(); } catch { }
        if (linkedDoc == null) return result;       // unloaded link

        try { result.LinkLabel = link.Name; } catch { }
        // This is counted before the hidden check, so a hidden link still reports its full
        // in-model population.
        result.AllInLinkedModel = ConduitsInProject(linkedDoc).Count;

        try
        {
            // If the visibility query throws, the link is treated as visible and collection
            // continues.
            if (link.IsHidden(hostView))
            {
                result.LinkHidden = true;
                return result;
            }
        }
        catch { }

        List<Conduit> visible;
        try
        {
            // This overload takes the host view and the link instance, so the collector returns
            // linked-model elements as they are shown in that host view.
            visible = new FilteredElementCollector(hostDoc, hostView.Id, link.Id)
                .OfClass(typeof(Conduit))
                .WhereElementIsNotElementType()
                .Cast<Conduit>()
                .ToList();
        }
        catch (Exception ex)
        {
            RunLogger.Warn("Link-in-view overload failed, using geometric fallback: " + ex.Message);
            // The fallback ignores the view entirely, so from here on the region filter below is
            // the only thing that scopes the result.
            visible = ConduitsInProject(linkedDoc);
        }
        result.CollectorReturned = visible.Count;

        RigidTransform toHost;
        try { toHost = ToRigid(link.GetTotalTransform()); }
        catch (Exception ex)
        {
            RunLogger.Warn("Link transform unavailable: " + ex.Message);
            // Without a transform, the link-space boxes cannot be placed in host coordinates. No
            // filtering happens, and every stage count equals the collector count.
            result.Conduits = visible;              // transform failure must not drop conduits
            result.AfterCropSectionBox = visible.Count;
            result.AfterViewRange = visible.Count;
            return result;
        }

        // --- Region in HOST coordinates. The view's crop / section-box region
        // is authored in the HOST project; each linked conduit's bounds are
        // mapped into host coordinates before the test. ---
        HostViewRegion region = BuildCropSectionRegion(hostView);
        List<Conduit> afterCrop = Filter(visible, toHost, region);
        result.AfterCropSectionBox = afterCrop.Count;

        // Plan view depth → an actual Z interval from the view range.
        HostViewRegion effective = AddPlanViewRangeZ(hostDoc, hostView, region);
        // AddPlanViewRangeZ returns the same instance when it adds no depth interval, so the crop
        // result is reused. Otherwise the new region already carries the crop, and filtering the
        // full candidate list against it applies crop and depth in one pass.
        List<Conduit> afterRange = ReferenceEquals(effective, region) ? afterCrop : Filter(visible, toHost, effective);
        result.AfterViewRange = afterRange.Count;

        result.Conduits = afterRange;
        return result;
    }

    /// <summary>Conduits of a link visible in the active host view (kept for compatibility).</summary>
    public static List<Conduit> LinkConduitsInView(
        Document hostDoc,
        View hostView,
        RevitLinkInstance link)
    {
        return LinkConduitsInViewDetailed(hostDoc, hostView, link).Conduits;
    }

    // ---------- geometric region filter (crop / section-box / clip-Z / plan depth) ----------

    private static List<Conduit> Filter(List<Conduit> visible, RigidTransform toHost, HostViewRegion region)
    {
        // With no crop and no section box, everything passes. A copy is returned so the result
        // never aliases the input list.
        if (region == null) return new List<Conduit>(visible);
        var kept = new List<Conduit>();
        foreach (Conduit c in visible)
        {
            try
            {
                BoundingBoxXYZ bb = c.get_BoundingBox(null);   // bounds in the link's model coordinates
                // A conduit without bounds cannot be tested, so it is kept rather than dropped.
                if (bb == null) { kept.Add(c); continue; }
                // The box is passed together with the link-to-host transform, so the test is made
                // in host coordinates.
                if (LinkViewVisibility.IsInHostRegion(
                        new Aabb(ToVec3(bb.Min), ToVec3(bb.Max)), toHost, region))
                {
                    kept.Add(c);
                }
            }
            catch
            {
                kept.Add(c);   // bounding-box failure must not drop visible conduits
            }
        }
        return kept;
    }

    /// <summary>
    /// The view's active crop box and any active 3D section box, as
    /// axis-aligned extents in HOST model coordinates. Rotated boxes degrade
    /// to their axis-aligned envelope. Null when the view has neither.
    /// </summary>
    private static HostViewRegion BuildCropSectionRegion(View hostView)
    {
        var region = new HostViewRegion();
        try
        {
            // An inactive crop box still exists on the view but does not clip, so it is ignored.
            if (hostView.CropBoxActive && hostView.CropBox != null)
            {
                Aabb crop = BoxToHostAabb(hostView.CropBox);
                region.HasCrop = true;
                region.Crop = crop;
            }
        }
        catch { }
        try
        {
            var v3 = hostView as View3D;   // section box is a 3D-view control
            if (v3 != null && v3.IsSectionBoxActive)
            {
                Aabb sb = BoxToHostAabb(v3.GetSectionBox());
                // With both a crop box and a section box, only their overlap counts: per axis, the
                // max of the minimums and the min of the maximums. Example: crop X 0..100 and
                // section X 20..150 give X 20..100.
                if (!region.HasCrop) { region.HasCrop = true; region.Crop = sb; }
                else
                {
                    region.Crop = new Aabb(
                        new Vec3(Math.Max(region.Crop.Min.X, sb.Min.X), Math.Max(region.Crop.Min.Y, sb.Min.Y), Math.Max(region.Crop.Min.Z, sb.Min.Z)),
                        new Vec3(Math.Min(region.Crop.Max.X, sb.Max.X), Math.Min(region.Crop.Max.Y, sb.Max.Y), Math.Min(region.Crop.Max.Z, sb.Max.Z)));
                }
                // The section box Z range is also kept as a clip interval so the plan depth step
                // can intersect with it.
                region.HasClipZ = true;
                region.ClipZMin = Math.Min(sb.Min.Z, sb.Max.Z);
                region.ClipZMax = Math.Max(sb.Min.Z, sb.Max.Z);
            }
        }
        catch { }
        // Null means no spatial limit, which Filter treats as keep-all.
        return (region.HasCrop || region.HasClipZ) ? region : null;
    }

    /// <summary>Plan view range → actual cut/depth Z, intersected with any clip.</summary>
    private static HostViewRegion AddPlanViewRangeZ(Document hostDoc, View hostView, HostViewRegion baseRegion)
    {
        try
        {
            var plan = hostView as ViewPlan;
            // Returning baseRegion itself, not a copy, is what lets the caller detect that no
            // depth was added.
            if (plan == null) return baseRegion;       // elevation/3D: no depth planes
            PlanViewRange range = plan.GetViewRange();
            if (range == null) return baseRegion;
            if (!PlaneZ(hostDoc, range, PlanViewPlane.CutPlane, out var cut)) return baseRegion;
            // View depth is preferred, and the bottom clip plane is used when the depth plane has
            // no level. If both fail, the region is unchanged.
            if (!PlaneZ(hostDoc, range, PlanViewPlane.ViewDepthPlane, out var depth)
                && !PlaneZ(hostDoc, range, PlanViewPlane.BottomClipPlane, out depth)) return baseRegion;
            // Depth may be flipped (view depth above cut plane): take the envelope.
            var vr = new HostViewRegion
            {
                HasCrop = baseRegion != null && baseRegion.HasCrop,
                Crop = baseRegion != null ? baseRegion.Crop : default(Aabb),
                HasClipZ = true,
                ClipZMin = Math.Min(cut, depth),
                ClipZMax = Math.Max(cut, depth),
            };
            // Intersect with an existing section-box Z interval.
            if (baseRegion != null && baseRegion.HasClipZ)
            {
                // Example: cut 10 and depth 0 give 0..10, and a section box Z of 4..20 narrows it
                // to 4..10.
                vr.ClipZMin = Math.Max(vr.ClipZMin, baseRegion.ClipZMin);
                vr.ClipZMax = Math.Min(vr.ClipZMax, baseRegion.ClipZMax);
            }
            return vr;
        }
        catch (Exception ex)
        {
            RunLogger.Warn("Plan view-range Z unavailable: " + ex.Message);
            return baseRegion;                         // degrade to the region above
        }
    }

    private static bool PlaneZ(Document hostDoc, PlanViewRange range, PlanViewPlane plane, out double z)
    {
        // z is only meaningful when the method returns true.
        z = 0.0;
        try
        {
            ElementId lvlId = range.GetLevelId(plane);
            double offset = range.GetOffset(plane);
            Level lvl = lvlId != null ? hostDoc.GetElement(lvlId) as Level : null;
            if (lvl == null) return false;
            // Example: level elevation 12 with offset -4 gives 8.
            z = lvl.Elevation + offset;                // host document's own units
            return true;
        }
        catch { return false; }
    }

    private static Aabb BoxToHostAabb(BoundingBoxXYZ bb)
    {
        // A box without a transform is taken as already being in model coordinates.
        Transform t = bb.Transform ?? Transform.Identity;
        XYZ a = bb.Min, b = bb.Max;
        // All eight corners are mapped because after rotation any corner can be an extreme, and
        // the result is their axis-aligned envelope. Example: a 10 by 2 box rotated 90 degrees
        // about Z gives a 2 by 10 envelope.
        XYZ[] corners =
        {
            new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, a.Y, a.Z),
            new XYZ(a.X, b.Y, a.Z), new XYZ(b.X, b.Y, a.Z),
            new XYZ(a.X, a.Y, b.Z), new XYZ(b.X, a.Y, b.Z),
            new XYZ(a.X, b.Y, b.Z), new XYZ(b.X, b.Y, b.Z),
        };
        // These seeds make the first transformed corner set both bounds on every axis.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (XYZ c in corners)
        {
            XYZ p = t.OfPoint(c);
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
            if (p.Z < minZ) minZ = p.Z;
            if (p.Z > maxZ) maxZ = p.Z;
        }
        return new Aabb(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
    }

    // ---------- helpers ----------

    private static RigidTransform ToRigid(Transform t)
        => new RigidTransform(
            new Vec3(t.BasisX.X, t.BasisX.Y, t.BasisX.Z),
            new Vec3(t.BasisY.X, t.BasisY.Y, t.BasisY.Z),
            new Vec3(t.BasisZ.X, t.BasisZ.Y, t.BasisZ.Z),
            new Vec3(t.Origin.X, t.Origin.Y, t.Origin.Z));

    private static Vec3 ToVec3(XYZ p) => new Vec3(p.X, p.Y, p.Z);
}
