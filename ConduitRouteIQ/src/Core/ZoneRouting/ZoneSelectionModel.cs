using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// The routing method + ordered zones for a run. Pure Core logic so it is unit-testable without
    /// Revit or WPF.
    ///
    /// Guarantees:
    ///   - Default method is <see cref="RouteMethod.FivePoint"/>.
    ///   - 5-Point ↔ Zone Routing switching changes only the method tag.
    ///   - First selected zone is Zone 1 (ordering == selection order; reorderable).
    ///   - Drawn zones and zone families are kept separate: switching source clears the selection,
    ///     because an id from one family is meaningless in the other and must not be reused.
    /// </summary>
    public sealed class ZoneSelectionModel
    {
        /// <summary>
        /// A list is used because position is meaning: index 0 is Zone 1. Duplicates are kept out
        /// by Add and SetOrder.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        public ZoneSelectionModel()
        {
            Method = RouteMethod.FivePoint;
            Source = ZoneSource.DrawnZones;
        }

        public RouteMethod Method { get; private set; }
        public ZoneSource Source { get; private set; }

        public bool IsZoneRoutingActive => Method == RouteMethod.Zones;

        /// <summary>
        /// Changing the method leaves the source and the selected zones untouched.
        /// </summary>
        public void SetMethod(RouteMethod method) => Method = method;

        public void SetSource(ZoneSource source)
        {
            // Setting the current source again returns early, so the selection is kept.
            if (Source == source) return;
            // Different id families — never carry an id across.
            _order.Clear();
            Source = source;
        }

        /// <summary>
        /// This returns the live list behind a read-only view, so holders see later changes.
        /// </summary>
        public IReadOnlyList<string> OrderedZoneIds => _order;

        public int Count => _order.Count;

        public bool Contains(string zoneId) => zoneId != null && _order.Contains(zoneId);

        /// <summary>Appends <paramref name="zoneId"/>. Returns <c>false</c> if null/empty or already present.</summary>
        public bool Add(string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId) || _order.Contains(zoneId)) return false;
            _order.Add(zoneId);
            return true;
        }

        /// <summary>Removes <paramref name="zoneId"/>. Returns <c>false</c> if it was not selected.</summary>
        public bool Remove(string zoneId) => zoneId != null && _order.Remove(zoneId);

        public void Clear() => _order.Clear();

        /// <summary>Moves a zone one position earlier (toward Zone 1). No-op at the top.</summary>
        public bool MoveUp(int index)
        {
            // Index 0 cannot move up. An index out of range returns false instead of throwing.
            if (index <= 0 || index >= _order.Count) return false;
            Swap(index, index - 1);
            return true;
        }

        /// <summary>Moves a zone one position later. No-op at the bottom.</summary>
        public bool MoveDown(int index)
        {
            // The last index, Count - 1, cannot move down. On an empty list every index fails.
            if (index < 0 || index >= _order.Count - 1) return false;
            Swap(index, index + 1);
            return true;
        }

        /// <summary>Replaces the whole ordering. Duplicates and empties are dropped.</summary>
        public void SetOrder(IEnumerable<string> zoneIds)
        {
            // The list is cleared first, so null input leaves the selection empty, not unchanged.
            // The first occurrence wins: ["a","b","a"] becomes ["a","b"].
            _order.Clear();
            if (zoneIds == null) return;
            foreach (var id in zoneIds)
                if (!string.IsNullOrEmpty(id) && !_order.Contains(id)) _order.Add(id);
        }

        private void Swap(int a, int b)
        {
            var tmp = _order[a];
            _order[a] = _order[b];
            _order[b] = tmp;
        }
    }
}
