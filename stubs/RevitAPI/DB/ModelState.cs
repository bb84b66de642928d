// Stand-in for Autodesk Revit's API (RevitAPI.dll): the undo memory behind transactions. Stand-in only; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Marks objects whose fields are part of a document's model: a transaction's snapshot copies
    /// them, and a roll-back writes the copies back into the same objects. Model state may be held in
    /// fields of such objects, in List/array/Dictionary fields, and in immutable values (XYZ, Curve,
    /// ElementId, strings, numbers). A field marked <see cref="NotRolledBackAttribute"/> is left alone.
    /// </summary>
    internal interface IModelState { }

    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotRolledBackAttribute : Attribute { }

    /// <summary>A deep copy of everything reachable from a document through model-state objects.</summary>
    internal sealed class ModelSnapshot
    {
        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        private readonly Dictionary<object, object> _copies = new Dictionary<object, object>(new ByReference());
        private readonly List<KeyValuePair<IList, object[]>> _lists = new List<KeyValuePair<IList, object[]>>();
        private readonly List<KeyValuePair<IDictionary, DictionaryEntry[]>> _maps = new List<KeyValuePair<IDictionary, DictionaryEntry[]>>();
        private readonly HashSet<object> _seenCollections = new HashSet<object>(new ByReference());

        public static ModelSnapshot Take(Document document)
        {
            var s = new ModelSnapshot();
            s.Capture(document);
            return s;
        }

        public void Restore()
        {
            foreach (var pair in _lists)
            {
                var list = pair.Key;
                if (list.IsFixedSize) { for (int i = 0; i < pair.Value.Length; i++) list[i] = pair.Value[i]; }
                else { list.Clear(); foreach (var item in pair.Value) list.Add(item); }
            }
            foreach (var pair in _maps)
            {
                pair.Key.Clear();
                foreach (var entry in pair.Value) pair.Key.Add(entry.Key, entry.Value);
            }
            foreach (var pair in _copies)
                foreach (var field in Fields(pair.Key.GetType()))
                    field.SetValue(pair.Key, field.GetValue(pair.Value));
        }

        private void Capture(object o)
        {
            if (_copies.ContainsKey(o)) return;
            _copies[o] = CloneMethod.Invoke(o, null);
            foreach (var field in Fields(o.GetType())) CaptureValue(field.GetValue(o));
        }

        private void CaptureValue(object value)
        {
            if (value == null) return;
            if (value is IModelState) { Capture(value); return; }
            if (value is string) return;
            if (value is IList list)
            {
                if (!_seenCollections.Add(list)) return;
                var items = list.Cast<object>().ToArray();
                _lists.Add(new KeyValuePair<IList, object[]>(list, items));
                foreach (var item in items) CaptureValue(item);
            }
            else if (value is IDictionary map)
            {
                if (!_seenCollections.Add(map)) return;
                var entries = new List<DictionaryEntry>();
                var walk = map.GetEnumerator();   // IDictionaryEnumerator: entries, whatever the generic type
                while (walk.MoveNext()) entries.Add(walk.Entry);
                _maps.Add(new KeyValuePair<IDictionary, DictionaryEntry[]>(map, entries.ToArray()));
                foreach (var entry in entries) CaptureValue(entry.Value);
            }
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsDefined(typeof(NotRolledBackAttribute), false)) list.Add(f);
                return FieldCache[type] = list.ToArray();
            }
        }

        private sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
