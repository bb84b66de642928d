/*
 * Holds one parameter value read from an element, tagged with its storage type, so that it can be
 * compared and shown later. The constructor is private, so the factory methods are the only way to
 * build one. Each factory sets StorageType and Populated and at most one payload member.
 * ValueEquals and Display switch on StorageType to read that payload.
 */
using System;
using System.Globalization;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    // Captured parameter value
    public sealed class CapturedValue
    {
        /// <summary>
        /// StorageType decides which one payload member carries the value; the other payload
        /// members keep their defaults (0, 0.0 or null).
        /// </summary>
        public MirrorStorageType StorageType { get; private set; }
        public bool Populated { get; private set; }
        public long IntegerOrId { get; private set; }   // used for Integer / ElementId
        public double Double { get; private set; }
        public string String { get; private set; }

        private CapturedValue() { }

        /// <summary>
        /// Blank sets no payload, so IntegerOrId is 0, Double is 0.0 and String is null.
        /// </summary>
        public static CapturedValue Blank(MirrorStorageType st)
        {
            return new CapturedValue
            {
                StorageType = st,
                Populated = false
            };
        }

        public static CapturedValue FromInteger(int value)
        {
            return new CapturedValue
            {
                StorageType = MirrorStorageType.Integer,
                Populated = true,
                IntegerOrId = value
            };
        }

        public static CapturedValue FromDouble(double value)
        {
            return new CapturedValue
            {
                StorageType = MirrorStorageType.Double,
                Populated = true,
                Double = value
            };
        }

        // A String value is Populated only when non-empty.
        public static CapturedValue FromString(string value)
        {
            // With "" or null, Populated is false but String keeps what was passed, so Display
            // shows "(blank)" while ValueEquals still compares the text.
            bool populated = !string.IsNullOrEmpty(value);
            return new CapturedValue
            {
                StorageType = MirrorStorageType.String,
                Populated = populated,
                String = value
            };
        }
        public static CapturedValue FromElementId(long idValue)
        {
            return new CapturedValue
            {
                StorageType = MirrorStorageType.ElementId,
                Populated = true,
                IntegerOrId = idValue
            };
        }

        // Value equality for "already the same" detection. Both must be the same storage type.
        public bool ValueEquals(CapturedValue other, double doubleEps)
        {
            if (other == null) return false;
            // Values of different storage types are never equal, even Integer 5 against ElementId
            // 5.
            if (StorageType != other.StorageType) return false;

            switch (StorageType)
            {
                case MirrorStorageType.Integer:
                case MirrorStorageType.ElementId:
                    // Populated is not compared, so Blank(Integer) equals FromInteger(0), because
                    // both hold 0.
                    return IntegerOrId == other.IntegerOrId;
                case MirrorStorageType.Double:
                    // The tolerance is inclusive: 2.0 against 2.0004 with doubleEps 0.001 gives a
                    // difference of 0.0004, which is within it, so they are equal.
                    return Math.Abs(Double - other.Double) <= doubleEps;
                case MirrorStorageType.String:
                    // Null and "" count as equal, and the comparison is ordinal, so "abc" and
                    // "ABC" differ.
                    return string.Equals(String ?? string.Empty, other.String ?? string.Empty,
                        StringComparison.Ordinal);
                default:
                    return false;
            }
        }

        public string Display()
        {
            // Populated is checked before the type switch, so a blank of any type shows "(blank)".
            if (!Populated) return "(blank)";
            switch (StorageType)
            {
                case MirrorStorageType.Integer:
                    return IntegerOrId.ToString(CultureInfo.InvariantCulture);
                case MirrorStorageType.ElementId:
                    return "id " + IntegerOrId.ToString(CultureInfo.InvariantCulture);
                case MirrorStorageType.Double:
                    // Shows up to six decimals and drops trailing zeros, so 2.0 shows as "2" and
                    // 1.23456789 as "1.234568"; the invariant culture always uses a dot.
                    return Double.ToString("0.######", CultureInfo.InvariantCulture);
                case MirrorStorageType.String:
                    return "\"" + (String ?? string.Empty) + "\"";
                default:
                    return "(unknown)";
            }
        }
    }
}
