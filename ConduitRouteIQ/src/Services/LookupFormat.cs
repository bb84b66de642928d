/*
 * Formats and parses length, conduit-size and angle values for display, converting between
 * internal feet and the project's length unit read from a Units object. Each conversion tries the
 * Revit unit APIs first. When units is null or a call throws, it falls back to plain feet, inches
 * or raw numbers written with the invariant culture. FormatThresholdForEdit and
 * ParseThresholdToFeet form a round trip for a user-edited length threshold that is stored in
 * feet.
 */
using System.Globalization;

namespace ConduitRouteIQ.Services
{
    public static class LookupFormat
    {
        public static string FormatLength(Autodesk.Revit.DB.Units units, double feet)
        {
            try
            {
                if (units != null)
                {
                    return Autodesk.Revit.DB.UnitFormatUtils.Format(units, Autodesk.Revit.DB.SpecTypeId.Length, feet, false);
                }
            }
            catch { /* fall through */ }
            // Fallback when units is null or formatting throws: up to three decimals, e.g. 12.5
            // feet becomes "12.5 ft".
            return feet.ToString("0.###", CultureInfo.InvariantCulture) + " ft";
        }

        public static double LengthInProjectUnits(Autodesk.Revit.DB.Units units, double feet)
        {
            try
            {
                if (units != null)
                {
                    var ufo = units.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length);
                    var uid = ufo.GetUnitTypeId();
                    // Converts internal feet into the project length unit. On null units or any
                    // failure the value is returned unchanged, so the result is then still in
                    // feet.
                    return Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(feet, uid);
                }
            }
            catch { /* fall through */ }
            return feet;
        }

        public static string LengthUnitLabel(Autodesk.Revit.DB.Units units)
        {
            try
            {
                if (units != null)
                {
                    var ufo = units.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length);
                    var uid = ufo.GetUnitTypeId();
                    var typeId = uid != null ? uid.TypeId : null;
                    if (!string.IsNullOrEmpty(typeId))
                    {
                        // Keeps the text between the first colon and the first dash after it, e.g.
                        // a type id "unit:meters-suffix" yields "meters". A dash at position 0
                        // keeps the whole tail.
                        int colon = typeId.IndexOf(':');
                        string tail = colon >= 0 ? typeId.Substring(colon + 1) : typeId;
                        int dash = tail.IndexOf('-');
                        return dash > 0 ? tail.Substring(0, dash) : tail;
                    }
                }
            }
            catch { }
            // Reached when units is null, the id is empty or any call throws.
            return "project units";
        }

        public static string FormatSize(Autodesk.Revit.DB.Units units, double diameterFeet)
        {
            try
            {
                if (units != null)
                {
                    return Autodesk.Revit.DB.UnitFormatUtils.Format(units, Autodesk.Revit.DB.SpecTypeId.ConduitSize, diameterFeet, false);
                }
            }
            catch { /* fall through */ }
            // The fallback shows the diameter in inches: 0.0625 feet gives 0.75 followed by an
            // inch mark.
            double inches = diameterFeet * 12.0;
            return inches.ToString("0.###", CultureInfo.InvariantCulture) + "\"";
        }

        public static string FormatAngleDeg(double degrees)
        {
            // Rounds to one decimal place, e.g. 45.26 becomes "45.3°". A zero decimal is dropped,
            // so 90 gives "90°".
            return degrees.ToString("0.#", CultureInfo.InvariantCulture) + "°";
        }

        private static Autodesk.Revit.DB.ForgeTypeId LengthUnitId(Autodesk.Revit.DB.Units units)
        {
            try
            {
                // Null when units is null or the length format options cannot be read. Callers
                // treat null as staying in feet.
                return units != null ? units.GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length).GetUnitTypeId() : null;
            }
            catch { return null; }
        }

        public static bool IsImperialLength(Autodesk.Revit.DB.Units units)
        {
            var u = LengthUnitId(units);
            // Case-insensitive substring test on the unit type id. Null units give an empty id and
            // therefore count as not imperial.
            var tid = u != null ? (u.TypeId ?? "") : "";
            return tid.IndexOf("feet", System.StringComparison.OrdinalIgnoreCase) >= 0
                || tid.IndexOf("inch", System.StringComparison.OrdinalIgnoreCase) >= 0
                || tid.IndexOf("fractional", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static double DefaultLengthThresholdFeet(Autodesk.Revit.DB.Units units)
        {
            // Imperial projects default to 10 feet. All others get a fixed value just under 10
            // feet, expressed here in feet.
            return IsImperialLength(units) ? 10.0 : 9.84251968503937;
        }

        public static string FormatThresholdForEdit(Autodesk.Revit.DB.Units units, double feet)
        {
            var targetUnit = LengthUnitId(units);
            try
            {
                if (targetUnit != null)
                {
                    var v = Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(feet, targetUnit);
                    // Writes up to four decimals in the project unit with a dot separator, so
                    // ParseThresholdToFeet can read the text back.
                    return v.ToString("0.####", CultureInfo.InvariantCulture);
                }
            }
            catch { }
            return feet.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static double? ParseThresholdToFeet(Autodesk.Revit.DB.Units units, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            double v;
            // The invariant culture is tried before the current culture, so a dot is accepted as
            // the decimal separator in any culture.
            if (!double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v)
                && !double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out v))
                return null;
            // Zero and negative thresholds are rejected as null, just like blank or unparsable
            // text.
            if (v <= 0.0) return null;

            var sourceUnit = LengthUnitId(units);
            try
            {
                if (sourceUnit != null)
                    return Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(v, sourceUnit);
            }
            catch { }
            return v;
        }

        public static string LengthBasisLabel(Core.RunLookup.LengthBasis basis)
        {
            // Unknown, and any value not listed, maps to "unknown".
            switch (basis)
            {
                case Core.RunLookup.LengthBasis.NativeRun:
                    return "native run length";
                case Core.RunLookup.LengthBasis.SegmentSum:
                    return "straight-segment sum (excludes fitting arcs)";
                case Core.RunLookup.LengthBasis.Mixed:
                    return "mixed basis";
                case Core.RunLookup.LengthBasis.Unknown:
                default:
                    return "unknown";
            }
        }
    }
}
