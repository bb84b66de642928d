using System.Globalization;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// Outcome of reconciling one configurable column across a group.
    /// </summary>
    public struct ParamCell
    {
        /// <summary>Display/export text. Empty when nothing is known.</summary>
        public string Text;

        /// <summary>True when populated members disagree (rendered as "Mixed").</summary>
        public bool Mixed;

        /// <summary>True when the host or any member contributed a value.</summary>
        public bool Populated;

        public static ParamCell Blank()
        {
            return new ParamCell { Text = "", Mixed = false, Populated = false };
        }

        /// <summary>
        /// A real value of "Mixed" has the same Text; only the Mixed flag tells them apart.
        /// </summary>
        public static ParamCell MixedCell()
        {
            return new ParamCell { Text = "Mixed", Mixed = true, Populated = false };
        }

        public static ParamCell Value(string text)
        {
            // A null text shows blank but still counts as populated.
            return new ParamCell { Text = text ?? "", Mixed = false, Populated = true };
        }
    }

    /// <summary>
    /// Reconcile a column value across a connected group using already-captured
    /// ParamTransfer data only (no Revit access).
    ///
    /// Rules:
    /// - The native/group host value, if populated, is authoritative (shown directly).
    /// - Otherwise, if the populated member values are all equal -> show that value.
    /// - If they disagree -> "Mixed".
    /// - If nothing populated anywhere -> empty (never guessed).
    /// </summary>
    public static class LookupParamReconciler
    {
        /// <param name="nativeRunValue">Captured value from the host/native run (may be null or unpopulated).</param>
        /// <param name="memberValues">Captured values from group members (may be empty).</param>
        /// <param name="doubleEps">Tolerance for double comparison (0 = exact).</param>
        public static ParamCell Reconcile(CapturedValue nativeRunValue, System.Collections.Generic.IList<CapturedValue> memberValues, double doubleEps)
        {
            // A populated host value wins even when members disagree.
            if (nativeRunValue != null && nativeRunValue.Populated)
                return ParamCell.Value(PlainText(nativeRunValue));

            // The first populated member is the reference that later members are compared against.
            CapturedValue established = null;
            if (memberValues != null)
            {
                foreach (CapturedValue v in memberValues)
                {
                    if (v == null || !v.Populated) continue;
                    if (established == null)
                    {
                        established = v;
                        continue;
                    }
                    // Each value is compared to the first, not pairwise: with eps 0.001, values
                    // 1.000, 1.0008 and 0.9992 are not Mixed and show "1".
                    if (!established.ValueEquals(v, doubleEps))
                        return ParamCell.MixedCell();
                }
            }

            if (established != null)
                return ParamCell.Value(PlainText(established));

            // Reached when the list is null or empty or no value is populated.
            return ParamCell.Blank();
        }

        public static ParamCell Reconcile(CapturedValue nativeRunValue, System.Collections.Generic.IList<CapturedValue> memberValues)
        {
            // Uses the shared default tolerance for doubles.
            return Reconcile(nativeRunValue, memberValues, ValueResolver.DefaultDoubleEpsilon);
        }

        private static string PlainText(CapturedValue v)
        {
            if (v == null || !v.Populated) return "";
            switch (v.StorageType)
            {
                case MirrorStorageType.Integer:
                case MirrorStorageType.ElementId:
                    // Invariant culture keeps the text the same on every locale.
                    return v.IntegerOrId.ToString(CultureInfo.InvariantCulture);
                case MirrorStorageType.Double:
                    // Up to six decimals with trailing zeros dropped: 2.5 gives "2.5", 3.0 gives
                    // "3", 1.23456789 gives "1.234568".
                    return v.Double.ToString("0.######", CultureInfo.InvariantCulture);
                case MirrorStorageType.String:
                    return v.String ?? "";
                default:
                    // Other storage types yield a populated cell with empty text.
                    return "";
            }
        }
    }
}
