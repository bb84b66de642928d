// Stand-in for Autodesk Revit's API (RevitAPI.dll): units, format options and formatting of values,
// written from the add-in's calls (Run Inspector); not Autodesk code.
// A document's units are those of Revit's imperial template: lengths in feet and fractional inches,
// conduit sizes in fractional inches, both to the nearest 1/256".
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>An identifier of a spec or a unit, e.g. "autodesk.unit.unit:feet-1.0.1".</summary>
    public partial class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId o && o.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId ConduitSize => new ForgeTypeId("autodesk.spec.aec.electrical:conduitSize-2.0.0");
    }

    /// <summary>How values of one spec are shown: the unit.</summary>
    public partial class FormatOptions
    {
        private readonly ForgeTypeId _unitTypeId;
        internal FormatOptions(ForgeTypeId unitTypeId) { _unitTypeId = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => _unitTypeId;
    }

    public partial class Units
    {
        private readonly Dictionary<string, FormatOptions> _formats = new Dictionary<string, FormatOptions>
        {
            { SpecTypeId.Length.TypeId, new FormatOptions(new ForgeTypeId("autodesk.unit.unit:feetFractionalInches-1.0.0")) },
            { SpecTypeId.ConduitSize.TypeId, new FormatOptions(new ForgeTypeId("autodesk.unit.unit:fractionalInches-1.0.0")) },
        };

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (specTypeId == null) throw new ArgumentNullException(nameof(specTypeId));
            return _formats.TryGetValue(specTypeId.TypeId, out var f) ? f
                : throw new ArgumentException("Not a spec with units: " + specTypeId.TypeId, nameof(specTypeId));
        }
    }

    public static partial class UnitUtils
    {
        /// <summary>How many of the unit make one foot (Revit's internal length unit).</summary>
        private static double PerFoot(ForgeTypeId unitTypeId)
        {
            string id = unitTypeId?.TypeId ?? throw new ArgumentNullException(nameof(unitTypeId));
            string name = id.Substring(id.IndexOf(':') + 1);
            int dash = name.IndexOf('-');
            if (dash > 0) name = name.Substring(0, dash);
            switch (name)
            {
                case "feet": case "feetFractionalInches": return 1.0;
                case "inches": case "fractionalInches": return 12.0;
                case "meters": return 0.3048;
                case "centimeters": return 30.48;
                case "millimeters": return 304.8;
                default: throw new ArgumentException("Not a length unit: " + id, nameof(unitTypeId));
            }
        }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerFoot(unitTypeId);

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PerFoot(unitTypeId);
    }

    public static partial class UnitFormatUtils
    {
        /// <summary>The value (internal units) as Revit shows it in the document's unit for the spec.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            if (units == null) throw new ArgumentNullException(nameof(units));
            ForgeTypeId unit = units.GetFormatOptions(specTypeId).GetUnitTypeId();
            double v = UnitUtils.ConvertFromInternalUnits(value, unit);
            string name = unit.TypeId.Substring(unit.TypeId.IndexOf(':') + 1);
            if (name.StartsWith("feetFractionalInches", StringComparison.Ordinal))
            {
                long n = (long)Math.Round(Math.Abs(v) * 12 * 256);  // 1/256ths of an inch
                string sign = v < 0 && n > 0 ? "-" : "";
                return sign + (n / (12 * 256)).ToString(CultureInfo.InvariantCulture) + "' - " + Inches(n % (12 * 256)) + "\"";
            }
            if (name.StartsWith("fractionalInches", StringComparison.Ordinal))
            {
                long n = (long)Math.Round(Math.Abs(v) * 256);
                return (v < 0 && n > 0 ? "-" : "") + Inches(n) + "\"";
            }
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Inches from 1/256ths: whole inches and a reduced fraction ("7 5/8", "3/4", "0").</summary>
        private static string Inches(long n)
        {
            long whole = n / 256, num = n % 256, den = 256;
            while (num > 0 && num % 2 == 0) { num /= 2; den /= 2; }
            if (num == 0) return whole.ToString(CultureInfo.InvariantCulture);
            string frac = num + "/" + den;
            return whole == 0 ? frac : whole + " " + frac;
        }
    }
}
