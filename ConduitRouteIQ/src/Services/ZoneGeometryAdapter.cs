using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ConduitRouteIQ.Core.ZoneRouting;        // RigidTransform, RoomVolume, ZoneKind, Vec3
using XYZ = Autodesk.Revit.DB.XYZ;
using Transform = Autodesk.Revit.DB.Transform;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Revit API adapter for the zone model. Only the Revit-API probe is here (no document write); the
    /// payload shape lives in Core.ZoneRouting.RoomVolume.
    /// </summary>
    public static class ZoneGeometryAdapter
    {
        // -------- pure converters ----------------------------------------------------------------

        /// <summary>XYZ → Core Vec3 (internal units, feet).</summary>
        public static Vec3 ToVec3(XYZ p)
            => p is null ? Vec3.Zero : new Vec3(p.X, p.Y, p.Z);

        /// <summary>Core Vec3 → XYZ.</summary>
        public static XYZ ToXyz(Vec3 v) => new XYZ(v.X, v.Y, v.Z);

        /// <summary>Core Vec3[] → XYZ[].</summary>
        public static XYZ[] ToXyzArray(IReadOnlyList<Vec3> pts)
        {
            // A null list gives an empty array rather than null, so callers can always iterate the
            // result.
            if (pts is null) return Array.Empty<XYZ>();
            var a = new XYZ[pts.Count];
            for (int i = 0; i < pts.Count; i++) a[i] = ToXyz(pts[i]);
            return a;
        }

        /// <summary>Revit Transform → Core RigidTransform (basis vectors and origin copied as-is).</summary>
        public static RigidTransform ToRigid(Transform t)
            => t is null ? RigidTransform.Identity :
               new RigidTransform(ToVec3(t.BasisX), ToVec3(t.BasisY), ToVec3(t.BasisZ), ToVec3(t.Origin));

        /// <summary>ElementId → long (0 when the id is missing or unreadable).</summary>
        public static long IdValue(ElementId id)
        {
            // Any exception from reading the id also yields 0, so 0 means "no usable id".
            try { return id != null ? id.Value : 0L; } catch { return 0L; }
        }

        // -------- Room/Space probe → RoomVolume ---------------------------------------------------

        /// <summary>
        /// Build a <see cref="RoomVolume"/> from a live `Room`/`Space` <paramref name="se"/>, expressed in
        /// HOST coordinates via the link transform <paramref name="linkToHost"/> (identity for a host element).
        /// Name/Number via Element.Name + the built-in number parameter; Kind by `se is Space ? Space : Room`;
        /// BoundaryLoop is the LARGEST-AREA loop of the finish-face boundary; IsPlaced via Element.Location
        /// non-null; IsEnclosed via Area &gt; 0 and a boundary loop of at least 3 vertices. Bottom/top come
        /// from the level elevation plus the lower/upper offset parameters, or the bounding box as a
        /// fallback when the upper offset is not positive.
        /// </summary>
        public static RoomVolume ToRoomVolume(SpatialElement se, Transform linkToHost, string linkName)
        {
            // Only a null element returns null. Any later failure still returns a volume built
            // from the defaults below.
            if (se is null) return null;
            var rt = ToRigid(linkToHost);
            var rv = new RoomVolume
            {
                SourceName      = SafeName(se),
                SourceElementId = IdValue(se.Id),
                Kind            = se is Space ? ZoneKind.Space : ZoneKind.Room,
                SourceLinkName  = linkName,
                BoundaryLoop    = Array.Empty<Vec3>(),
                IsPlaced        = false,
                IsEnclosed      = false
            };
            // If anything in this block throws, the volume keeps the initializer values (not
            // placed, not enclosed, empty loop). BottomZ and TopZ keep whatever values they had
            // when the throw happened.
            try
            {
                Autodesk.Revit.DB.Level lv = null;
                // If the level cannot be read, lv stays null and the bottom is measured from
                // elevation 0.
                try { lv = se.Document.GetElement(se.LevelId) as Autodesk.Revit.DB.Level; } catch { }
                rv.LevelId   = IdValue(se.LevelId);
                rv.LevelName = lv?.Name;
                double area   = 0.0;
                // If the area cannot be read it stays 0, which forces IsEnclosed to false.
                try { area   = se.Area;   } catch { }
                bool placed = false;
                try { placed = se.Location != null; } catch { }
                rv.IsPlaced = placed;
                var boundaryPts = LargestBoundaryLoop(se, rt);
                rv.BoundaryLoop = boundaryPts;
                // A placed room (Area > 0) whose boundary loop has at least 3 vertices counts as enclosed.
                rv.IsEnclosed = area > 1e-6 && boundaryPts.Length >= 3;

                // Level elevation in feet, then the offsets via built-in params; the top is bottom + upper
                // offset when that offset is positive, otherwise the bounding box supplies both.
                double levelZ = (lv != null) ? lv.Elevation : 0.0;
                double levelOffset = ReadParam(se, BuiltInParameter.ROOM_LOWER_OFFSET, 0.0);
                double topOffset   = ReadParam(se, BuiltInParameter.ROOM_UPPER_OFFSET, 0.0);
                double bottomFeetHost = levelZ + levelOffset;
                // NaN marks "no top from parameters" and triggers the bounding-box fallback.
                // Example: level 10, lower offset 0.5 and upper offset 9 give bottom 10.5 and top
                // 19.5.
                double topFeetHost    = topOffset > 1e-6 ? (bottomFeetHost + topOffset) : double.NaN;
                if (double.IsNaN(topFeetHost))
                {
                    // Bounding-box fallback.
                    try
                    {
                        // The fallback replaces the bottom as well as the top. Box values are in
                        // the element's own document, so they are mapped through rt below like the
                        // parameter values.
                        var bb = se.get_BoundingBox(null);
                        if (bb != null) { bottomFeetHost = bb.Min.Z; topFeetHost = bb.Max.Z; }
                    }
                    catch { }
                }
                // Only the Z of the mapped point is kept; X and Y are set to 0.
                rv.BottomZ = rt.OfPoint(new Vec3(0, 0, bottomFeetHost)).Z;
                // With no positive upper offset and no bounding box, the top equals the bottom and
                // the volume has zero height.
                rv.TopZ    = rt.OfPoint(new Vec3(0, 0, double.IsNaN(topFeetHost) ? bottomFeetHost : topFeetHost)).Z;
            }
            catch (Exception ex) { RunLogger.Warn($"ToRoomVolume failed for element {rv.SourceElementId}: {ex.Message}"); }
            return rv;
        }

        // -------- boundary loop: LARGEST-AREA region outer boundary ------------------------------
        private static Vec3[] LargestBoundaryLoop(SpatialElement se, RigidTransform rt)
        {
            var bestLoop = new List<Vec3>();
            try
            {
                // Finish-face boundary; one list of segments per loop. The loop with the largest area is
                // taken as the outer boundary, each vertex carried into host coordinates via rt.OfPoint.
                var options = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                };
                var loops = se.GetBoundarySegments(options);
                if (loops == null) return bestLoop.ToArray();
                // Starting below zero lets a degenerate zero-area loop still be chosen when it is
                // the only loop with 3 or more points.
                double bestArea = -1.0;
                foreach (var loop in loops)
                {
                    if (loop == null || loop.Count == 0) continue;
                    var pts = new List<Vec3>();
                    foreach (var seg in loop)
                    {
                        Autodesk.Revit.DB.Curve cv = null;
                        try { cv = seg.GetCurve(); } catch { }
                        // A segment whose curve cannot be read drops out, so the loop loses that
                        // vertex instead of failing.
                        if (cv is null) continue;
                        // Each segment contributes its start point.
                        var ep = cv.GetEndPoint(0);
                        pts.Add(rt.OfPoint(ToVec3(ep)));
                    }
                    if (pts.Count < 3) continue;   // a closed loop needs ≥ 3 vertices to be a routing boundary
                    double area = ShoelaceAbs(pts);
                    // Strict comparison means that on equal areas the first loop wins.
                    if (area > bestArea) { bestArea = area; bestLoop = pts; }
                }
            }
            catch { /* leave empty */ }
            // After an exception, the best loop found before the throw is returned; this may be
            // empty.
            return bestLoop.ToArray();
        }

        /// <summary>Shoelace |area| of a polygon projected onto the XY plane.</summary>
        private static double ShoelaceAbs(List<Vec3> pts)
        {
            // Z is ignored. Example: the square (0,0),(1,0),(1,1),(0,1) gives terms 0+1+1+0 = 2,
            // so the area is 1. The absolute value makes winding direction irrelevant.
            double s = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last vertex back to the first, which closes the polygon.
                var a = pts[i]; var b = pts[(i + 1) % n];
                s += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(s) * 0.5;
        }

        /// <summary>
        /// Read a built-in parameter's double value with a safe fallback: an absent, valueless or
        /// non-double parameter falls through to <paramref name="fallback"/>.
        /// </summary>
        private static double ReadParam(Element e, BuiltInParameter bip, double fallback)
        {
            try
            {
                var p = e.get_Parameter(bip);
                // The value comes back in Revit internal units (feet for lengths). A parameter
                // stored as text or integer falls back.
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// SafeName: Element.Name plus the built-in room number parameter, formatted "Name (Number)";
        /// just the name when there is no number.
        /// </summary>
        private static string SafeName(SpatialElement se)
        {
            try
            {
                string name   = se.Name;
                string number = null;
                try
                {
                    var p = se.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                    if (p != null) number = p.AsString();
                }
                catch { }
                // A whitespace-only number counts as no number. A null name still gives the number
                // in parentheses.
                if (!string.IsNullOrWhiteSpace(number))
                    return $"{(name ?? "").Trim()} ({number!.Trim()})";
                return name;
            }
            catch { return null; }
        }
    }
}
