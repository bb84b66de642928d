/*
 * Builds one log line describing a Revit element as it actually is: category, family and type
 * names, part type, the number and summed volume of solid bodies found by walking its geometry,
 * bounding-box extents in inches, and its connectors' positions and largest round size. Audit
 * gathers each piece through small helpers that catch their own exceptions, so a single failed
 * lookup shows as "?" or zero instead of losing the rest of the line. IsUnionPartType shares the
 * part-type lookup but returns a bool, for callers deciding whether a symbol can act as a union.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Read-only fitting geometry/size audit. Measures a Revit element directly (no guessing from names):
    /// how many solids it actually has, their summed volume, its bounding box, and its connectors' size.
    /// Never throws.
    /// </summary>
    public static class FittingAudit
    {
        /// <summary>
        /// The label is echoed right after the prefix so callers can tell audit lines apart; a null
        /// element stops after the prefix and label with "(null element)".
        /// </summary>
        public static string Audit(Document doc, Element? e, string label)
        {
            var sb = new StringBuilder();
            try
            {
                sb.Append("[FittingAudit] ").Append(label).Append(": ");
                if (e == null) { sb.Append("(null element)"); return sb.ToString(); }

                sb.Append("id=").Append(e.Id.Value);
                sb.Append(" category=").Append(SafeCategory(e));

                var inst = e as FamilyInstance;
                FamilySymbol? sym = null;
                // Elements that are not family instances, such as plain conduit segments, leave
                // sym null, so family, type and part type all print as "?".
                try { sym = inst != null ? inst.Symbol : null; } catch { }
                sb.Append(" family='").Append(sym != null ? SafeName(sym.Family) : "?").Append("'");
                sb.Append(" type='").Append(sym != null ? SafeName(sym) : "?").Append("'");
                sb.Append(" partType=").Append(SafePartType(sym));

                // Solid count / summed volume / bbox (walks the geometry; counts real bodies only).
                int solids; double vol;
                SolidStats(e, out solids, out vol);
                sb.Append(" solids=").Append(solids);
                sb.Append(" volume(ft3)=").Append(vol.ToString("0.########", CultureInfo.InvariantCulture));
                // Each counted solid is already above the same 1e-9 cubic-foot floor, so HAS_BODY
                // appears exactly when solids is at least 1.
                sb.Append(vol > 1e-9 ? " HAS_BODY" : " NO_VISIBLE_BODY");

                BoundingBoxXYZ? bb = null;
                // Passing null asks for the model bounding box rather than a view-specific one;
                // extents are max minus min per axis in feet, converted to inches by In.
                try { bb = e.get_BoundingBox(null); } catch { }
                if (bb != null)
                {
                    var ext = bb.Max - bb.Min;
                    sb.Append(" bbox(in)=[")
                      .Append(In(ext.X)).Append("x")
                      .Append(In(ext.Y)).Append("x")
                      .Append(In(ext.Z)).Append("]");
                }
                else sb.Append(" bbox=none");

                // Connector positions and the largest round connector size.
                var conns = new List<XYZ>();
                // Radius is in feet and size is printed as twice the largest round radius in
                // inches, e.g. 0.0417 ft gives "1.001"; a fitting with no round connectors reports
                // size 0.
                double maxRadius = 0.0;
                try
                {
                    // Only family instances carrying an MEP model expose connectors here; any
                    // other element reports connectors=0.
                    ConnectorManager? cm = inst != null && inst.MEPModel != null ? inst.MEPModel.ConnectorManager : null;
                    if (cm != null)
                    {
                        foreach (Connector c in cm.Connectors)
                        {
                            if (c == null) continue;
                            conns.Add(c.Origin);
                            try
                            {
                                // The inner catch covers connectors whose Shape or Radius cannot
                                // be read, so their position is still listed and only their size
                                // is skipped.
                                if (c.Shape == ConnectorProfileType.Round && c.Radius > maxRadius)
                                    maxRadius = c.Radius;
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                sb.Append(" connectors=").Append(conns.Count);
                sb.Append(" size(in)=").Append(In(maxRadius * 2.0));
                // Connectors are labelled c0, c1, … in enumeration order, with coordinates in feet
                // to four decimals.
                for (int i = 0; i < conns.Count; i++)
                    sb.Append(" c").Append(i).Append("=(").Append(F(conns[i].X)).Append(",")
                      .Append(F(conns[i].Y)).Append(",").Append(F(conns[i].Z)).Append(")");
            }
            catch (Exception ex) { sb.Append(" (audit error: ").Append(ex.Message).Append(")"); }
            return sb.ToString();
        }

        private static void SolidStats(Element e, out int solids, out double volume)
        {
            solids = 0; volume = 0.0;
            try
            {
                // Fine detail with non-visible objects excluded, so the count covers bodies drawn
                // at Fine and not hidden geometry.
                var opt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false,
                                        DetailLevel = ViewDetailLevel.Fine };
                GeometryElement? geo = e.get_Geometry(opt);
                if (geo != null) Collect(geo, ref solids, ref volume);
            }
            catch { }
        }

        /// <summary>
        /// Recurses into nested geometry instances through their transformed instance geometry;
        /// solids at or below 1e-9 cubic feet, such as empty solids, are neither counted nor
        /// summed.
        /// </summary>
        private static void Collect(GeometryElement geo, ref int solids, ref double volume)
        {
            foreach (GeometryObject go in geo)
            {
                if (go is Solid s && s.Volume > 1e-9)
                {
                    solids++;
                    volume += s.Volume;
                    continue;
                }
                if (go is GeometryInstance gi)
                {
                    GeometryElement? inst = null;
                    try { inst = gi.GetInstanceGeometry(); } catch { }
                    if (inst != null) Collect(inst, ref solids, ref volume);
                }
            }
        }

        private static string SafePartType(FamilySymbol? sym)
        {
            try
            {
                Family? fam = sym != null ? sym.Family : null;
                Parameter? pt = fam != null ? fam.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE) : null;
                // The stored integer is cast to PartType to print its name; an integer with no
                // matching enum member prints as the number itself.
                if (pt != null) return ((PartType)pt.AsInteger()).ToString();
            }
            catch { }
            return "?";
        }

        /// <summary>True only when the symbol's family has the Union part type (PART_TYPE = 13).
        /// A fitting's material does not make it a union; the part type is the trustworthy signal.</summary>
        public static bool IsUnionPartType(FamilySymbol? sym)
        {
            try
            {
                Family? fam  = sym != null ? sym.Family : null;
                Parameter? pt = fam != null ? fam.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE) : null;
                // A missing parameter or any exception reads as "not a union" instead of
                // propagating.
                if (pt != null) return pt.AsInteger() == (int)PartType.Union;
            }
            catch { }
            return false;
        }
        private static string SafeCategory(Element e) { try { return e.Category != null ? e.Category.Name : "?"; } catch { return "?"; } }
        private static string SafeName(Element? e) { try { return e != null ? e.Name : "?"; } catch { return "?"; } }
        /// <summary>
        /// Converts Revit's internal feet to inches, e.g. 0.5 ft prints "6"; invariant culture
        /// keeps a dot as decimal separator in logs.
        /// </summary>
        private static string In(double feet) { return (feet * 12.0).ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Leaves the value in feet, up to four decimals, in invariant culture.
        /// </summary>
        private static string F(double feet) { return feet.ToString("0.####", CultureInfo.InvariantCulture); }
    }
}
