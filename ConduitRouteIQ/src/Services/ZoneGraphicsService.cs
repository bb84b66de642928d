using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.ZoneRouting;        // RoutingZone
using XYZ = Autodesk.Revit.DB.XYZ;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Creates / removes the Routing-Zone GRAPHICS: each zone is shown as a box DirectShape in the
    /// Generic Model category.
    ///
    /// Tagging: every graphic gets Comments='CRIQ-ZONE:&lt;zone id&gt;' so it can be found/deleted by zone id.
    /// CreateElement requires an active Transaction opened by the caller.
    /// </summary>
    public static class ZoneGraphicsService
    {
        /// <summary>
        /// Both the exact match and the prefix match rely on this text. Changing it leaves existing
        /// graphics unfound.
        /// </summary>
        const string TagPrefix = "CRIQ-ZONE:";

        /// <summary>FindGraphics — every DirectShape in the doc whose Comments carry this zone's tag.</summary>
        public static List<ElementId> FindGraphics(Document doc, string zoneId)
        {
            var ids = new List<ElementId>();
            if (doc is null || string.IsNullOrEmpty(zoneId)) return ids;
            string tag = TagPrefix + zoneId;
            try
            {
                foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)))
                {
                    var p = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    // This is an exact ordinal match, so the tag for zone "A" does not pick up the
                    // graphics of zone "AB".
                    if (p != null && string.Equals(p.AsString(), tag, StringComparison.Ordinal))
                        ids.Add(el.Id);
                }
            }
            catch (Exception ex) { RunLogger.Warn($"ZoneGraphicsService.FindGraphics failed: {ex.Message}"); }
            return ids;
        }

        /// <summary>FindAllGraphics — every tagged zone DirectShape (any zone).</summary>
        public static List<ElementId> FindAllGraphics(Document doc)
        {
            var ids = new List<ElementId>();
            if (doc is null) return ids;
            try
            {
                foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)))
                {
                    var p = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    string c = p != null ? p.AsString() : null;
                    // Any DirectShape whose Comments begin with the prefix counts, whichever zone
                    // id follows it.
                    if (!string.IsNullOrEmpty(c) && c.StartsWith(TagPrefix, StringComparison.Ordinal))
                        ids.Add(el.Id);
                }
            }
            catch (Exception ex) { RunLogger.Warn($"ZoneGraphicsService.FindAllGraphics failed: {ex.Message}"); }
            return ids;
        }

        /// <summary>
        /// Replaces any graphics this zone already has with a fresh box DirectShape built from
        /// <paramref name="zone"/>'s footprint, stamped with its zone tag. Returns the new graphics id, or
        /// null if the zone is invalid or geometry could not be built.
        /// </summary>
        public static ElementId ShowZone(Document doc, RoutingZone zone)
        {
            if (doc is null || zone is null || !zone.IsValid(1e-09)) return null;
            try
            {
                // Old graphics are deleted before the new box is built. If the build fails, the
                // zone is left with no graphics unless the caller rolls back.
                RemoveZone(doc, zone.Id);
                var solid = BuildBox(zone);
                if (solid is null) return null;
                // This throws without an open transaction. The catch below turns that into a null
                // result.
                var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.SetShape(new GeometryObject[] { solid });
                // A failure to set the name is ignored; the shape is still kept and tagged.
                try { ds.Name = "Routing Zone: " + (zone.Name ?? zone.Id); } catch { }
                var c = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                // If Comments is missing or read-only, the element is left untagged. FindGraphics
                // and RemoveZone will then never find it.
                if (c != null && !c.IsReadOnly) c.Set(TagPrefix + zone.Id);
                return ds.Id;
            }
            catch (Exception ex) { RunLogger.Warn($"ZoneGraphicsService.ShowZone('{zone.Id}') failed: {ex.Message}"); return null; }
        }

        /// <summary>Remove every graphic made for a zone.</summary>
        public static void RemoveZone(Document doc, string zoneId)
        {
            var ids = FindGraphics(doc, zoneId);
            SafeDelete(doc, ids);
        }

        /// <summary>Remove every zone graphic (zone list wipe).</summary>
        public static void RemoveAll(Document doc)
        {
            var ids = FindAllGraphics(doc);
            SafeDelete(doc, ids);
        }

        /// <summary>SafeDelete: deletes the ids, logging instead of throwing when the delete fails.</summary>
        static void SafeDelete(Document doc, ICollection<ElementId> ids)
        {
            // An empty id list returns early without calling Delete.
            if (doc is null || ids is null || ids.Count == 0) return;
            try { doc.Delete(new List<ElementId>(ids)); }
            catch (Exception ex) { RunLogger.Warn("ZoneGraphicsService delete failed: " + ex.Message); }
        }

        /// <summary>
        /// Box builder: a rectangle MinX/MaxX/MinY/MaxY at BottomElevation, extruded up by HeightFeet.
        /// </summary>
        static Solid BuildBox(RoutingZone z)
        {
            try
            {
                var lx = z.MinX; var ly = z.MinY;
                double bottom = z.BottomElevation, height = z.HeightFeet;
                // Zero or negative height returns null, which makes ShowZone return null after the
                // old graphics were already removed.
                if (height <= 1e-6) return null;        // zero/negative height → a degenerate solid; skip the graphics
                // The corners run around the rectangle and return to p0, so the loop closes. If
                // MinX equals MaxX, the edge is too short to build; the catch below logs this and
                // returns null.
                var p0 = new XYZ(lx, ly, bottom);
                var p1 = new XYZ(z.MaxX, ly, bottom);
                var p2 = new XYZ(z.MaxX, z.MaxY, bottom);
                var p3 = new XYZ(lx, z.MaxY, bottom);
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p0, p1));
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p0));
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop>() { loop }, XYZ.BasisZ, height);
            }
            catch (Exception ex) { RunLogger.Warn("ZoneGraphicsService.BuildBox failed: " + ex.Message); return null; }
        }
    }
}
